using Dalnono.Domain.Trading;

namespace Dalnono.LiveTrading;

/// <summary>One live exchange-side protective order.</summary>
internal sealed record ActiveBracketOrder(
    string? ClientOrderId,
    string? BrokerOrderId,
    BracketOrderKind Kind,
    OrderSide Side,
    decimal Quantity,
    decimal TriggerPrice,
    bool IsOco = false,
    string? BrokerOrderListId = null);
