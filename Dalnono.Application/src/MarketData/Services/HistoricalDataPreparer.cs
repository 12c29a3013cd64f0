/*
 * Fills the candle store for a requested market, symbol, interval and time range so that the
 * coverage repository reports the range as covered. The coverage repository is checked first, and
 * a covered range returns at once. Swap requests are paged backwards through the OKX
 * history-candles REST endpoint under a per-series lock, with a static gate spacing out the
 * requests. Every other request downloads and imports the archive segments the planner reports as
 * missing. A monthly 404 turns into daily segments, and for Binance spot the daily 404s and
 * today's part-day are then filled from /api/v3/klines. Coverage is then updated and rechecked, a
 * Binance spot tail gap gets one more REST try, and any remaining gap ends in an exception whose
 * message describes it.
 */
using Dalnono.Application.Abstractions;
using Dalnono.Application.MarketData.Abstractions;
using Dalnono.Application.MarketData.Contracts;
using Dalnono.Domain.Market.Entities;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;
using Dalnono.Domain.Market.Repositories;
using Microsoft.Extensions.Options;

namespace Dalnono.Application.MarketData.Services;

public sealed class HistoricalDataPreparer : IHistoricalDataPreparer
{
	/// <summary>
	/// Sent as `limit` on each Binance klines call; a page shorter than this ends the forward
	/// paging in FetchBinanceSpotRestRangeAsync.
	/// </summary>
	private const int BinanceRestPageSize = 1000;
	/// <summary>
	/// Sent as `limit` on each OKX call; a raw page shorter than this ends the backward paging
	/// loop.
	/// </summary>
	private const int OkxRestPageSize = 300;
	/// <summary>
	/// Total tries per OKX request, counting the first one, in SendOkxRequestWithRetryAsync.
	/// </summary>
	private const int OkxMaxAttempts = 5;

	// Both hosts come from LiveTrading:Execution, so the tail of a backtest range is read from the same
	// exchange environment as the bots use.
	private readonly string BinanceSpotPublicRestBaseUrl;
	private readonly string _okxBaseUrl;

	/// <summary>
	/// Shared by every instance for both Binance and OKX REST calls; it has no base address, so
	/// each call passes an absolute URL.
	/// </summary>
	private static HttpClient TailCandleClient = new();
	/// <summary>
	/// One semaphore per lower-cased "market:symbol:interval" key, created on first use and never
	/// removed, so concurrent swap preparations of the same series run one after another.
	/// </summary>
	private static readonly ConcurrentDictionary<string, SemaphoreSlim> OkxDownloadLocks = new();
	/// <summary>
	/// Guards reads and writes of _nextOkxRequestAt; it is held only during the pacing wait, not
	/// during the HTTP call itself.
	/// </summary>
	private static readonly SemaphoreSlim OkxRequestGate = new(1, 1);
	/// <summary>
	/// Earliest moment the next OKX request may start, shared across instances; MinValue lets the
	/// very first request go without waiting.
	/// </summary>
	private static DateTimeOffset _nextOkxRequestAt = DateTimeOffset.MinValue;

	private readonly IKlineDownloadPlanner _planner;
	private readonly IKlineDownloader _downloader;
	private readonly IKlineZipParser _parser;
	private readonly ICandleRepository _candleRepository;
	private readonly IDownloadedKlineSegmentRepository _segmentRepository;
	private readonly IDataCoverageRepository _coverageRepository;
	private readonly IClock _clock;
	private readonly ILogger<HistoricalDataPreparer> _logger;

	public HistoricalDataPreparer(
		IKlineDownloadPlanner planner,
		IKlineDownloader downloader,
		IKlineZipParser parser,
		ICandleRepository candleRepository,
		IDownloadedKlineSegmentRepository segmentRepository,
		IDataCoverageRepository coverageRepository,
		IClock clock,
		ILogger<HistoricalDataPreparer> logger,
		IOptions<LiveTradingExecutionOptions> executionOptions)
	{
		var binance = executionOptions.Value.Binance;
		// The spot public REST host depends on the environment resolved from the same Binance
		// options the bots use.
		BinanceSpotPublicRestBaseUrl = BinanceEndpointResolver.ResolveSpotPublicRestBaseUrl(BinanceEndpointResolver.ResolveEnvironment(binance), binance);
		// A trailing slash is trimmed so the "/api/v5/..." path appended later does not produce a
		// double slash.
		_okxBaseUrl = executionOptions.Value.Okx.BaseUrl.TrimEnd('/');
		_planner = planner;
		_downloader = downloader;
		_parser = parser;
		_candleRepository = candleRepository;
		_segmentRepository = segmentRepository;
		_coverageRepository = coverageRepository;
		_clock = clock;
		_logger = logger;
	}

