/*
 * Makes sure stored candles cover a requested backtest range for every given symbol, and reports
 * what it found. EnsureCoverageAsync measures coverage from the candle repository and returns at
 * once when it is already complete. Otherwise it asks the historical data preparer to load the
 * full range for each symbol in turn, then measures again. The second measurement, the latest
 * closed candle derived from the clock, and any preparation error decide the tail range, the
 * user-facing message and the result fields. No state is kept between calls; the injected services
 * are the only fields.
 */
using Dalnono.Application.Abstractions;
using Dalnono.Application.Backtest.Abstractions;
using Dalnono.Application.MarketData;
using Dalnono.Application.MarketData.Abstractions;
using Dalnono.Application.MarketData.Contracts;
using Dalnono.Domain.Market.Repositories;
using Microsoft.Extensions.Logging;

namespace Dalnono.Application.Backtest.Services;

public sealed class BacktestCoveragePreparationService : IBacktestCoveragePreparationService
{
    private readonly IHistoricalDataPreparer _historicalDataPreparer;
    private readonly ICandleRepository _candleRepository;
    /// <summary>
    /// Supplies the current UTC time used to find the newest candle that has already closed, so a
    /// range ending in the future can be told apart from missing data.
    /// </summary>
    private readonly IClock _clock;
    private readonly ILogger<BacktestCoveragePreparationService> _logger;

    public BacktestCoveragePreparationService(
        IHistoricalDataPreparer historicalDataPreparer,
        ICandleRepository candleRepository,
        IClock clock,
        ILogger<BacktestCoveragePreparationService> logger)
    {
        _historicalDataPreparer = historicalDataPreparer;
        _candleRepository = candleRepository;
        _clock = clock;
        _logger = logger;
    }

