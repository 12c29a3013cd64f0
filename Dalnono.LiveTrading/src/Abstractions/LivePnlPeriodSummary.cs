/*
 * Immutable record grouping realized PnL, fees and trade count for one period.
 */
namespace Dalnono.LiveTrading.Abstractions;

public sealed record LivePnlPeriodSummary(
    DateTimeOffset PeriodStart,
    DateTimeOffset PeriodEnd,
    decimal RealizedPnl,
    decimal Fees,
    int TradeCount);