	public async Task PrepareAsync(
		HistoricalDataRequest request,
		Action<int, int, string>? onProgress,
		CancellationToken cancellationToken)
	{
		// This first check runs without a lock; when it succeeds, progress is reported as 1/1 and
		// nothing is downloaded.
		var hasCoverage = await _coverageRepository.HasCoverageAsync(
			request.MarketType,
			request.Symbol,
			request.Interval,
			request.Start,
			request.End,
			cancellationToken);

		if (hasCoverage)
		{
			_logger.LogInformation(
				"Historical data already covered: {Symbol} {Interval}",
				request.Symbol,
				request.Interval);

			onProgress?.Invoke(1, 1, "Historical K-line data already available.");
			return;
		}

		// Any "swap" market type goes to OKX, whatever request.Provider says; the archive path
		// below is never used for it.
		if (string.Equals(request.MarketType, "swap", StringComparison.OrdinalIgnoreCase))
		{
			// The key is lower-cased so that symbols differing only in case share one lock.
			var okxKey = $"{request.MarketType}:{request.Symbol}:{request.Interval}".ToLowerInvariant();
			var downloadLock = OkxDownloadLocks.GetOrAdd(okxKey, _ => new SemaphoreSlim(1, 1));
			await downloadLock.WaitAsync(cancellationToken);
			try
			{
				// Coverage is checked again under the lock, because a caller that held the lock
				// just before may already have filled this range; in that case no request is sent.
				hasCoverage = await _coverageRepository.HasCoverageAsync(
					request.MarketType, request.Symbol, request.Interval,
					request.Start, request.End, cancellationToken);
				if (!hasCoverage)
				{
					await PrepareOkxSwapRestAsync(request, onProgress, cancellationToken);
					// Coverage is recorded only after the OKX download returns normally; if it
					// throws, the lock is still released and coverage stays unchanged.
					await _coverageRepository.UpdateCoverageAsync(
						request.MarketType, request.Symbol, request.Interval,
						request.Start, request.End, cancellationToken);
				}
				// Reported both after a download and when the second check found the range already
				// covered.
				onProgress?.Invoke(1, 1, "Historical OKX K-line preparation completed.");
			}
			finally
			{
				downloadLock.Release();
			}
			return;
		}

		// The planner lists the archive segments still missing; they are processed oldest first.
		var missingSegments = await _planner.PlanMissingSegmentsAsync(
			request,
			cancellationToken);

		// A queue lets the monthly 404 fallback append daily segments while the loop is running.
		var pendingSegments = new Queue<KlineDownloadSegment>(
			missingSegments.OrderBy(x => x.SegmentDate));
		var missingDailyDates = new List<DateTime>();

		var processedSegmentCount = 0;
		// Math.Max keeps the progress denominator at 1 or more when the planner returns nothing.
		var reportedTotalSegments = Math.Max(missingSegments.Count, 1);

		if (missingSegments.Count == 0)
			onProgress?.Invoke(1, 1, "No missing K-line segments to download.");

		while (pendingSegments.Count > 0)
		{
			var segment = pendingSegments.Dequeue();
			onProgress?.Invoke(
				processedSegmentCount,
				reportedTotalSegments,
				$"Downloading K-line {processedSegmentCount + 1}/{reportedTotalSegments}: {segment.FileName}");

			string? zipPath = null;

			try
			{
				// Only a 404 is handled below; any other download, parse or import failure
				// propagates out of PrepareAsync.
				zipPath = await _downloader.DownloadAsync(segment, cancellationToken);
			}
			catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
			{
				// A missing monthly archive is replaced by that month's daily segments at the back
				// of the queue, and the total grows. For example, 3 planned segments with one
				// monthly 404 expanding into 30 days gives a total of 33. The monthly segment
				// itself is never counted as processed.
				if (string.Equals(segment.SourceType, "monthly", StringComparison.OrdinalIgnoreCase))
				{
					_logger.LogWarning(
						"Monthly archive not found, falling back to daily segments: {Symbol} {Interval} {SegmentDate:yyyy-MM} {Url}",
						segment.Symbol,
						segment.Interval,
						segment.SegmentDate,
						segment.Url);

					var dailySegments = await _planner.PlanDailySegmentsForMonthAsync(
						request,
						segment.SegmentDate,
						cancellationToken);

					foreach (var dailySegment in dailySegments)
						pendingSegments.Enqueue(dailySegment);

					reportedTotalSegments = Math.Max(reportedTotalSegments + dailySegments.Count, 1);
					continue;
				}

				_logger.LogWarning(
					"Daily archive not found, will attempt REST fallback: {Symbol} {Interval} {SegmentDate:yyyy-MM-dd} {Url}",
					segment.Symbol,
					segment.Interval,
					segment.SegmentDate,
					segment.Url);

				// 搜集下载404的日线日期用于后续REST补偿
				missingDailyDates.Add(segment.SegmentDate.Date);

				// A daily 404 is neither imported nor counted, so the processed count can stay
				// below the total.
				continue;
			}

			onProgress?.Invoke(
				processedSegmentCount,
				reportedTotalSegments,
				$"Importing K-line {processedSegmentCount + 1}/{reportedTotalSegments}: {segment.FileName}");

			// The processed count advances only after the import has finished.
			await ImportSegmentAsync(segment, zipPath, cancellationToken);
			processedSegmentCount += 1;
			onProgress?.Invoke(
				processedSegmentCount,
				reportedTotalSegments,
				$"K-line ready {processedSegmentCount}/{reportedTotalSegments}: {segment.FileName}");
		}

		// Called for every request, but it does nothing unless the provider is Binance and the
		// market is spot. It fetches the daily 404 dates plus today's part-day, which has no daily
		// archive to download.
		await PrepareBinanceSpotRestFallbackAsync(request, missingDailyDates, cancellationToken);

		// Coverage is updated for the whole requested range and then checked again, so the check
		// below decides whether the imported data is actually complete.
		await _coverageRepository.UpdateCoverageAsync(
			request.MarketType,
			request.Symbol,
			request.Interval,
			request.Start,
			request.End,
			cancellationToken);

		var coverageReady = await _coverageRepository.HasCoverageAsync(
			request.MarketType,
			request.Symbol,
			request.Interval,
			request.Start,
			request.End,
			cancellationToken);

		if (!coverageReady)
		{
			// The tail-gap REST fill is tried only when coverage is still missing after the
			// archives and the daily fallback.
			coverageReady = await TryFillTailGapWithRestAsync(request, cancellationToken);
		}

		if (!coverageReady)
		{
			// This call always throws, so the completion report below is reached only when
			// coverage is ready.
			await ThrowCoverageErrorAsync(request, cancellationToken);
		}

		// Reports total of total even when some daily segments were skipped after a 404.
		onProgress?.Invoke(
			reportedTotalSegments,
			reportedTotalSegments,
			"Historical K-line preparation completed.");
	}

