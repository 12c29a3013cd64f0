/*
 * Snapshot of aggregate portfolio figures at one timestamp; the shown rules read drawdown, equity
 * and position notional.
 */
namespace Dalnono.Domain.Risk;

public sealed record PortfolioRiskContext(
    DateTimeOffset Timestamp,
    decimal TotalEquity,
    decimal TotalPeakEquity,
    decimal CurrentDrawdownPercent,
    decimal TotalPositionNotional,
    decimal TotalReserved,
    decimal TotalCash,
    decimal TotalFundingCost,
    int OpenPositionCount,
    int ChildCount);
