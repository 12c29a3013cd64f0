namespace Dalnono.Domain.Trading;

/// <summary>
/// Side of trade.
/// </summary>
public enum OrderSide
{
    /// <summary>
    /// Values start at 1, so a default of zero is not a valid side.
    /// </summary>
    Buy = 1,
    Sell = 2
}
