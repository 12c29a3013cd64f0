/*
 * Immutable record of one finished trade, holding entry and exit figures, timing, profit, fees and
 * reasons.
 */
namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// Positional record, so equality compares every field, and SchemaVersion is 0 when a caller omits
/// it.
/// </summary>
public sealed record LiveTradeJournalEntry(
    string TradeId,
    string Direction,
    decimal EntryQuantity,
    decimal EntryPrice,
    DateTimeOffset OpenedAt,
    DateTimeOffset ClosedAt,
    decimal HoldingMinutes,
    decimal ExitPrice,
    decimal RealizedPnl,
    decimal ReturnOnEntryRatio,
    decimal Fees,
    string OpenReason,
    string CloseReason,
    int SchemaVersion = 0);