	/// <summary>
	/// Streams the parsed candles from the archive straight into the candle repository, then
	/// records the segment as downloaded and imported. The segment record is saved only after the
	/// upsert completes, so a parse or upsert failure leaves no record.
	/// </summary>
	private async Task ImportSegmentAsync(
		KlineDownloadSegment segment,
		string zipPath,
		CancellationToken cancellationToken)
	{
		// The parse result is not awaited here; UpsertAsync consumes it as it is produced.
		var candles = _parser.ParseAsync(
			zipPath,
			segment.MarketType,
			segment.Symbol,
			segment.Interval,
			cancellationToken);

		await _candleRepository.UpsertAsync(candles, cancellationToken);

		// SegmentKey is "yyyy-MM" for monthly segments (e.g. 2024-03) and "yyyy-MM-dd" for daily
		// ones, matching each archive's granularity.
		await _segmentRepository.SaveAsync(
			new DownloadedKlineSegment
			{
				MarketType = segment.MarketType,
				Symbol = segment.Symbol,
				Interval = segment.Interval,
				SourceType = segment.SourceType,
				SegmentKey = string.Equals(segment.SourceType, "monthly", StringComparison.OrdinalIgnoreCase)
					? segment.SegmentDate.ToString("yyyy-MM")
					: segment.SegmentDate.ToString("yyyy-MM-dd"),
				FileName = segment.FileName,
				Url = segment.Url,
				Downloaded = true,
				Imported = true,
				DownloadedAt = DateTime.UtcNow,
				ImportedAt = DateTime.UtcNow,
			},
			cancellationToken);
	}

	// 判断此尾部缺口是否可以通过 REST API 补齐，则执行 REST 回填并返回 true，否则返回 false
	private async Task<bool> TryFillTailGapWithRestAsync(
		HistoricalDataRequest request,
		CancellationToken cancellationToken)
	{
		// 只对 Binance Spot 生效
		if (!string.Equals(request.Provider, "Binance", StringComparison.OrdinalIgnoreCase)
			|| !string.Equals(request.MarketType, "spot", StringComparison.OrdinalIgnoreCase))
		{
			_logger.LogInformation(
				"Tail gap REST fallback skipped. market={MarketType} provider={Provider} reason={Reason}",
				request.MarketType,
				request.Provider,
				"only-spot-binance-supported");
			return false;
		}

		// The metadata is the stored span of the whole series, not limited to the requested range.
		var metadata = await _candleRepository.GetCoverageMetadataAsync(
			request.MarketType,
			request.Symbol,
			request.Interval,
			cancellationToken);

		if (!metadata.FirstOpenTime.HasValue || !metadata.LastCloseTime.HasValue)
		{
			// 没有任何K线数据，无法判断尾部
			_logger.LogInformation(
				"Tail gap REST fallback skipped. market={MarketType} symbol={Symbol} interval={Interval} reason={Reason}",
				request.MarketType,
				request.Symbol,
				request.Interval,
				"no-candles-available");
			return false;
		}

		// A tail gap here means that stored data starts at or before request.Start and ends before
		// request.End. For example, with stored data from 00:00 to 10:59:59.999 and a request from
		// 00:00 to 12:00, the REST range starts at 11:00:00.000.
		var firstOpen = metadata.FirstOpenTime.Value;
		var lastClose = metadata.LastCloseTime.Value;

		// 确认这是尾部缺口：lastClose 在请求区间的末尾之前
		// 同时 firstOpen 不能在请求开始之后（否则是起始缺口，不是尾部缺口）
		if (firstOpen > request.Start)
		{
			// 起始就有缺口——不是尾部问题
			_logger.LogInformation(
				"Coverage gap is not a tail gap. market={MarketType} symbol={Symbol} interval={Interval} firstOpen={FirstOpen:O} requestedStart={RequestedStart:O} reason={Reason}",
				request.MarketType,
				request.Symbol,
				request.Interval,
				firstOpen,
				request.Start,
				"start-gap-or-internal-gap");
			return false;
		}

		// Stored data already reaches the end, so the remaining gap is inside the range and REST
		// is not tried.
		if (lastClose >= request.End)
		{
			// coverage 确实已经覆盖了 end。缺口是内部缺口。
			// 此时不再是尾部问题，让调用方去走无覆盖报错路径
			return false;
		}

		// 实际工作区间：从 lastClose + 1ms 到 min(request.End, latestClosedEnd)
		var restStart = lastClose.AddMilliseconds(1);
		// The REST range ends at the earlier of request.End and the end of the latest closed
		// candle, so candles still forming at the current clock time are not requested.
		var latestClosedEnd = CoverageIntervalHelper.GetLatestClosedCandleEnd(
			_clock.UtcNow,
			request.Interval);
		var restEnd = request.End < latestClosedEnd ? request.End : latestClosedEnd;

		// This happens when stored data already reaches the latest closed candle, so nothing can
		// be fetched yet.
		if (restStart > restEnd)
		{
			// 确实无法补齐（例如请求 end > 当前 latestClosed）
			_logger.LogInformation(
				"Tail gap REST fallback skipped. requestedEnd beyond latest closed candle. market={MarketType} symbol={Symbol} interval={Interval} requestedEnd={RequestedEnd:O} latestClosedEnd={LatestClosedEnd:O}",
				request.MarketType,
				request.Symbol,
				request.Interval,
				request.End,
				latestClosedEnd);
			return false;
		}

		_logger.LogInformation(
			"Filling tail gap with Binance REST klines. market={MarketType} symbol={Symbol} interval={Interval} restStart={RestStart:O} restEnd={RestEnd:O} requestedStartUtc={RequestedStartUtc:O} requestedEndUtc={RequestedEndUtc:O} lastClose={LastClose:O} latestClosedEnd={LatestClosedEnd:O} reason={Reason}",
			request.MarketType,
			request.Symbol,
			request.Interval,
			restStart,
			restEnd,
			request.Start,
			request.End,
			lastClose,
			latestClosedEnd,
			"tail-gap-after-archive-import");

		// Fetches the range, updates coverage and returns the recheck result, which decides
		// whether PrepareAsync throws.
		await FetchBinanceSpotRestRangeAsync(
			request,
			restStart,
			restEnd,
			cancellationToken);

		await _coverageRepository.UpdateCoverageAsync(
			request.MarketType,
			request.Symbol,
			request.Interval,
			request.Start,
			request.End,
			cancellationToken);

		return await _coverageRepository.HasCoverageAsync(
			request.MarketType,
			request.Symbol,
			request.Interval,
			request.Start,
			request.End,
			cancellationToken);
	}

