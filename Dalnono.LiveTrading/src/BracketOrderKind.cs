/*
 * The two bracket order legs: stop loss and take profit.
 */
namespace Dalnono.LiveTrading;

internal enum BracketOrderKind
{
    StopLoss,
    TakeProfit
}
