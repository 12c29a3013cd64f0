namespace Dalnono.Domain.Trading;

/// <summary>
/// Defines how to calculate the buffer added to structural stop loss distances.
/// </summary>
public enum StructureStopLossBufferType
{
    /// <summary>
    /// Order is not pinned by explicit values; reordering changes stored numbers.
    /// </summary>
    Percent,
    Ticks,
    AtrMultiplier
}
