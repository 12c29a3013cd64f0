/*
 * Immutable record holding one live order's state: requested versus filled quantity, average
 * price, fee, broker status and timestamps.
 */
namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// OriginalClientOrderId defaults to null and Intent to LiveOrderIntent.Unknown, so callers can
/// omit both.
/// </summary>
public sealed record LiveOrderSnapshot(
    string LocalOrderId,
    string ClientOrderId,
    string ExecutionMode,
    string Side,
    decimal RequestedQuantity,
    decimal FilledQuantity,
    decimal AveragePrice,
    decimal Fee,
    string Status,
    string BrokerOrderId,
    string Message,
    DateTimeOffset RequestedAt,
    DateTimeOffset UpdatedAt,
    string Reason,
    string? OriginalClientOrderId = null,
    LiveOrderIntent Intent = LiveOrderIntent.Unknown);
