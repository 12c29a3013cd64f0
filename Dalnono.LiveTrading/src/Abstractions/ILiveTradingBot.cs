/*
 * Defines what a host needs from a live trading bot: its identity, state and candle subscriptions,
 * plus hooks to feed candles, refresh orders and record a stop or a runtime error. The reconcile
 * hook and the exchange-time hook have default bodies that do nothing and report success, so an
 * implementation overrides them only when it holds exchange state. Also declares a recovery result
 * record and three script-step records that describe order outcomes.
 */
using System.Text.Json;

namespace Dalnono.LiveTrading.Abstractions;

public interface ILiveTradingBot
{
    string BotId { get; }

    LiveBotState State { get; }

    IReadOnlyCollection<LiveCandleSubscription> Subscriptions { get; }

    ValueTask OnCandleAsync(LiveCandleUpdate update, CancellationToken cancellationToken = default);

    ValueTask RefreshOrdersAsync(CancellationToken cancellationToken = default);

    void MarkStopped();


    /// <summary>
    /// The reason is optional and may be null.
    /// </summary>
    void MarkRuntimeError(string? reason = null);

    /// <summary>
    ///     使交易所推送的真实持仓/余额强行覆盖本地虚拟 PortfolioState。由 LiveBotWorker 在每次
    ///     account reconcile tick 调用；只同步持仓聚合（quantity/averagePrice）和余额（cash），
    ///     不动 OrderLedger 的已有订单（订单状态由 WS 推送 + RefreshOrdersAsync 独立管理）。
    /// </summary>
    ValueTask ApplyReconcileCorrectionAsync(
        decimal exchangePositionQuantity,
        decimal exchangePositionAveragePrice,
        decimal exchangeCash,
        DateTimeOffset timestamp,
        CancellationToken cancellationToken = default)
        => ValueTask.CompletedTask;

    /// <summary>
    ///     诊断：请求 adapter 从交易所拉取服务器时间并同步本地偏移。返回是否成功执行。
    ///     默认实现（未集成任何交易所 adapter 的 bot）直接返回 true 。
    /// </summary>
    ValueTask<bool> TrySyncExchangeTimeAsync(CancellationToken ct = default) => ValueTask.FromResult(true);
}

/// <summary>
/// TransportRecovered and TradingReady default to false, so a result reports either one only when
/// it is set explicitly.
/// </summary>
public sealed record MarketRecoveryResult(
    bool Succeeded,
    string Status,
    string ReasonCode,
    long DurationMs,
    bool TransportRecovered = false,
    bool TradingReady = false);

public sealed record ExecuteScriptStep
{
    public Exception? Throw { get; init; }
    /// <summary>
    /// Unless overridden, an execute step reports status "filled" for quantity 1 at average price
    /// 100 with zero fee.
    /// </summary>
    public string Status { get; init; } = "filled";
    public decimal FilledQuantity { get; init; } = 1;
    public decimal AveragePrice { get; init; } = 100;
    public decimal Fee { get; init; }
    public string? BrokerOrderId { get; init; }
}

public sealed record QueryOrderScriptStep
{
    public Exception? Throw { get; init; }
    public string Status { get; init; } = "filled";
    public decimal FilledQuantity { get; init; } = 1;
    public decimal AveragePrice { get; init; } = 100;
    public decimal Fee { get; init; }
    public string? BrokerOrderId { get; init; }
}

public sealed record CancelScriptStep
{
    public Exception? Throw { get; init; }
    /// <summary>
    /// A cancel step defaults to status "cancelled" with zero fill, price and fee, unlike the
    /// execute and query steps, which default to a fill.
    /// </summary>
    public string Status { get; init; } = "cancelled";
    public decimal FilledQuantity { get; init; }
    public decimal AveragePrice { get; init; }
    public decimal Fee { get; init; }
    public string? BrokerOrderId { get; init; }
}