    public async Task<BacktestCoveragePreparationResult> EnsureCoverageAsync(
        string marketType,
        IReadOnlyList<string> symbols,
        string interval,
        DateTimeOffset requestedStart,
        DateTimeOffset requestedEnd,
        CancellationToken cancellationToken)
    {
        var initialCoverage = await ComputeCoverageAsync(
            marketType,
            symbols,
            interval,
            requestedStart,
            requestedEnd,
            cancellationToken);

        _logger.LogInformation(
            "Ensuring backtest coverage. market={MarketType} symbols={Symbols} interval={Interval} requestedStart={RequestedStart:O} requestedEnd={RequestedEnd:O} initialIsCovered={InitialIsCovered} initialFirstAvailable={InitialFirstAvailable:O} initialLastAvailable={InitialLastAvailable:O}",
            marketType,
            string.Join(',', symbols),
            interval,
            requestedStart,
            requestedEnd,
            initialCoverage.IsCovered,
            initialCoverage.FirstAvailableStart,
            initialCoverage.LastAvailableEnd);

        // Already covered: return without loading anything, so the result reports no preparation
        // attempt, no tail range and no message.
        if (initialCoverage.IsCovered)
        {
            return BuildResult(initialCoverage);
        }

        string? prepareError = null;
        var restTailGapAttempted = false;
        DateTimeOffset? restStart = null;
        DateTimeOffset? restEnd = null;

        try
        {
            // Symbols are prepared one after another. The first failing symbol ends the loop, so
            // later symbols are not prepared, and its message becomes the reported error.
            foreach (var symbol in symbols)
            {
                cancellationToken.ThrowIfCancellationRequested();
                _logger.LogInformation(
                    "Preparing historical data for coverage. market={MarketType} symbol={Symbol} interval={Interval} requestedStart={RequestedStart:O} requestedEnd={RequestedEnd:O}",
                    marketType,
                    symbol,
                    interval,
                    requestedStart,
                    requestedEnd);

                await _historicalDataPreparer.PrepareAsync(
                    new HistoricalDataRequest
                    {
                        MarketType = marketType,
                        Symbol = symbol,
                        Interval = interval,
                        Start = requestedStart,
                        End = requestedEnd
                    },
                    onProgress: null,
                    cancellationToken: cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than recorded as a preparation error, so the caller
            // sees the cancel instead of a partial result.
            throw;
        }
        catch (Exception ex)
        {
            prepareError = ex.Message;
            _logger.LogWarning(
                ex,
                "Historical data preparation failed. market={MarketType} symbols={Symbols} interval={Interval} requestedStart={RequestedStart:O} requestedEnd={RequestedEnd:O}",
                marketType,
                string.Join(',', symbols),
                interval,
                requestedStart,
                requestedEnd);
        }

        // Coverage is measured again even after a failure, because symbols prepared before the
        // failure may already have filled part of the gap.
        var finalCoverage = await ComputeCoverageAsync(
            marketType,
            symbols,
            interval,
            requestedStart,
            requestedEnd,
            cancellationToken);

        // The newest candle end that should exist by now for this interval; a request ending after
        // it cannot be fully covered yet.
        var latestClosedEnd = CoverageIntervalHelper.GetLatestClosedCandleEnd(_clock.UtcNow, interval);
        // Only a gap at the end qualifies here. The start must be covered, the data must stop
        // before requestedEnd, and requestedEnd must not be later than the latest closed candle,
        // so the missing candles should already exist.
        if (prepareError is null
            && !finalCoverage.IsCovered
            && finalCoverage.FirstAvailableStart is not null
            && finalCoverage.FirstAvailableStart.Value <= requestedStart
            && finalCoverage.LastAvailableEnd is not null
            && finalCoverage.LastAvailableEnd.Value < requestedEnd
            && requestedEnd <= latestClosedEnd)
        {
            // This only records the tail range for the log and the result; the method fetches
            // nothing more for it.
            restTailGapAttempted = true;
            // The tail starts one millisecond after the last stored end. For example, a last end
            // of 10:59:59.999 gives a tail from 11:00:00.000 to requestedEnd.
            restStart = finalCoverage.LastAvailableEnd.Value.AddMilliseconds(1);
            restEnd = requestedEnd;
        }
        
        // A message is built whenever preparation failed or the range is still not covered.
        var userMessage = (prepareError is null && finalCoverage.IsCovered)
            ? null
            : BuildFailureMessage(requestedStart, requestedEnd, finalCoverage, latestClosedEnd, prepareError);

        // prepareAttempted is logged as true because this path always goes through the preparation
        // step.
        _logger.LogInformation(
            "Backtest coverage ensure completed. market={MarketType} symbols={Symbols} interval={Interval} finalIsCovered={FinalIsCovered} finalFirstAvailable={FinalFirstAvailable:O} finalLastAvailable={FinalLastAvailable:O} prepareAttempted={PrepareAttempted} restTailGapAttempted={RestTailGapAttempted} restStart={RestStart:O} restEnd={RestEnd:O} latestClosedEnd={LatestClosedEnd:O}",
            marketType,
            string.Join(',', symbols),
            interval,
            finalCoverage.IsCovered,
            finalCoverage.FirstAvailableStart,
            finalCoverage.LastAvailableEnd,
            true,
            restTailGapAttempted,
            restStart,
            restEnd,
            latestClosedEnd);

        return BuildResult(finalCoverage,
            prepareAttempted: true,
            restTailGapAttempted: restTailGapAttempted,
            restStart: restStart,
            restEnd: restEnd,
            message: userMessage,
            prepareError: prepareError,
            latestClosedCandleEnd: latestClosedEnd);
    }

    /// <summary>
    /// Reads each symbol's stored coverage metadata in sequence and passes it to
    /// BacktestCoverageCalculator, which decides IsCovered and the available bounds.
    /// </summary>
    private async Task<BacktestCoverageResult> ComputeCoverageAsync(
        string marketType,
        IReadOnlyList<string> symbols,
        string interval,
        DateTimeOffset requestedStart,
        DateTimeOffset requestedEnd,
        CancellationToken cancellationToken)
    {
        // With case-insensitive keys, symbols that differ only in case share one entry, and the
        // later read overwrites the earlier one.
        var symbolCoverage = new Dictionary<string, CandleCoverageMetadata>(StringComparer.OrdinalIgnoreCase);
        foreach (var symbol in symbols)
        {
            symbolCoverage[symbol] = await _candleRepository.GetCoverageMetadataAsync(marketType, symbol, interval, cancellationToken);
        }

        return BacktestCoverageCalculator.Compute(
            symbols,
            requestedStart,
            requestedEnd,
            symbolCoverage,
            interval);
    }

    /// <summary>
    /// Copies the coverage bounds into the result. The defaults fit the early already-covered
    /// return, where nothing was attempted.
    /// </summary>
    private static BacktestCoveragePreparationResult BuildResult(
        BacktestCoverageResult coverage,
        bool prepareAttempted = false,
        bool restTailGapAttempted = false,
        DateTimeOffset? restStart = null,
        DateTimeOffset? restEnd = null,
        string? message = null,
        string? prepareError = null,
        DateTimeOffset? latestClosedCandleEnd = null)
    {
        return new BacktestCoveragePreparationResult(
            IsCovered: coverage.IsCovered,
            Message: message,
            RequestedStart: coverage.RequestedStart,
            RequestedEnd: coverage.RequestedEnd,
            FirstAvailableStart: coverage.FirstAvailableStart,
            LastAvailableEnd: coverage.LastAvailableEnd,
            LatestClosedCandleEnd: latestClosedCandleEnd,
            PrepareAttempted: prepareAttempted,
            RestTailGapAttempted: restTailGapAttempted,
            RestStart: restStart,
            RestEnd: restEnd,
            PrepareError: prepareError,
            FinalCoverage: coverage);
    }

    /// <summary>
    /// Checks run in priority order: a preparation error, then an end time beyond the latest closed
    /// candle, then missing data at the start, then at the end, then a generic message. For
    /// example, requestedEnd 12:30 with a latest closed end of 12:00 and no error gives the "not
    /// yet available" text, even if the start is also missing.
    /// </summary>
    private static string BuildFailureMessage(
        DateTimeOffset requestedStart,
        DateTimeOffset requestedEnd,
        BacktestCoverageResult coverage,
        DateTimeOffset latestClosedEnd,
        string? prepareError)
    {
        // A whitespace-only error is skipped here, so the message falls through to the coverage
        // checks.
        if (!string.IsNullOrWhiteSpace(prepareError))
        {
            return $"Historical data preparation failed: {prepareError}";
        }

        if (requestedEnd > latestClosedEnd)
        {
            return $"Historical data is not yet available up to the requested end time. " +
                   $"Requested end: {requestedEnd:yyyy-MM-dd HH:mm}, latest closed candle: {latestClosedEnd:yyyy-MM-dd HH:mm}. " +
                   $"Please adjust the backtest end time to {latestClosedEnd:yyyy-MM-dd HH:mm} or earlier, or try again later.";
        }

        // A null LastAvailableEnd prints as empty text in this message.
        if (coverage.FirstAvailableStart.HasValue && coverage.FirstAvailableStart.Value > requestedStart)
        {
            return $"Historical data incomplete: requested {requestedStart:yyyy-MM-dd HH:mm} ~ {requestedEnd:yyyy-MM-dd HH:mm}, " +
                   $"available {coverage.FirstAvailableStart.Value:yyyy-MM-dd HH:mm} ~ {coverage.LastAvailableEnd:yyyy-MM-dd HH:mm}. " +
                   $"Data is missing near the start of the requested range.";
        }

        // Reached only when the start is covered or unknown; a null FirstAvailableStart prints as
        // empty text.
        if (coverage.LastAvailableEnd.HasValue && coverage.LastAvailableEnd.Value < requestedEnd)
        {
            return $"Historical data incomplete after REST fallback: requested {requestedStart:yyyy-MM-dd HH:mm} ~ {requestedEnd:yyyy-MM-dd HH:mm}, " +
                   $"available only {coverage.FirstAvailableStart:yyyy-MM-dd HH:mm} ~ {coverage.LastAvailableEnd.Value:yyyy-MM-dd HH:mm}. " +
                   $"The exchange may not have published the required candles yet.";
        }

        // Fallback when neither bound explains the gap, for instance when no candles are stored
        // and both bounds are null.
        return $"Historical data incomplete: requested {requestedStart:yyyy-MM-dd HH:mm} ~ {requestedEnd:yyyy-MM-dd HH:mm}. " +
               $"Please try a different range or check the logs for details.";
    }
}
