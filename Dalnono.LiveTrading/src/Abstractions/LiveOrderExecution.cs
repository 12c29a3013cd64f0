/*
 * Holds the outcome of one live order as an immutable record: mode, status, fill, ids, and
 * requested versus filled quantity.
 */
using Dalnono.Domain.Trading;

namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// The last three parameters default to null when omitted.
/// </summary>
public sealed record LiveOrderExecution(
    string ExecutionMode,
    string Status,
    Fill Fill,
    string ClientOrderId,
    string BrokerOrderId,
    string Message,
    decimal RequestedQuantity,
    decimal FilledQuantity,
    string? OriginalClientOrderId = null,
    string? BrokerOrderListId = null,
    IReadOnlyList<string>? LegOrderIds = null);
