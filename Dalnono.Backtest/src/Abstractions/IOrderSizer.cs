/*
 * Turns a strategy signal and its context into an order quantity.
 */
using Dalnono.Domain.Signals;
using Dalnono.Backtest.Backtest;

namespace Dalnono.Backtest.Abstractions;

public interface IOrderSizer
{
    decimal GetOrderQuantity(Signal signal, StrategyContext context);
}
