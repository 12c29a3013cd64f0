/*
 * Immutable snapshot of account and position state for one symbol at one moment, which rules read;
 * cooldown expiry defaults to null and funding cost to zero when omitted.
 */
namespace Dalnono.Domain.Risk;

public sealed record RiskContext(
    string Source,
    string MarketType,
    string Symbol,
    DateTimeOffset Timestamp,
    decimal InitialCapital,
    decimal CurrentEquity,
    decimal PeakEquity,
    decimal CurrentDrawdownPercent,
    int OpenPositionCount,
    int PendingPositionCount,
    decimal DailyRealizedPnl,
    decimal DailyLossPercent,
    int ConsecutiveLosses,
    int ClosedTradeCount,
    DateTimeOffset? CooldownExpiresAt = null,
    decimal TotalFundingCost = 0m);
