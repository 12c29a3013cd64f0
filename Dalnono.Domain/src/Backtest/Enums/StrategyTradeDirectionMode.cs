/*
 * Four direction modes for a strategy, numbered explicitly from 0 to 3.
 */
namespace Dalnono.Domain.Backtest.Enums;

public enum StrategyTradeDirectionMode
{
    Both = 0,
    LongOnly = 1,
    ShortOnly = 2,
    WithExpression = 3,
}
