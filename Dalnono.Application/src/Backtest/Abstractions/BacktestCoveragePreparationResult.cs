/*
 * Carries the outcome of checking that stored candles cover a requested backtest window, along
 * with what data preparation and tail-gap fill were attempted. The flat fields describe the
 * requested and available ranges.
 */
using System;

namespace Dalnono.Application.Backtest.Abstractions;

public sealed record BacktestCoveragePreparationResult(
    bool IsCovered,
    string Message,
    DateTimeOffset RequestedStart,
    DateTimeOffset RequestedEnd,
    DateTimeOffset? FirstAvailableStart,
    DateTimeOffset? LastAvailableEnd,
    DateTimeOffset? LatestClosedCandleEnd,
    bool PrepareAttempted,
    bool RestTailGapAttempted,
    DateTimeOffset? RestStart,
    DateTimeOffset? RestEnd,
    string PrepareError,
    BacktestCoverageResult FinalCoverage)
{
    /// <summary>
    /// Returns FinalCoverage when it is set. Otherwise it builds a minimal coverage result with
    /// auto-clamp off, empty symbol and string lists, and an end of RequestedEnd if covered, else
    /// LastAvailableEnd, which may be null.
    /// </summary>
    public BacktestCoverageResult ToCoverageResult()
        => FinalCoverage ?? new BacktestCoverageResult(
            RequestedStart,
            RequestedEnd,
            IsCovered,
            CanAutoClamp: false,
            IsCovered ? RequestedEnd : LastAvailableEnd,
            FirstAvailableStart,
            LastAvailableEnd,
            Array.Empty<BacktestSymbolCoverage>(),
            Array.Empty<string>());
}
