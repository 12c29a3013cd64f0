namespace Dalnono.Backtest.ExternalValidation;

/// <summary>
/// One field that differs between a backtest trade and its replay; values are preformatted text
/// so the report can be shown as it is. TradeIndex starts at 1, and 0 marks a trade-count mismatch.
/// </summary>
public sealed record BacktestReplayMismatch(
    int TradeIndex,
    string FieldName,
    string BacktestValue,
    string ReplayValue,
    string Difference,
    string PossibleReason);
