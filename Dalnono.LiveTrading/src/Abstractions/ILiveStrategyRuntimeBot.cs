/*
 * Contract for a live bot that runs a strategy on one exchange, market type, symbol and timeframe,
 * on top of ILiveTradingBot. Besides snapshots and recent candles, it offers candle warm-up, order
 * cancel, reconciliation, resume after protection, emergency stop, and a capture and restore pair
 * for runtime state.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dalnono.Domain.Market.Entities;

namespace Dalnono.LiveTrading.Abstractions;

public interface ILiveStrategyRuntimeBot : ILiveTradingBot
{
    long ClosedCandleCount { get; }
    string Exchange { get; }
    string MarketType { get; }
    string Symbol { get; }
    string Timeframe { get; }
    LiveStrategyBotSnapshot GetSnapshot();
    /// <summary>
    /// Takes a limit that defaults to 120 and an optional symbol that defaults to null.
    /// </summary>
    IReadOnlyList<Candle> GetRecentCandles(int limit = 120, string? symbol = null);
    void WarmUpHistory(IReadOnlyList<Candle> candles, string? symbol = null);
    ValueTask<LiveOrderSnapshot> CancelOrderAsync(string localOrderId, CancellationToken cancellationToken = default);
    ValueTask<LiveExecutionReconciliation> ReconcileAsync(CancellationToken cancellationToken = default);
    ValueTask TryReconcileOnStartupAsync(CancellationToken cancellationToken = default);
    ValueTask<bool> ResumeAfterProtectionAsync(CancellationToken cancellationToken = default);
    Task<EmergencyStopResult> EmergencyStopAsync(CancellationToken cancellationToken = default);
    void RestoreRuntimeState(LiveStrategyBotRuntimeState state);
    LiveStrategyBotRuntimeState CaptureRuntimeState();
}
