/*
 * Holds one order update as an immutable positional record; Fee may be null, and omitted
 * MarketType and CredentialId default to an empty string and null.
 */
namespace Dalnono.LiveTrading.Abstractions;

public sealed record LiveOrderUpdate(
    string Exchange,
    string ClientOrderId,
    string BrokerOrderId,
    string Symbol,
    string Side,
    string OrderType,
    string Status,
    decimal Price,
    decimal Quantity,
    decimal FilledQuantity,
    decimal AveragePrice,
    decimal? Fee,
    string FeeAsset,
    DateTimeOffset Timestamp,
    string MarketType = "",
    string? CredentialId = null);
