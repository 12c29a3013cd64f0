namespace Dalnono.Backtest.ExternalValidation;

/// <summary>
/// Result of replaying a backtest's trades: consistent only when no mismatch was found, a count
/// difference included.
/// </summary>
public sealed record BacktestReplayComparisonReport(
    bool IsConsistent,
    int BacktestTradeCount,
    int ReplayTradeCount,
    int MatchedCount,
    IReadOnlyList<BacktestReplayMismatch> Mismatches,
    string Summary);
