/*
 * Immutable record of a strategy name, symbol and interval over a start-to-end time range.
 */
namespace Dalnono.Backtest.ExternalValidation;

public sealed record TradingViewComparisonMetadata(
    string StrategyName,
    string Symbol,
    string Interval,
    DateTimeOffset StartTime,
    DateTimeOffset EndTime);
