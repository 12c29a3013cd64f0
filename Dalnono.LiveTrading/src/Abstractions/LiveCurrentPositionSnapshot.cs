/*
 * Holds an immutable view of one position for a symbol under a credential, with prices, PnL, stop
 * levels and timestamps.
 */
using System;

namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// TradeId and PositionEpoch default to null, so callers may leave them out.
/// </summary>
public sealed record LiveCurrentPositionSnapshot(
    string Symbol,
    string CredentialId,
    string Exchange,
    string MarketType,
    string Side,
    decimal Quantity,
    decimal SignedQuantity,
    decimal AveragePrice,
    decimal? MarkPrice,
    decimal? UnrealizedPnl,
    DateTimeOffset? OpenedAt,
    decimal? StopLossPrice,
    decimal? TakeProfitPrice,
    DateTimeOffset? UpdatedAt,
    string? TradeId = null,
    long? PositionEpoch = null);
