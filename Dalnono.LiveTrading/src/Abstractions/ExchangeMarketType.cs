/*
 * Exchange market types, numbered from 1, so zero stays unnamed.
 */
namespace Dalnono.LiveTrading.Abstractions;

public enum ExchangeMarketType
{
    Spot = 1,
    UsdmFutures = 2,
    CoinmFutures = 3,
    Swap = 4
}
