namespace Dalnono.Domain.Trading;

/// <summary>
/// Base order type category on most exchanges.
/// </summary>
public enum OrderType
{
    /// <summary>
    /// Order is not pinned by explicit values; reordering changes the numbers stored for existing
    /// data.
    /// </summary>
    Market,
    Limit,
    StopLoss,
    StopLossLimit,
    TakeProfit,
    TakeProfitLimit,
    Oco,
    MarketLike = Market,
    StopMarket = StopLoss,
    TakeProfitMarket = TakeProfit,
}
