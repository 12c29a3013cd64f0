namespace Dalnono.Domain.Trading;

/// <summary>
/// Defines what to do when structural stop loss mode is enabled but no structure can be found.
/// </summary>
public enum StructureStopLossFallbackBehavior
{
    /// <summary>
    /// SkipEntry is the zero default, so an unset value skips the trade.
    /// </summary>
    SkipEntry,
    FallbackToPercentage
}
