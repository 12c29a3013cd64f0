/*
 * Enums shared by live trading: bot lifecycle states, kline stream connection states, order
 * intent, martingale decision kinds, and strategy behavior actions and risk levels. The behavior
 * and risk enums carry JsonStringEnumMemberName attributes, so when System.Text.Json writes them
 * as strings it uses snake_case names such as enter_long instead of member names.
 */
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using Dalnono.Domain.Market.Entities;

namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// The explicit values 0 to 5 fix each state's number, so stored or serialized numbers keep their
/// meaning if members are reordered.
/// </summary>
public enum LiveBotState
{
    Stopped = 0,
    Starting = 1,
    Running = 2,
    Protected = 3,
    Error = 4,
    Disconnected = 5
}

public enum LiveKlineStreamConnectionState
{
    Connected = 0,
    Disconnected = 1,
    Reconnecting = 2,
    SubscribeFailed = 3,
    RateLimited = 4
}

/// <summary>
/// 单笔实盘订单的意图标注 — 决定策略状态机如何响应成交。
/// </summary>
public enum LiveOrderIntent
{
    /// <summary>未标注（向后兼容；状态机按方向单边兼容匹配）。</summary>
    Unknown = 0,
    /// <summary>开仓单。</summary>
    Open,
    /// <summary>平仓单。</summary>
    Close,
    /// <summary>减仓单。</summary>
    Reduce,
    /// <summary>先平仓再反向开仓。</summary>
    Reverse
}

/// <summary>
/// Only StepAdvanced is pinned to 0, and the rest follow in order as 1 to 4, so inserting a member
/// shifts every later value.
/// </summary>
public enum MartingaleDecisionKind
{
    StepAdvanced = 0,
    OrderSized,
    OrderBlocked,
    SequenceReset,
    SequenceAborted,
}

public enum StrategyBehaviorActionType
{
    /// <summary>
    /// Without a string enum converter these names go unused and the value is written as its
    /// number, with EnterLong being 0.
    /// </summary>
    [JsonStringEnumMemberName("enter_long")]
    EnterLong = 0,
    [JsonStringEnumMemberName("enter_short")]
    EnterShort,
    [JsonStringEnumMemberName("exit")]
    Exit,
    [JsonStringEnumMemberName("add_position")]
    AddPosition,
    [JsonStringEnumMemberName("reduce_position")]
    ReducePosition,
    [JsonStringEnumMemberName("ignore_signal")]
    IgnoreSignal,
    [JsonStringEnumMemberName("risk_blocked")]
    RiskBlocked,
    [JsonStringEnumMemberName("filter_blocked")]
    FilterBlocked,
    [JsonStringEnumMemberName("pause")]
    Pause,
    [JsonStringEnumMemberName("resume")]
    Resume,
    [JsonStringEnumMemberName("take_profit")]
    TakeProfit,
    [JsonStringEnumMemberName("stop_loss")]
    StopLoss,
    [JsonStringEnumMemberName("trailing_stop")]
    TrailingStop,
    [JsonStringEnumMemberName("waiting_signal")]
    WaitingSignal,
}

public enum StrategyBehaviorRiskState
{
    [JsonStringEnumMemberName("normal")]
    Normal = 0,
    [JsonStringEnumMemberName("attention")]
    Attention,
    [JsonStringEnumMemberName("danger")]
    Danger,
}
