using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Trading;

namespace Dalnono.Backtest.Abstractions;

/// <summary>
/// Simulates how an order fills against future bar data. In v1 this is next-bar execution:
/// a signal generated on bar T is filled on bar T + 1.
/// </summary>
public interface IExecutionModel
{
    /// <summary>
    /// Attempts to fill <paramref name="order"/> using <paramref name="nextBar"/>.
    /// The signal bar is passed for context (e.g., market-order fallback rules) but must
    /// never be used as a fill price basis. Returns null if the order should not fill on
    /// this bar (e.g., limit price not reached, or stop price not reached).
    /// </summary>
    Fill? TryExecute(Order order, Candle signalBar, Candle nextBar);
}
