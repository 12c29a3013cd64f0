/*
 * Settings for a structure-based stop loss, with a repair step for out-of-range values.
 */
namespace Dalnono.Domain.Trading;

public sealed record StructureStopLossConfig(
    int LeftBars,
    int RightBars,
    StructureStopLossBufferType BufferType,
    decimal BufferPercent,
    StructureStopLossFallbackBehavior FallbackBehavior,
    bool EnableTrailing)
{
    /// <summary>
    /// Returns a copy in which bar counts of zero or less become 2 and a negative buffer becomes 0.
    /// </summary>
    public StructureStopLossConfig Normalize()
    {
        return this with
        {
            LeftBars = LeftBars <= 0 ? 2 : LeftBars,
            RightBars = RightBars <= 0 ? 2 : RightBars,
            BufferPercent = BufferPercent < 0m ? 0m : BufferPercent
        };
    }
}
