/*
 * Immutable pivot found in a candle series: its index, price and time.
 */
namespace Dalnono.Domain.Trading;

public sealed record StructureSwingPoint(
    int CandleIndex,
    decimal Price,
    DateTimeOffset Time);
