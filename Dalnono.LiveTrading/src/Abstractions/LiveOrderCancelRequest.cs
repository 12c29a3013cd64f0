namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// Request to cancel one live order, identified by <see cref="BrokerOrderId"/> or
/// <see cref="ClientOrderId"/>. <see cref="IsOco"/> together with <see cref="BrokerOrderListId"/>
/// marks an order that belongs to an OCO order list.
/// </summary>
public sealed record LiveOrderCancelRequest(
    string BotId,
    string CredentialId,
    string LocalOrderId,
    string? BrokerOrderId,
    string? ClientOrderId,
    string Exchange,
    string MarketType,
    string Symbol,
    string? OriginalClientOrderId = null,
    bool IsOco = false,
    string? BrokerOrderListId = null);
