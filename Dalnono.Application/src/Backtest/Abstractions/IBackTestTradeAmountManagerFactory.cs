/*
 * Builds a backtest position sizer from a strategy's backtest settings.
 */
using Dalnono.Domain.Backtest;

namespace Dalnono.Application.Backtest.Abstractions;

public interface IBackTestTradeAmountManagerFactory
{
    IBacktestPositionSizer Create(BacktestStrategySettings settings);
}