	/// <summary>
	/// Always throws, choosing its message from the stored span in this order: no data at all,
	/// request end after the latest closed candle, stored data ending before request end, and
	/// otherwise an internal gap. The latest-closed check comes before the last-close check, so a
	/// request for candles not yet closed gets advice to move the end time back.
	/// </summary>
	private async Task ThrowCoverageErrorAsync(HistoricalDataRequest request, CancellationToken cancellationToken)
	{
		var finalMeta = await _candleRepository.GetCoverageMetadataAsync(
			request.MarketType,
			request.Symbol,
			request.Interval,
			cancellationToken);

		// Both bounds must be present for data to count as available.
		var hasAnyData = finalMeta.FirstOpenTime.HasValue && finalMeta.LastCloseTime.HasValue;
		var latestClosedEnd = CoverageIntervalHelper.GetLatestClosedCandleEnd(
			_clock.UtcNow,
			request.Interval);

		if (!hasAnyData)
		{
			throw new InvalidOperationException(
				$"Historical data incomplete: {request.Symbol} {request.Interval}. " +
				"No candles were imported from archives or REST fallback.");
		}

		var firstOpen = finalMeta.FirstOpenTime.Value;
		var lastClose = finalMeta.LastCloseTime.Value;

		// 如果请求的结束时间超过最新闭合K线，指引用户调整回测时间范围
		if (request.End > latestClosedEnd)
		{
			throw new InvalidOperationException(
				$"Historical data not yet available up to the requested end time. " +
				$"Requested end: {request.End:yyyy-MM-dd HH:mm}, latest closed candle: {latestClosedEnd:yyyy-MM-dd HH:mm}. " +
				$"Please adjust the backtest end time to {latestClosedEnd:yyyy-MM-dd HH:mm} or earlier, or try again later.");
		}

		// 数据缺口的具体分析和建议
		if (lastClose < request.End)
		{
			// Stored data stops before the requested end, even though that end is already closed.
			throw new InvalidOperationException(
				$"Historical data incomplete after REST fallback: requested {request.Start:yyyy-MM-dd HH:mm} ~ {request.End:yyyy-MM-dd HH:mm}, " +
				$"available only {firstOpen:yyyy-MM-dd HH:mm} ~ {lastClose:yyyy-MM-dd HH:mm}. " +
				$"The exchange may not have published the required candles yet.");
		}

		// Reached when stored data spans the request bounds but coverage still fails, which points
		// to a hole inside the range.
		throw new InvalidOperationException(
			$"Historical data incomplete: requested {request.Start:yyyy-MM-dd HH:mm} ~ {request.End:yyyy-MM-dd HH:mm}, " +
			$"available {firstOpen:yyyy-MM-dd HH:mm} ~ {lastClose:yyyy-MM-dd HH:mm}. " +
			"There may be an internal data gap. Please try a different range or check the logs for details.");
	}

