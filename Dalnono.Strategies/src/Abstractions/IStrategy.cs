/*
 * Contract for strategies that turn a backtest context into one signal.
 */
using Dalnono.Backtest.Backtest;
using Dalnono.Domain.Signals;

namespace Dalnono.Strategies.Abstractions;

public interface IStrategy
{
    string Name { get; }

    Signal Evaluate(StrategyContext context);
}
