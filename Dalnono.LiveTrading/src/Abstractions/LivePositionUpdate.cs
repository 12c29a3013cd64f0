/*
 * Immutable record of one position snapshot; Margin may be null, and an omitted CredentialId
 * defaults to null.
 */
namespace Dalnono.LiveTrading.Abstractions;

public sealed record LivePositionUpdate(
    string Exchange,
    string MarketType,
    string Symbol,
    decimal PositionQuantity,
    decimal AveragePrice,
    decimal UnrealizedPnl,
    decimal? Margin,
    string PositionSide,
    DateTimeOffset Timestamp,
    string? CredentialId = null);
