/*
 * Two immutable records carry an order status check: the request identifies the bot, credential,
 * order and market, and the result reports status, fill, price and fee.
 */
using Dalnono.Domain.Trading;

namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// Trailing parameters default to null or false, so callers may omit them for a single non-OCO
/// order.
/// </summary>
public sealed record LiveOrderStatusRequest(
    string BotId,
    string CredentialId,
    string LocalOrderId,
    string BrokerOrderId,
    string ClientOrderId,
    OrderSide Side,
    decimal RequestedQuantity,
    decimal? ReferencePrice,
    bool PaperRealismEnabled,
    decimal PaperFeeRatePercent,
    decimal PaperSlippageBps,
    string Exchange,
    string MarketType,
    string Symbol,
    string? OriginalClientOrderId = null,
    bool IsOco = false,
    string? BrokerOrderListId = null);

/// <summary>
/// LegOrderIds defaults to null, not an empty list, so readers must handle null.
/// </summary>
public sealed record LiveOrderStatusResult(
    string ExecutionMode,
    string LocalOrderId,
    string Status,
    string BrokerOrderId,
    string Message,
    decimal FilledQuantity,
    decimal AveragePrice,
    decimal Fee,
    DateTimeOffset UpdatedAt,
    string? OriginalClientOrderId = null,
    string? BrokerOrderListId = null,
    IReadOnlyList<string>? LegOrderIds = null);
