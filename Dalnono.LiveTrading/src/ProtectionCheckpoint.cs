/*
 * Holds a saved set of stop and reference prices, a bar count, save time and schema version.
 */
using System;

namespace Dalnono.LiveTrading;

public sealed record ProtectionCheckpoint(
    decimal BestPrice,
    decimal? TrailingStopPrice,
    decimal? StopLossPrice,
    decimal? StructureReferencePrice,
    int MovingAverageStopLossBreachBars,
    DateTimeOffset SavedAt,
    int SchemaVersion = 0);
