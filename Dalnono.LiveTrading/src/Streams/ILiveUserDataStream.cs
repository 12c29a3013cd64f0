using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading.Streams;

/// <summary>
/// 交易所私有事件流工厂,由 LiveTrading 统一创建,避免上层手动拼装凭证与实例。
/// </summary>
public interface ILiveUserDataStreamFactory
{
    /// <summary>按交易所名创建对应实现。</summary>
    ILiveUserDataStream Create(string exchange);
}

/// <summary>
/// 交易所私有事件流标准接口 — 订单/持仓/资产推送统一收口 + 自动重连。
///
/// 与 <see cref="ILiveOrderExecutor"/> 平级：执行器负责"接受订单 / 撤销 / 查询",
/// 数据流负责"实时状态推送"。两者组合构成完整的实盘数据通道。
///
/// 重连成功后必须通过 <see cref="OnReconnected"/> 事件触发上层状态补拉
/// （query 全部未完结订单），避免漏单。
///
/// 凭证按 (exchange, credentialId) 隔离：多交易所并存 / 多账号切换时不会
/// 出现 cross-contamination。
/// </summary>
public interface ILiveUserDataStream : IAsyncDisposable
{
    /// <summary>交易所标识(例如 "Binance"、"OKX")。</summary>
    string Exchange { get; }

    /// <summary>当前绑定的凭证 ID — 用于诊断日志区分多账号。</summary>
    string CredentialId { get; }

    /// <summary>当前活动连接是否正在监听。</summary>
    bool IsConnected { get; }

    /// <summary>最近一次收到帧的 UTC 时间；从未收到帧或监听未运行时返回 null。</summary>
    DateTimeOffset? LastHeartbeat { get; }

    /// <summary>收到持仓变化推送。</summary>
    event Action<LivePositionUpdate>? OnPositionChanged;

    /// <summary>收到资金变化推送。</summary>
    event Action<LiveBalanceUpdate>? OnBalanceChanged;

    /// <summary>收到订单状态推送(含 partial fill)。</summary>
    event Action<LiveOrderUpdate>? OnOrderUpdate;

    /// <summary>收到资金费用推送。</summary>
    event Action<LiveFundingUpdate>? OnFundingCost;

    /// <summary>
    /// 重连成功后触发 — 上层 Bot 应在此事件处理函数里发起 query 全量未完结订单，
    /// 用交易所最新状态校正本地账本（防止重连期间错过推送）。
    /// </summary>
    event Action? OnReconnected;

    /// <summary>
    /// 建立私有事件流连接并启动自动重连。
    /// </summary>
    /// <param name="credentialId">凭证 ID。</param>
    /// <param name="marketTypes">订阅的市场类型（现货/合约）。</param>
    /// <param name="symbols">订阅的交易对(交易所格式)。</param>
    ValueTask ConnectAsync(
        string credentialId,
        IEnumerable<string> marketTypes,
        IEnumerable<string> symbols,
        CancellationToken ct = default);
}

/// <summary>
/// Binance WS 通道类型。
/// </summary>
public enum BinanceWebSocketTraffic
{
    /// <summary>公有通道。</summary>
    Public,
    /// <summary>市场通道。</summary>
    Market,
    /// <summary>私有通道。</summary>
    Private
}
