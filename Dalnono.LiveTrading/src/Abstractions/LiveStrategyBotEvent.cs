/*
 * Holds one immutable event with its signal, cash, equity, position and order identifiers.
 */
namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// The order ids, statuses and trigger reason are optional and default to null.
/// </summary>
public sealed record LiveStrategyBotEvent(string Kind, string Message, DateTimeOffset OccurredAt, string SignalType, decimal? Price, decimal Cash, decimal Equity, decimal PositionQuantity, string LocalOrderId, string? BrokerOrderId = null, string? ClientOrderId = null, string? PreviousStatus = null, string? NewStatus = null, string? TriggerReason = null);
