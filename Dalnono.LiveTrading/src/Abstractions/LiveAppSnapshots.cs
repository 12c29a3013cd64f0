using System;

namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// 风控上下文的只读快照。
/// </summary>
public sealed record RiskContextSnapshot(
    decimal CurrentEquity,
    decimal PeakEquity,
    decimal DailyRealizedPnl,
    decimal DailyLossPercent,
    decimal CurrentDrawdownPercent,
    int ConsecutiveLosses,
    int TradeCount,
    int PendingPositionCount);

/// <summary>
/// 资金/备付的只读投影。
/// </summary>
public sealed record CapitalSnapshot(
    decimal NominalCash,
    decimal EffectiveCash,
    decimal TotalReserved,
    int PendingOrderCount,
    int PendingStoreCount);

/// <summary>
/// 保护状态的只读投影。
/// </summary>
public sealed record ProtectionSnapshot(
    bool IsProtected,
    string? Kind,
    string? Reason,
    bool CanResume,
    decimal? ActiveStopLoss,
    decimal? ActiveTakeProfit,
    bool HasOpenPosition);

/// <summary>
/// WebSocket 健康态快照。
/// </summary>
public sealed record WsHealthSnapshot(
    bool IsConnected,
    DateTimeOffset? LastHeartbeat,
    int ReconnectCount);

/// <summary>
/// 交易所错误态快照。
/// </summary>
public sealed record ExchangeErrorSnapshot(
    string? LastCode,
    string? LastMessage,
    string? LastCategory,
    DateTimeOffset? LastOccurredAt);
