/*
 * Immutable settings: strategy name, initial capital, fixed quantity, fee rate, and slippage
 * defaulting to zero.
 */
namespace Dalnono.Backtest.ExternalValidation;

public sealed record PineScriptExportOptions(
    string StrategyName,
    decimal InitialCapital,
    decimal FixedQuantity,
    decimal FeeRate,
    decimal Slippage = 0m);
