/*
 * Immutable per-symbol runtime view; price fields default to null and FeedStatus to
 * "notSubscribed" when a caller omits them.
 */
namespace Dalnono.LiveTrading.Abstractions;

public sealed record LiveSymbolRuntimeSnapshot(
    string Symbol,
    decimal Cash,
    decimal Equity,
    decimal PositionQuantity,
    decimal PositionAveragePrice,
    string? LastSignalType,
    string? LastSignalReason,
    DateTimeOffset? LastDecisionAt,
    DateTimeOffset? LastEvaluatedAt,
    decimal? LastTick = null,
    decimal? LastClose = null,
    DateTimeOffset? PriceUpdatedAt = null,
    string? FeedStatus = "notSubscribed");
