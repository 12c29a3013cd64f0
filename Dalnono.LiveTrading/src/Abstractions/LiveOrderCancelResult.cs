namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// Outcome of a cancel attempt. <see cref="OcoLegFills"/> carries the state of each leg
/// when an OCO order list was cancelled, and is null otherwise.
/// </summary>
public sealed record LiveOrderCancelResult(
    string ExecutionMode,
    string LocalOrderId,
    string Status,
    string? BrokerOrderId,
    string Message,
    DateTimeOffset UpdatedAt,
    string? OriginalClientOrderId = null,
    IReadOnlyList<OcoLegFillSummary>? OcoLegFills = null);

/// <summary>
/// One leg's state in a cancel response, with its fill fields
/// (<see cref="ExecutedQuantity"/>, <see cref="AveragePrice"/>).
/// </summary>
public sealed record OcoLegFillSummary(
    string OrderId,
    string ClientOrderId,
    string Side,
    string Type,
    string Status,
    decimal ExecutedQuantity,
    decimal? AveragePrice,
    decimal? StopPrice);
