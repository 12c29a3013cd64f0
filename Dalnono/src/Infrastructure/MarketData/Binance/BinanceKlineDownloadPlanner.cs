/*
 * Plans archive downloads for one market, symbol and interval. It clips the request to whole UTC
 * days ending yesterday and walks the range month by month. Each past month gets one monthly file,
 * and the current month gets one file per day. A segment is skipped only when the segment
 * repository marks it imported and its start is not before the earliest stored candle.
 * PlanDailySegmentsForMonthAsync applies the same day planning to one chosen month. Each segment
 * carries a URL built from the configured base, a market path, the upper-case symbol, the interval
 * and the segment key.
 */
using System.Globalization;
using Dalnono.Application.Abstractions;
using Dalnono.Application.MarketData.Abstractions;
using Dalnono.Application.MarketData.Contracts;
using Dalnono.Domain.Market.Repositories;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Dalnono.Infrastructure.MarketData.Binance;

/// <summary>
/// Lists the Binance archive files a request still lacks: one monthly file for each past month,
/// daily files within the current month, and nothing for today, whose archive cannot exist yet
/// (the preparer fetches today over REST). The archive host comes from the setting
/// MarketData:Binance:ArchiveBaseUrl, so another host can serve it.
/// </summary>
public sealed class BinanceKlineDownloadPlanner : IKlineDownloadPlanner
{
    /// <summary>Binance's public archive, used when the setting is absent.</summary>
    public const string DefaultArchiveBaseUrl = "https://data.binance.vision";

    public const string ArchiveBaseUrlSettingKey = "MarketData:Binance:ArchiveBaseUrl";

    private readonly IDownloadedKlineSegmentRepository _segmentRepository;
    private readonly ICandleRepository _candleRepository;
    private readonly IClock _clock;
    private readonly ILogger<BinanceKlineDownloadPlanner> _logger;
    private readonly string _archiveBaseUrl;

    public BinanceKlineDownloadPlanner(
        IDownloadedKlineSegmentRepository segmentRepository,
        ICandleRepository candleRepository,
        IClock clock,
        IConfiguration configuration,
        ILogger<BinanceKlineDownloadPlanner> logger)
    {
        _segmentRepository = segmentRepository;
        _candleRepository = candleRepository;
        _clock = clock;
        _logger = logger;
        var configured = configuration[ArchiveBaseUrlSettingKey];
        // Trailing slashes are trimmed so the URL built in CreateSegment never contains a double
        // slash. A blank setting falls back to the default.
        _archiveBaseUrl = (string.IsNullOrWhiteSpace(configured) ? DefaultArchiveBaseUrl : configured).TrimEnd('/');
    }

