using Dalnono.Domain.Market.Entities;
using Dalnono.Backtest.Backtest;

namespace Dalnono.Backtest.Abstractions;

/// <summary>
/// Supplies the bar history that flows into the backtest engine. Keeping this behind
/// an interface lets tests inject a fixed in-memory feed and lets later phases swap
/// in a database- or API-backed feed without touching the engine.
/// </summary>
public interface IDataFeed
{
    /// <summary>
    /// Returns the bars for the given config, ready to hand straight to the engine's run.
    /// </summary>
    Task<IReadOnlyList<Candle>> GetBarsAsync(
        BacktestConfig config,
        CancellationToken cancellationToken = default);
}
