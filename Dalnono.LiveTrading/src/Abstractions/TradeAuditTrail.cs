using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// 用於實盤交易追溯的決策原因紀錄
/// 確保每一項交易動作都有跡可循
/// </summary>
public sealed record DecisionChain(
    string FilterResult,   // 例如: "Passed: Momentum signal confirmed (ATR: 1.5%)"
    string RiskResult,     // 例如: "Passed: Leverage 1x < Max 3x, Symbol risk 2% < 5%"
    string SizingMode,     // 例如: "ATR-Based: (10000 * 0.01) / 0.05 = 2000"
    decimal OrderQuantity, // 最終下單數量
    decimal EstimatedCost  // 預計成本
);

/// <summary>
/// 訂單生命週期中的單一步驟紀錄
/// </summary>
public sealed record OrderLifecycleStep(
    string Status,         // "New", "Acknowledged", "PartialFill", "Filled", "Rejected", "Error"
    decimal FilledQuantity,
    decimal AveragePrice,
    decimal Fee,
    string? ExchangeCode,  // 交易所回傳的代碼
    string? ExchangeMessage, // 交易所回傳的訊息 (如 "-1015 TooManyOrders")
    DateTimeOffset OccurredAt,
    TimeSpan? Latency = null // 此步驟花費的時間
);

/// <summary>
/// 完整的交易追溯路徑 (Audit Trail)
/// 聚合了從訊號生成到交易所回報的所有上下文
/// </summary>
public sealed record TradeAuditTrail(
    string BotId,
    string Symbol,
    string Side,           // "Buy" or "Sell"
    DateTimeOffset CreatedAt,
    string? IdempotencyKey,
    
    // 上下文快照
    SignalSnapshot Signal,
    RiskContextSnapshot RiskContext,
    CapitalSnapshot Capital,
    ProtectionSnapshot Protection,
    WsHealthSnapshot WsHealth,
    ExchangeErrorSnapshot ExchangeError,
    
    // 決策與生命週期
    DecisionChain Decision,
    List<OrderLifecycleStep> Lifecycle
)
{
    /// <summary>
    /// 加入生命週期步驟
    /// </summary>
    public void AddLifecycleStep(OrderLifecycleStep step)
    {
        // 自動計算延遲
        var latency = step.OccurredAt - CreatedAt;
        // Latency is measured from the trail's CreatedAt, not from the previous step. A step at
        // CreatedAt plus 250 ms gets 250 ms even if an earlier step was at 200 ms. Any Latency the
        // caller set is overwritten, and a step stamped before CreatedAt gets a negative span.
        Lifecycle.Add(step with { Latency = latency });
    }
    
    /// <summary>
    /// 序列化為 JSON 報表
    /// </summary>
    public string ToJson()
    {
        // The options are built on every call, and camelCase also applies to the nested snapshot
        // and step properties. Changing the naming policy changes the report's field names.
        return JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
    }
}
