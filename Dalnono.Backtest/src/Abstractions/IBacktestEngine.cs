using Dalnono.Domain.Market.Entities;
using Dalnono.Backtest.Backtest;
using Dalnono.Strategies.Abstractions;

namespace Dalnono.Backtest.Abstractions;

/// <summary>
/// Contract for running a backtest over bars supplied by the caller, driven by one strategy and one
/// config.
/// </summary>
public interface IBacktestEngine
{
    /// <summary>
    /// Runs a deterministic single-symbol backtest against the provided bars.
    /// </summary>
    Task<BacktestResult> RunAsync(
        IReadOnlyList<Candle> bars,
        IStrategy strategy,
        BacktestConfig config,
        CancellationToken cancellationToken = default);
}
