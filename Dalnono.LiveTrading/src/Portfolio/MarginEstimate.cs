namespace Dalnono.LiveTrading.Portfolio;

/// <summary>
/// The result of a margin calculation for a single futures position.
/// </summary>
/// <param name="InitialMargin">Capital locked as initial margin.</param>
/// <param name="MaintenanceMargin">Minimum margin required to keep the position open.</param>
/// <param name="LiquidationPrice">
/// The price level at which the position would be force-closed by the exchange.
/// <c>null</c> if this value cannot be computed (e.g. spot position, missing parameters).
/// </param>
/// <param name="NotionalValue">The position's notional value (quantity × price).</param>
public sealed record MarginEstimate(
    decimal InitialMargin,
    decimal MaintenanceMargin,
    decimal? LiquidationPrice,
    decimal NotionalValue)
{
    /// <summary>
    /// Returns <c>true</c> when no initial margin could be determined and the
    /// caller should treat the result as indeterminate.
    /// </summary>
    public bool IsIndeterminate => InitialMargin <= 0m;
}
