/*
 * Supported exchanges, numbered from 1, so zero stays unnamed.
 */
namespace Dalnono.LiveTrading.Abstractions;

public enum ExchangeType
{
    Binance = 1,
    OKX = 2
}