	/// <summary>
	/// Pages backwards from a resume cursor towards request.Start, moving the `after` cursor each
	/// time to the oldest open time of the page just read. Each page is upserted at once, so an
	/// exception in a later page keeps the pages already stored. Throws when this call upserts no
	/// candle at all, however the loop ended.
	/// </summary>
	private async Task PrepareOkxSwapRestAsync(
		HistoricalDataRequest request, Action<int, int, string>? onProgress,
		CancellationToken cancellationToken)
	{
		var instrumentId = NormalizeOkxInstrumentId(request.Symbol);
		var bar = MapOkxBar(request.Interval);
		var duration = ResolveCandleDuration(request.Interval);
		var coverageRange = await _candleRepository.GetCoverageRangeAsync(
			request.MarketType, request.Symbol, request.Interval, cancellationToken);
		// The resume cursor lets a repeat run skip data already stored, as decided in
		// ResolveOkxResumeCursor.
		var cursor = ResolveOkxResumeCursor(request, duration, coverageRange);
		var startMilliseconds = request.Start.ToUnixTimeMilliseconds();
		var pageNumber = 0;
		var importedCandleCount = 0;
		while (cursor > startMilliseconds)
		{
			pageNumber++;
			// The total number of pages is unknown, so progress shows page N as N-1 of N.
			onProgress?.Invoke(pageNumber - 1, pageNumber, $"Downloading OKX K-line page {pageNumber}: {instrumentId} {bar}");
			var url = $"{_okxBaseUrl}/api/v5/market/history-candles?instId={Uri.EscapeDataString(instrumentId)}&bar={Uri.EscapeDataString(bar)}&after={cursor}&limit={OkxRestPageSize}";
			using var response = await SendOkxRequestWithRetryAsync(url, instrumentId, bar, cancellationToken);
			await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
			using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
			var root = document.RootElement;
			// OKX reports errors in the body: any `code` other than "0" throws with the body's
			// `msg`.
			if (!root.TryGetProperty("code", out var code) || !string.Equals(code.GetString(), "0", StringComparison.Ordinal))
			{
				var message = root.TryGetProperty("msg", out var messageElement) ? messageElement.GetString() : "Unknown OKX market data error.";
				throw new InvalidOperationException("OKX historical candle request failed: " + message);
			}
			if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array || data.GetArrayLength() == 0)
				break;
			// The parser keeps only confirmed candles that lie wholly inside the request, so a
			// non-empty raw page can yield zero candles.
			var page = ParseOkxCandles(root, request);
			if (page.Count > 0)
			{
				await _candleRepository.UpsertAsync(ToAsyncEnumerable(page), cancellationToken);
				importedCandleCount += page.Count;
			}
			// The oldest open time is taken from the raw data, not from the filtered page, so
			// paging still advances when every row was filtered out.
			var oldestOpen = DateTimeOffset.FromUnixTimeMilliseconds(data.EnumerateArray().Min(element => long.Parse(element[0].GetString()!)));
			var nextCursor = oldestOpen.ToUnixTimeMilliseconds();
			// Paging stops when the cursor would not move back, when the oldest open reaches
			// request.Start, or when the raw page is shorter than the limit.
			if (nextCursor >= cursor || oldestOpen <= request.Start || data.GetArrayLength() < OkxRestPageSize)
				break;
			cursor = nextCursor;
			// This 120 ms pause is on top of the 110 ms spacing in WaitForOkxRequestSlotAsync.
			await Task.Delay(TimeSpan.FromMilliseconds(120), cancellationToken);
		}
		if (importedCandleCount == 0)
			throw new InvalidOperationException($"No confirmed OKX candles found for {instrumentId} {bar} in the requested range.");
	}

	/// <summary>
	/// Returns the millisecond cursor to page backwards from. With no stored data, it starts just
	/// after request.End. When stored data ends at least one candle duration before request.End, it
	/// also starts from the end. For example, with a 1h interval and the last close 2h before End,
	/// last close + 1h is still &lt;= End, so it restarts from End+1. Otherwise it resumes at the
	/// first stored open if that is after Start, or else at Start.
	/// </summary>
	private static long ResolveOkxResumeCursor(
		HistoricalDataRequest request,
		TimeSpan duration,
		(DateTime? FirstOpenTime, DateTime? LastCloseTime) coverageRange)
	{
		if (!coverageRange.FirstOpenTime.HasValue || !coverageRange.LastCloseTime.HasValue)
			return request.End.ToUnixTimeMilliseconds() + 1;
		// Stored DateTimes are treated as UTC whatever their Kind.
		var firstOpenTime = new DateTimeOffset(DateTime.SpecifyKind(coverageRange.FirstOpenTime.Value, DateTimeKind.Utc));
		var lastCloseTime = new DateTimeOffset(DateTime.SpecifyKind(coverageRange.LastCloseTime.Value, DateTimeKind.Utc));
		if (lastCloseTime.Add(duration) <= request.End)
			return request.End.ToUnixTimeMilliseconds() + 1;
		if (firstOpenTime > request.Start)
			return firstOpenTime.ToUnixTimeMilliseconds();
		return request.Start.ToUnixTimeMilliseconds();
	}
	/// <summary>
	/// Each attempt first waits for the shared OKX slot; a successful response is returned
	/// undisposed, and the caller disposes it. For a non-transient status, or on the last attempt,
	/// EnsureSuccessStatusCode throws HttpRequestException. The catch below still takes it while
	/// attempts remain, so it is retried like a transport error. An OperationCanceledException
	/// while the caller's token is not cancelled counts as a timeout.
	/// </summary>
	private async Task<HttpResponseMessage> SendOkxRequestWithRetryAsync(
		string url,
		string instrumentId,
		string bar,
		CancellationToken cancellationToken)
	{
		Exception? lastError = null;
		for (var attempt = 1; attempt <= OkxMaxAttempts; attempt++)
		{
			await WaitForOkxRequestSlotAsync(cancellationToken);
			try
			{
				var response = await TailCandleClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
				if (response.IsSuccessStatusCode)
					return response;
				if (!IsTransientOkxStatus(response.StatusCode) || attempt == OkxMaxAttempts)
				{
					response.EnsureSuccessStatusCode();
				}
				var delay = ResolveRetryDelay(response, attempt);
				_logger.LogWarning("Retry OKX historical candles. Instrument={InstrumentId}, Bar={Bar}, Attempt={Attempt}, StatusCode={StatusCode}, DelayMs={DelayMs}", instrumentId, bar, attempt, response.StatusCode, delay.TotalMilliseconds);
				response.Dispose();
				await Task.Delay(delay, cancellationToken);
			}
			catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
			{
				lastError = new TimeoutException("OKX historical candle request timed out.");
			}
			catch (HttpRequestException ex) when (attempt < OkxMaxAttempts)
			{
				lastError = ex;
			}
			// Transport errors and timeouts wait a backoff delay without Retry-After input; the
			// error is cleared so the next attempt starts fresh.
			if (lastError is not null && attempt < OkxMaxAttempts)
			{
				var delay = ResolveRetryDelay(null, attempt);
				_logger.LogWarning(lastError, "Retry OKX historical candles after transport error. Instrument={InstrumentId}, Bar={Bar}, Attempt={Attempt}, DelayMs={DelayMs}", instrumentId, bar, attempt, delay.TotalMilliseconds);
				await Task.Delay(delay, cancellationToken);
				lastError = null;
			}
		}
		// On the last attempt, a stored timeout is thrown here.
		throw lastError ?? new HttpRequestException($"OKX historical candle request failed after {OkxMaxAttempts} attempts.");
	}
	/// <summary>
	/// Serialises all OKX callers through one gate. Each caller waits until the stored time, then
	/// sets the next allowed time 110 ms later, so request starts across every instance are at
	/// least about 110 ms apart.
	/// </summary>
	private static async Task WaitForOkxRequestSlotAsync(CancellationToken cancellationToken)
	{
		await OkxRequestGate.WaitAsync(cancellationToken);
		try
		{
			var now = DateTimeOffset.UtcNow;
			if (_nextOkxRequestAt > now)
				await Task.Delay(_nextOkxRequestAt - now, cancellationToken);
			_nextOkxRequestAt = DateTimeOffset.UtcNow.AddMilliseconds(110);
		}
		finally
		{
			OkxRequestGate.Release();
		}
	}
	/// <summary>
	/// Retries 429, 408 and every status of 500 or above.
	/// </summary>
	private static bool IsTransientOkxStatus(HttpStatusCode statusCode)
	{
		return statusCode == HttpStatusCode.TooManyRequests
			|| statusCode == HttpStatusCode.RequestTimeout
			|| (int)statusCode >= 500;
	}
	/// <summary>
	/// Uses a positive Retry-After delta, or a Retry-After date still in the future; otherwise it
	/// backs off exponentially with jitter. The base is 250·2^(attempt-1), with the exponent capped
	/// at 5 and the total at 8000 ms, plus 50–199 ms of jitter: attempt 1 gives about 250 ms,
	/// attempt 3 about 1000 ms, attempt 4 about 2000 ms.
	/// </summary>
	private static TimeSpan ResolveRetryDelay(HttpResponseMessage? response, int attempt)
	{
		var retryAfter = response?.Headers.RetryAfter;
		if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
			return delta;
		if (retryAfter?.Date is { } date)
		{
			var delay = date - DateTimeOffset.UtcNow;
			if (delay > TimeSpan.Zero)
				return delay;
		}
		var milliseconds = Math.Min(8000, 250 * (1 << Math.Min(attempt - 1, 5))) + Random.Shared.Next(50, 200);
		return TimeSpan.FromMilliseconds(milliseconds);
	}

	/// <summary>
	/// Reads OKX rows: index 0 is the open time in ms as a string, 1–4 are OHLC, 5 is volume, 7 is
	/// quote volume and 8 is the confirm flag. Index 6 is not read. A row is kept only if it has at
	/// least 9 fields, its flag is "1", and the whole candle lies inside [Start, End]. The result
	/// is sorted by open time.
	/// </summary>
	private static List<Candle> ParseOkxCandles(
		JsonElement root,
		HistoricalDataRequest request)
	{
		var candles = new List<Candle>();

		if (!root.TryGetProperty("code", out var code)
			|| !string.Equals(code.GetString(), "0", StringComparison.Ordinal)
			|| !root.TryGetProperty("data", out var data)
			|| data.ValueKind != JsonValueKind.Array)
		{
			return candles;
		}

		var duration = ResolveCandleDuration(request.Interval);

		foreach (var element in data.EnumerateArray())
		{
			if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() < 9)
			{
				continue;
			}

			var openTime = DateTimeOffset.FromUnixTimeMilliseconds(
				long.Parse(element[0].GetString()!));
			// Close time is one tick before the next open; a 1h candle opening at 10:00 closes at
			// 10:59:59.9999999.
			var closeTime = openTime.Add(duration).AddTicks(-1);

			if (openTime < request.Start || closeTime > request.End)
			{
				continue;
			}

			var confirmed = string.Equals(
				element[8].GetString(),
				"1",
				StringComparison.Ordinal);

			if (!confirmed)
			{
				continue;
			}

			candles.Add(new Candle
			{
				Market = request.MarketType,
				Symbol = request.Symbol,
				Interval = request.Interval,
				OpenTime = openTime,
				Open = ParseDecimal(element[1]),
				High = ParseDecimal(element[2]),
				Low = ParseDecimal(element[3]),
				Close = ParseDecimal(element[4]),
				Volume = ParseDecimal(element[5]),
				CloseTime = closeTime,
				QuoteAssetVolume = ParseDecimal(element[7]),

				// OKX REST 返回格式不包含这些字段。
				TradeCount = 0,
				TakerBuyBaseAssetVolume = 0,
				TakerBuyQuoteAssetVolume = 0,
			});
		}

		return candles
			.OrderBy(candle => candle.OpenTime)
			.ToList();
	}

	/// <summary>
	/// A symbol that already has a dash is only upper-cased; otherwise a USDT or USDC suffix is
	/// split off, as in "btcusdt" to "BTC-USDT-SWAP". Any other symbol throws.
	/// </summary>
	private static string NormalizeOkxInstrumentId(string symbol)
	{
		if (symbol.Contains('-', StringComparison.Ordinal))
			return symbol.ToUpperInvariant();
		foreach (var quote in new[] { "USDT", "USDC" })
		{
			if (symbol.EndsWith(quote, StringComparison.OrdinalIgnoreCase))
				return symbol[..^quote.Length].ToUpperInvariant() + "-" + quote + "-SWAP";
		}
		throw new NotSupportedException($"Unable to normalize OKX swap instrument id from symbol '{symbol}'.");
	}

	/// <summary>
	/// Only these twelve intervals are accepted; input is trimmed and lower-cased before matching,
	/// and anything else throws.
	/// </summary>
	private static string MapOkxBar(string interval)
	{
		return interval.Trim().ToLowerInvariant() switch
		{
			"1m" => "1m",
			"3m" => "3m",
			"5m" => "5m",
			"15m" => "15m",
			"30m" => "30m",
			"1h" => "1H",
			"2h" => "2H",
			"4h" => "4H",
			"6h" => "6H",
			"12h" => "12H",
			"1d" => "1Dutc",
			"1w" => "1Wutc",
			_ => throw new NotSupportedException($"Unsupported OKX candlestick interval '{interval}'."),
		};
	}

	/// <summary>
	/// Splits the interval into a positive integer and a unit letter, as in "15m" giving 15 minutes
	/// or "1w" giving 7 days. Input is lower-cased first, and an unknown unit or a bad number
	/// throws.
	/// </summary>
	private static TimeSpan ResolveCandleDuration(string interval)
	{
		var normalized = interval.Trim().ToLowerInvariant();
		if (normalized.Length < 2
			|| !int.TryParse(normalized[..^1], out var value)
			|| value <= 0)
		{
			throw new NotSupportedException($"Unsupported candlestick interval '{interval}'.");
		}

		return normalized[^1] switch
		{
			'm' => TimeSpan.FromMinutes(value),
			'h' => TimeSpan.FromHours(value),
			'd' => TimeSpan.FromDays(value),
			'w' => TimeSpan.FromDays(value * 7),
			_ => throw new NotSupportedException($"Unsupported candlestick interval '{interval}'."),
		};
	}

	/// <summary>
	/// Builds Binance spot REST ranges for today's part-day and for runs of consecutive daily 404
	/// dates, then fetches them one by one. The tail range runs from the later of request.Start and
	/// today's UTC midnight to the earlier of request.End and the latest closed candle end. It is
	/// skipped when the request ends before today. The ranges are not merged with each other, so a
	/// 404 for today can overlap the tail range.
	/// </summary>
	private async Task PrepareBinanceSpotRestFallbackAsync(
		HistoricalDataRequest request,
		IReadOnlyList<DateTime> missingDailyDates,
		CancellationToken cancellationToken)
	{
		if (!string.Equals(request.Provider, "Binance", StringComparison.OrdinalIgnoreCase)
			|| !string.Equals(request.MarketType, "spot", StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		var now = _clock.UtcNow;
		var latestClosedEnd = CoverageIntervalHelper.GetLatestClosedCandleEnd(
			now,
			request.Interval);

		// 收集需要REST补偿的时间范围
		var fallbackRanges = new List<(DateTimeOffset Start, DateTimeOffset End)>();

		// 1. 始终将当日尾部数据纳入REST补偿（日线ZIP很可能尚未发布）
		var todayStart = new DateTimeOffset(
			now.UtcDateTime.Date,
			TimeSpan.Zero);

		var tailRestStart = request.Start > todayStart ? request.Start : todayStart;
		var tailRestEnd = request.End < latestClosedEnd ? request.End : latestClosedEnd;

		if (tailRestStart < tailRestEnd)
		{
			fallbackRanges.Add((tailRestStart, tailRestEnd));

			_logger.LogInformation(
				"Planning recent tail REST fetch. market={MarketType} symbol={Symbol} interval={Interval} tailStart={TailStart:O} tailEnd={TailEnd:O} latestClosedEnd={LatestClosedEnd:O} reason={Reason}",
				request.MarketType,
				request.Symbol,
				request.Interval,
				tailRestStart,
				tailRestEnd,
				latestClosedEnd,
				"daily-zip-not-yet-published");
		}

		// 2. 处理 ZIP 下载 404 的日期
		if (missingDailyDates.Count > 0)
		{
			// Consecutive dates are merged into one range: dates 3, 4, 5 and 8 give the ranges 3–5
			// and 8–8.
			var sortedMissing = missingDailyDates.OrderBy(d => d).ToList();
			var rangeStart = sortedMissing[0];
			var rangeEnd = sortedMissing[0];

			for (var i = 1; i < sortedMissing.Count; i++)
			{
				if (sortedMissing[i] == rangeEnd.AddDays(1))
				{
					rangeEnd = sortedMissing[i];
				}
				else
				{
					AddMissingDailyRange(fallbackRanges, rangeStart, rangeEnd, request);
					rangeStart = sortedMissing[i];
					rangeEnd = sortedMissing[i];
				}
			}

			AddMissingDailyRange(fallbackRanges, rangeStart, rangeEnd, request);
		}

		// 3. 执行REST补偿
		foreach (var (restStart, restEnd) in fallbackRanges)
		{
			_logger.LogInformation(
				"Filling missing range with Binance REST klines. market={MarketType} symbol={Symbol} interval={Interval} restStart={RestStart:O} restEnd={RestEnd:O} requestedStartUtc={RequestedStartUtc:O} requestedEndUtc={RequestedEndUtc:O} reason={Reason}",
				request.MarketType,
				request.Symbol,
				request.Interval,
				restStart,
				restEnd,
				request.Start,
				request.End,
				"daily-archive-404");

			await FetchBinanceSpotRestRangeAsync(
				request,
				restStart,
				restEnd,
				cancellationToken);
		}
	}

	/// <summary>
	/// Turns a run of whole UTC days into a range from 00:00 of the first day to 23:59:59.999 of
	/// the last, clamped to the request. The range is dropped when clamping leaves it empty.
	/// </summary>
	private static void AddMissingDailyRange(
		List<(DateTimeOffset Start, DateTimeOffset End)> ranges,
		DateTime rangeStart,
		DateTime rangeEnd,
		HistoricalDataRequest request)
	{
		var restStart = new DateTimeOffset(rangeStart, TimeSpan.Zero);
		var restEnd = new DateTimeOffset(
			rangeEnd.AddDays(1).AddMilliseconds(-1),
			TimeSpan.Zero);

		if (restStart < request.Start)
			restStart = request.Start;

		if (restEnd > request.End)
			restEnd = request.End;

		if (restStart < restEnd)
		{
			ranges.Add((restStart, restEnd));
		}
	}

	/// <summary>
	/// Pages forward from rangeStart with startTime set to the cursor and endTime set to rangeEnd,
	/// gathers every page in memory, and upserts them once at the end. A non-success status is
	/// logged and stops paging without throwing, and the pages already gathered are still stored.
	/// </summary>
	private async Task FetchBinanceSpotRestRangeAsync(
		HistoricalDataRequest request,
		DateTimeOffset rangeStart,
		DateTimeOffset rangeEnd,
		CancellationToken cancellationToken)
	{
		var candles = new List<Candle>();
		var cursor = rangeStart;

		while (cursor < rangeEnd)
		{
			var url =
				$"{BinanceSpotPublicRestBaseUrl}/api/v3/klines" +
				$"?symbol={Uri.EscapeDataString(request.Symbol)}" +
				$"&interval={Uri.EscapeDataString(request.Interval)}" +
				$"&startTime={cursor.ToUnixTimeMilliseconds()}" +
				$"&endTime={rangeEnd.ToUnixTimeMilliseconds()}" +
				$"&limit={BinanceRestPageSize}";

			using var response = await TailCandleClient.GetAsync(url, cancellationToken);

			if (!response.IsSuccessStatusCode)
			{
				_logger.LogWarning(
					"Failed to prepare Binance REST fallback candles: {Symbol} {Interval} {StatusCode}",
					request.Symbol,
					request.Interval,
					response.StatusCode);
				break;
			}

			await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
			using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

			var page = ParseBinanceSpotCandles(
				document.RootElement,
				request,
				rangeEnd);

			if (page.Count == 0)
				break;

			candles.AddRange(page);

			// The next cursor is the last candle's close plus 1 ms, its successor's open; a 1m
			// candle closing at 10:00:59.999 moves the cursor to 10:01:00.000.
			var lastOpen = page[^1].CloseTime.AddMilliseconds(1);
			if (lastOpen <= cursor)
				break;

			cursor = lastOpen;

			// A short page means the range is used up, so no further request is sent.
			if (page.Count < BinanceRestPageSize)
				break;
		}

		if (candles.Count > 0)
		{
			await _candleRepository.UpsertAsync(
				ToAsyncEnumerable(candles),
				cancellationToken);
		}
	}

	/// <summary>
	/// Reads Binance rows with at least 11 fields: open and close times as numeric milliseconds at
	/// 0 and 6, trade count at 8, and decimals at the other indexes. Rows closing after rangeEnd
	/// are dropped, which keeps out a candle still forming when the range was capped. A non-array
	/// root yields an empty list, which ends paging.
	/// </summary>
	private static List<Candle> ParseBinanceSpotCandles(
		JsonElement root,
		HistoricalDataRequest request,
		DateTimeOffset rangeEnd)
	{
		var candles = new List<Candle>();

		if (root.ValueKind != JsonValueKind.Array)
			return candles;

		foreach (var element in root.EnumerateArray())
		{
			if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() < 11)
				continue;

			var closeTime = DateTimeOffset.FromUnixTimeMilliseconds(element[6].GetInt64());
			if (closeTime > rangeEnd)
				continue;

			candles.Add(new Candle
			{
				Market = request.MarketType,
				Symbol = request.Symbol,
				Interval = request.Interval,
				OpenTime = DateTimeOffset.FromUnixTimeMilliseconds(element[0].GetInt64()),
				Open = ParseDecimal(element[1]),
				High = ParseDecimal(element[2]),
				Low = ParseDecimal(element[3]),
				Close = ParseDecimal(element[4]),
				Volume = ParseDecimal(element[5]),
				CloseTime = closeTime,
				QuoteAssetVolume = ParseDecimal(element[7]),
				TradeCount = element[8].GetInt64(),
				TakerBuyBaseAssetVolume = ParseDecimal(element[9]),
				TakerBuyQuoteAssetVolume = ParseDecimal(element[10]),
			});
		}

		return candles;
	}

	/// <summary>
	/// Strings are parsed with the invariant culture and NumberStyles.Float, which allows a sign, a
	/// decimal point and an exponent. An unparseable string or any other JSON kind becomes 0
	/// without error.
	/// </summary>
	private static decimal ParseDecimal(JsonElement element)
	{
		return element.ValueKind switch
		{
			JsonValueKind.String => decimal.TryParse(
				element.GetString(),
				NumberStyles.Float,
				CultureInfo.InvariantCulture,
				out var value)
				? value
				: 0,
			JsonValueKind.Number => element.GetDecimal(),
			_ => 0,
		};
	}

	/// <summary>
	/// Adapts an in-memory list to the IAsyncEnumerable that UpsertAsync takes; the awaited task is
	/// already complete, so items are yielded synchronously.
	/// </summary>
	private static async IAsyncEnumerable<Candle> ToAsyncEnumerable(
		IEnumerable<Candle> candles)
	{
		await Task.CompletedTask;

		foreach (var candle in candles)
		{
			yield return candle;
		}
	}
}