    public async Task<IReadOnlyList<KlineDownloadSegment>> PlanMissingSegmentsAsync(
        HistoricalDataRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var (firstDay, lastDay) = ResolveArchiveDays(request);
        var segments = new List<KlineDownloadSegment>();
        // Empty when the request starts after yesterday or after its own end day, such as a
        // request that lies entirely within today.
        if (firstDay > lastDay)
        {
            return segments;
        }

        // Read once per plan and shared by every segment check.
        var storedFrom = await GetFirstStoredOpenAsync(request, cancellationToken);
        var currentMonth = new DateTime(_clock.UtcNow.UtcDateTime.Year, _clock.UtcNow.UtcDateTime.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        // Starts at the 1st of the month that holds firstDay. The condition month <= lastDay
        // includes the month containing lastDay, because that month's 1st is never after lastDay.
        for (var month = new DateTime(firstDay.Year, firstDay.Month, 1, 0, 0, 0, DateTimeKind.Utc);
             month <= lastDay;
             month = month.AddMonths(1))
        {
            // A past month is planned as its whole monthly file, even when the request starts or
            // ends mid-month.
            if (month < currentMonth)
            {
                var key = month.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                // The key yyyy-MM is both the file name suffix and the segment key checked in the
                // repository.
                if (await IsStillImportedAsync(request, key, month, storedFrom, cancellationToken))
                {
                    continue;
                }

                segments.Add(CreateSegment(request, "monthly", month, key, "past month not imported yet"));
                continue;
            }

            // The current month has no monthly file yet, so it is planned day by day.
            segments.AddRange(await PlanDaysAsync(request, month, firstDay, lastDay, storedFrom, cancellationToken));
        }

        _logger.LogInformation(
            "Planned {Count} Binance archive segments: {MarketType} {Symbol} {Interval} {Start:O} - {End:O}",
            segments.Count,
            request.MarketType,
            request.Symbol,
            request.Interval,
            request.Start,
            request.End);

        return segments;
    }

    public async Task<IReadOnlyList<KlineDownloadSegment>> PlanDailySegmentsForMonthAsync(
        HistoricalDataRequest request,
        DateTime month,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var (firstDay, lastDay) = ResolveArchiveDays(request);
        if (firstDay > lastDay)
        {
            return Array.Empty<KlineDownloadSegment>();
        }

        var storedFrom = await GetFirstStoredOpenAsync(request, cancellationToken);
        // Any day of the given month is normalized to the 1st at UTC midnight.
        var monthStart = new DateTime(month.Year, month.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        return await PlanDaysAsync(request, monthStart, firstDay, lastDay, storedFrom, cancellationToken);
    }

    /// <summary>
    /// Days of one month inside [firstDay, lastDay] that are not imported yet.
    /// </summary>
    private async Task<List<KlineDownloadSegment>> PlanDaysAsync(
        HistoricalDataRequest request,
        DateTime monthStart,
        DateTime firstDay,
        DateTime lastDay,
        DateTime? storedFrom,
        CancellationToken cancellationToken)
    {
        var segments = new List<KlineDownloadSegment>();
        // The days planned are the month's days intersected with the request's days. For example,
        // a request starting on the 10th yields days 10 to month end, or to lastDay if that comes
        // earlier.
        var from = monthStart > firstDay ? monthStart : firstDay;
        // The 1st of the next month minus one day gives the month's last day, whether that is the
        // 28th, 29th, 30th or 31st.
        var monthLastDay = monthStart.AddMonths(1).AddDays(-1);
        var to = monthLastDay < lastDay ? monthLastDay : lastDay;

        for (var day = from; day <= to; day = day.AddDays(1))
        {
            var key = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (await IsStillImportedAsync(request, key, day, storedFrom, cancellationToken))
            {
                continue;
            }

            segments.Add(CreateSegment(request, "daily", day, key, "day not imported yet"));
        }

        return segments;
    }

    /// <summary>
    /// The UTC days the archives can serve: from the request's start day to its end day, but no
    /// later than yesterday.
    /// </summary>
    private (DateTime FirstDay, DateTime LastDay) ResolveArchiveDays(HistoricalDataRequest request)
    {
        // Taking .Date drops the time of day, so a request ending partway through a day still
        // includes that day.
        var firstDay = DateTime.SpecifyKind(request.Start.UtcDateTime.Date, DateTimeKind.Utc);
        var lastDay = DateTime.SpecifyKind(request.End.UtcDateTime.Date, DateTimeKind.Utc);
        var yesterday = DateTime.SpecifyKind(_clock.UtcNow.UtcDateTime.Date.AddDays(-1), DateTimeKind.Utc);
        // Today and later days are clipped to yesterday.
        return (firstDay, lastDay < yesterday ? lastDay : yesterday);
    }

    /// <summary>
    /// A segment marked imported counts only while its candles are still stored: start-up pruning
    /// deletes old candles but leaves the segment rows, and such a segment must be fetched again.
    /// </summary>
    private async Task<bool> IsStillImportedAsync(
        HistoricalDataRequest request,
        string segmentKey,
        DateTime segmentStart,
        DateTime? storedFrom,
        CancellationToken cancellationToken)
    {
        // With no stored candles, every segment is planned. A segment starting before the earliest
        // stored candle is refetched even if marked imported. For example, if stored candles begin
        // on the 5th, the day segment for the 3rd and the monthly segment for that month both
        // count as missing.
        if (storedFrom is null || segmentStart < storedFrom.Value)
        {
            return false;
        }

        return await _segmentRepository.ExistsImportedAsync(
            request.MarketType,
            request.Symbol,
            request.Interval,
            segmentKey,
            cancellationToken);
    }

    private async Task<DateTime?> GetFirstStoredOpenAsync(HistoricalDataRequest request, CancellationToken cancellationToken)
    {
        var metadata = await _candleRepository.GetCoverageMetadataAsync(
            request.MarketType,
            request.Symbol,
            request.Interval,
            cancellationToken);
        return metadata.FirstOpenTime?.UtcDateTime;
    }

    /// <summary>
    /// Binance's archive layout: {base}/data/{spot|futures/um|futures/cm}/{monthly|daily}/klines/
    /// {SYMBOL}/{interval}/{SYMBOL}-{interval}-{yyyy-MM|yyyy-MM-dd}.zip.
    /// </summary>
    private KlineDownloadSegment CreateSegment(
        HistoricalDataRequest request,
        string sourceType,
        DateTime segmentDate,
        string segmentKey,
        string reason)
    {
        // The upper-case symbol goes only into the path and file name, and the segment keeps the
        // request's symbol as given.
        var symbol = request.Symbol.ToUpperInvariant();
        var fileName = $"{symbol}-{request.Interval}-{segmentKey}.zip";
        var url = $"{_archiveBaseUrl}/data/{ResolveMarketPath(request.MarketType)}/{sourceType}/klines/{symbol}/{request.Interval}/{fileName}";

        return new KlineDownloadSegment
        {
            MarketType = request.MarketType,
            Symbol = request.Symbol,
            Interval = request.Interval,
            SourceType = sourceType,
            SegmentDate = segmentDate,
            FileName = fileName,
            Url = url,
            DecisionReason = reason
        };
    }

    /// <summary>
    /// Matching is case-insensitive, so "UM" is accepted. An unknown market throws only when a
    /// segment is actually created, so an empty plan does not throw.
    /// </summary>
    private static string ResolveMarketPath(string marketType) => marketType.ToLowerInvariant() switch
    {
        "spot" => "spot",
        "um" => "futures/um",
        "cm" => "futures/cm",
        _ => throw new NotSupportedException($"Binance archives have no market '{marketType}'; expected spot, um or cm.")
    };
}
