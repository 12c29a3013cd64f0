/*
 * Two bet modes; Fixed and Martin are aliases of Standard and Martingale.
 */
namespace Dalnono.Domain.Backtest.Enums;

public enum BetStrategy
{
    Standard = 0,
    Martingale = 1,
    Fixed = Standard,
    Martin = Martingale,
}
