/*
 * Checks, symbol by symbol, whether stored candle coverage spans a requested backtest window, and
 * reports per-symbol flags, readable messages and a suggested end time. Each symbol is classified
 * from its first open and last close times, then the range all symbols share is aggregated. When
 * only small tail gaps remain, each no longer than one interval, it proposes clamping the end to
 * the earliest last close; otherwise it explains why it cannot.
 */
using Dalnono.Domain.Market.Repositories;

namespace Dalnono.Application.Backtest;

public static class BacktestCoverageCalculator
{
    public static BacktestCoverageResult Compute(
        IReadOnlyList<string> symbols,
        DateTimeOffset requestedStart,
        DateTimeOffset requestedEnd,
        IReadOnlyDictionary<string, CandleCoverageMetadata> symbolCoverage,
        string interval)
    {
        // A null duration turns off auto-clamping below.
        var intervalDuration = BacktestIntervalHelper.TryParseIntervalDuration(interval);
        var coverage = new List<BacktestSymbolCoverage>(symbols.Count);
        var messages = new List<string>();

        foreach (var symbol in symbols)
        {
            // Every symbol needs an entry in symbolCoverage; the indexer is not guarded against a
            // missing key.
            var meta = symbolCoverage[symbol];
            var first = meta.FirstOpenTime;
            var last = meta.LastCloseTime;
            var count = meta.Count;

            // A null first or last time counts as missing, so a symbol with no candles is flagged
            // at both ends.
            var missingStart = first is null || first.Value > requestedStart;
            var missingEnd = last is null || last.Value < requestedEnd;
            var isCovered = !missingStart && !missingEnd;
            TimeSpan? tailGap = null;
            // For example, end 12:00 and last close 11:30 give a 30-minute gap.
            if (!isCovered && last is not null && requestedEnd > last.Value)
            {
                tailGap = requestedEnd - last.Value;
            }

            coverage.Add(new BacktestSymbolCoverage(symbol, count, first, last, isCovered, missingStart, missingEnd, tailGap));

            if (isCovered)
            {
                messages.Add($"{symbol}: coverage OK (count={count}).");
                continue;
            }

            // A missing start wins, so a symbol missing both ends gets only this message.
            if (missingStart)
            {
                messages.Add($"{symbol}: missing data before start. First={first:O}, Last={last:O}.");
                continue;
            }

            if (missingEnd)
            {
                if (tailGap is not null)
                {
                    messages.Add($"{symbol}: tail gap {tailGap.Value.TotalMinutes:F1} minutes. Last={last:O}.");
                }
                else
                {
                    // Reached only when last is null, since any non-null last before the end
                    // already produced a tail gap.
                    messages.Add($"{symbol}: no coverage data.");
                }
            }
        }

        // The latest first open and earliest last close bound the window every symbol shares;
        // nulls are skipped, and both stay null when no symbol has a time.
        var firstAvailableStart = coverage
            .Select(s => s.FirstOpenTime)
            .Where(t => t is not null)
            .DefaultIfEmpty()
            .Max();

        var lastAvailableEnd = coverage
            .Select(s => s.LastCloseTime)
            .Where(t => t is not null)
            .DefaultIfEmpty()
            .Min();

        // With no symbols, All returns true and the request counts as covered.
        var allCovered = coverage.All(s => s.IsCovered);

        var canClamp = false;
        DateTimeOffset? suggestedEnd = null;

        if (!allCovered && intervalDuration is not null && lastAvailableEnd is not null)
        {
            var allStartCovered = coverage.All(s => s.FirstOpenTime is not null && s.FirstOpenTime.Value <= requestedStart);
            // Each uncovered symbol's gap must be positive and at most one interval, and a null
            // last close also passes. With a 1-hour interval and end 12:00, a last close of 11:30
            // passes but 10:30 does not.
            var allTailCoveredOrReasonable = coverage.All(s => s.IsCovered || s.LastCloseTime is null || (requestedEnd - s.LastCloseTime.Value) <= intervalDuration.Value && (requestedEnd - s.LastCloseTime.Value) > TimeSpan.Zero);

            if (allStartCovered && allTailCoveredOrReasonable)
            {
                canClamp = true;
                suggestedEnd = lastAvailableEnd.Value;
            }
        }
        else if (allCovered)
        {
            suggestedEnd = requestedEnd;
        }

        if (!allCovered && !canClamp && lastAvailableEnd is not null)
        {
            messages.Add($"Cannot auto-clamp: tail gap is larger than one interval ({intervalDuration?.TotalMinutes:F1} minutes) or data is missing at the start.");
        }
        else if (canClamp)
        {
            messages.Add($"Suggested end time after clamp: {suggestedEnd:O}.");
        }

        return new BacktestCoverageResult(
            requestedStart,
            requestedEnd,
            allCovered,
            canClamp,
            suggestedEnd,
            firstAvailableStart,
            lastAvailableEnd,
            coverage,
            messages);
    }
}

public sealed record BacktestSymbolCoverage(
    string Symbol,
    long Count,
    DateTimeOffset? FirstOpenTime,
    DateTimeOffset? LastCloseTime,
    bool IsCovered,
    bool MissingStart,
    bool MissingEnd,
    TimeSpan? TailGap);

/// <summary>
/// SuggestedEnd is the requested end when all is covered, the clamped end when clamping is
/// possible, and null otherwise.
/// </summary>
public sealed record BacktestCoverageResult(
    DateTimeOffset RequestedStart,
    DateTimeOffset RequestedEnd,
    bool IsCovered,
    bool CanAutoClamp,
    DateTimeOffset? SuggestedEnd,
    DateTimeOffset? FirstAvailableStart,
    DateTimeOffset? LastAvailableEnd,
    IReadOnlyList<BacktestSymbolCoverage> Symbols,
    IReadOnlyList<string> Messages);
