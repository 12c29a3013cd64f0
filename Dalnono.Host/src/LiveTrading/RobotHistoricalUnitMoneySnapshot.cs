/*
 * Immutable record of a robot's capital mode, order sizing value and sizing unit.
 */
namespace Dalnono.Host.LiveTrading;

public sealed record RobotHistoricalUnitMoneySnapshot
{
    public string CapitalMode { get; init; } = string.Empty;
    public decimal OrderSizingValue { get; init; }
    public string OrderSizingUnit { get; init; } = string.Empty;
}
