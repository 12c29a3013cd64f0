/*
 * Maps raw strategy reason text and before/after fill quantities to StrategyBehaviorActionType
 * values and summary strings, and defines the StrategyBehaviorEvent record with fields for such a
 * type, side and reason summary. Reason checks are trimmed, case-insensitive substring matches
 * over English and Chinese keywords, so the order of the checks decides which label wins when
 * several keywords match. ResolveSemanticFillBehaviorActionType combines the quantity-based
 * classifier with the direction and reason checks. ResolveFillBehaviorFallbackReason reuses that
 * classifier to pick generic text.
 */
using Dalnono.Domain.Trading;

namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// 策略 Action 类型解析器。
/// 
/// 将策略产出的原始文本信号（如 "开多仓"、"StopLoss Triggered"、"多头平仓" 等）
/// 映射到 StrategyBehaviorActionType，统一前端、触发来源面板、行为事件日志
/// 对同一动作的命名语义。
/// </summary>
public static class StrategyBehaviorActionTypeResolver
{
    /// <summary>
    /// 根据策略原始 Reason 判断是否携带平仓意图。
    /// </summary>
    public static bool IsCloseIntentReason(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) return false;
        var text = reason.Trim();
        // A single keyword match anywhere in the text returns true, so "StopLoss Triggered" or
        // "多头平仓" both count as close intent.
        return text.Contains("Close", StringComparison.OrdinalIgnoreCase)
            || text.Contains("平仓", StringComparison.OrdinalIgnoreCase)
            || text.Contains("止损", StringComparison.OrdinalIgnoreCase)
            || text.Contains("止盈", StringComparison.OrdinalIgnoreCase)
            || text.Contains("追踪止损", StringComparison.OrdinalIgnoreCase)
            || text.Contains("时间止损", StringComparison.OrdinalIgnoreCase)
            || text.Contains("StopLoss", StringComparison.OrdinalIgnoreCase)
            || text.Contains("TakeProfit", StringComparison.OrdinalIgnoreCase)
            || text.Contains("TrailingStop", StringComparison.OrdinalIgnoreCase)
            || text.Contains("TimeStop", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 从平仓原因推断更具体的退出动作类型（止损/止盈/追踪止损/时间止损）。
    /// 非平仓信号返回 Exit。
    /// </summary>
    public static StrategyBehaviorActionType ResolveCloseActionTypeFromReason(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
            return StrategyBehaviorActionType.Exit;

        var text = reason.Trim();
        // Checks run from most to least specific. Trailing comes first because "追踪止损" also
        // contains "止损" and "追踪止盈" contains "止盈", and either would otherwise be classified as
        // StopLoss or TakeProfit.
        if (text.Contains("TrailingStop", StringComparison.OrdinalIgnoreCase)
            || text.Contains("追踪止损", StringComparison.OrdinalIgnoreCase)
            || text.Contains("追踪止盈", StringComparison.OrdinalIgnoreCase))
            return StrategyBehaviorActionType.TrailingStop;
        if (text.Contains("TakeProfit", StringComparison.OrdinalIgnoreCase)
            || text.Contains("止盈", StringComparison.OrdinalIgnoreCase))
            return StrategyBehaviorActionType.TakeProfit;
        if (text.Contains("StopLoss", StringComparison.OrdinalIgnoreCase)
            || text.Contains("止损", StringComparison.OrdinalIgnoreCase))
            return StrategyBehaviorActionType.StopLoss;
        // Time-stop reasons also map to StopLoss. "时间止损" is already caught by the 止损 check above,
        // so only English "TimeStop" text reaches this branch.
        if (text.Contains("TimeStop", StringComparison.OrdinalIgnoreCase)
            || text.Contains("时间止损", StringComparison.OrdinalIgnoreCase))
            return StrategyBehaviorActionType.StopLoss;

        // Reasons with no recognised exit keyword, including plain "Close" or "平仓", give the
        // generic Exit.
        return StrategyBehaviorActionType.Exit;
    }

    /// <summary>
    /// 从成交前后仓位变化推断策略行为类型（开多/开空/加仓/减仓/平仓）。
    /// </summary>
    public static StrategyBehaviorActionType ResolveFillBehaviorActionType(decimal quantityBefore, decimal quantityAfter)
    {
        // Opening from flat: the sign of the new quantity picks long or short.
        if (quantityBefore == 0m && quantityAfter > 0m)
            return StrategyBehaviorActionType.EnterLong;

        if (quantityBefore == 0m && quantityAfter < 0m)
            return StrategyBehaviorActionType.EnterShort;

        // Any change that ends flat is an exit, whatever the prior side was.
        if (quantityBefore != 0m && quantityAfter == 0m)
            return StrategyBehaviorActionType.Exit;

        // 同一方向加仓
        if (Math.Sign(quantityBefore) == Math.Sign(quantityAfter) && Math.Abs(quantityAfter) > Math.Abs(quantityBefore))
            return StrategyBehaviorActionType.AddPosition;

        // 同一方向减仓
        if (Math.Sign(quantityBefore) == Math.Sign(quantityAfter) && Math.Abs(quantityAfter) < Math.Abs(quantityBefore))
            return StrategyBehaviorActionType.ReducePosition;

        // Reached on a sign flip (e.g. 5 to -3), when both quantities are zero, or when a nonzero
        // quantity is unchanged. All of these are reported as Exit.
        return StrategyBehaviorActionType.Exit;
    }

    /// <summary>
    /// 在"裸成交"被视作 Entry 时，若存在平仓语义，则改写为确认退出类型。
    /// </summary>
    public static StrategyBehaviorActionType ResolveSemanticFillBehaviorActionType(
        decimal quantityBefore,
        decimal quantityAfter,
        OrderSide side,
        string? activeTradeDirection,
        string? reason)
    {
        // A fill from flat would classify as EnterLong or EnterShort. It is relabelled as an exit
        // when the order side opposes the active trade direction or the reason carries close
        // intent. For example, 0 to -2 with side Sell, direction "long" and reason "止盈" gives
        // TakeProfit.
        if (quantityBefore == 0m && quantityAfter != 0m)
        {
            // The direction comparison ignores case. A null or unrecognised direction matches
            // neither case, which leaves only the reason check.
            var alignsWithExit =
                (string.Equals(activeTradeDirection, "long", StringComparison.OrdinalIgnoreCase) && side == OrderSide.Sell)
                || (string.Equals(activeTradeDirection, "short", StringComparison.OrdinalIgnoreCase) && side == OrderSide.Buy);
            if (alignsWithExit || IsCloseIntentReason(reason))
                return ResolveCloseActionTypeFromReason(reason);
        }

        // Otherwise the quantity classifier decides, and only Exit or ReducePosition results are
        // refined by reason keywords. For example, 4 to 1 with "StopLoss" gives StopLoss, while 4
        // to 1 with an unmatched reason stays ReducePosition. Entry and AddPosition keep their
        // type.
        var resolved = ResolveFillBehaviorActionType(quantityBefore, quantityAfter);
        if ((resolved == StrategyBehaviorActionType.Exit || resolved == StrategyBehaviorActionType.ReducePosition)
            && IsCloseIntentReason(reason))
        {
            return ResolveCloseActionTypeFromReason(reason);
        }

        return resolved;
    }

    /// <summary>
    /// 将成交原因归一为行为摘要：退出类原因映射为统一文案，指标类泛化原因使用备选文案。
    /// </summary>
    public static string NormalizeBehaviorReasonSummary(string? reason, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(reason))
        {
            var text = reason.Trim();
            // Unlike ResolveCloseActionTypeFromReason, time stop is checked before stop loss here,
            // so "时间止损" gets BehaviorTimeStop instead of the stop-loss text.
            if (text.Contains("TrailingStop", StringComparison.OrdinalIgnoreCase)
                || text.Contains("追踪止损", StringComparison.OrdinalIgnoreCase)
                || text.Contains("追踪止盈", StringComparison.OrdinalIgnoreCase))
                return LiveTradingMessages.BehaviorTrailingStop;
            if (text.Contains("TimeStop", StringComparison.OrdinalIgnoreCase)
                || text.Contains("时间止损", StringComparison.OrdinalIgnoreCase))
                return LiveTradingMessages.BehaviorTimeStop;
            if (text.Contains("StopLoss", StringComparison.OrdinalIgnoreCase)
                || text.Contains("止损", StringComparison.OrdinalIgnoreCase))
                return LiveTradingMessages.BehaviorStopLoss;
            if (text.Contains("TakeProfit", StringComparison.OrdinalIgnoreCase)
                || text.Contains("止盈", StringComparison.OrdinalIgnoreCase))
                return LiveTradingMessages.BehaviorTakeProfit;
            // Generic close wording maps to BehaviorClose only after every more specific exit
            // check has missed.
            if (text.Contains("Close", StringComparison.OrdinalIgnoreCase)
                || text.Contains("平仓", StringComparison.OrdinalIgnoreCase))
                return LiveTradingMessages.BehaviorClose;
            // Reasons naming EMA, RSI or MACD are replaced by the caller's fallback rather than
            // shown as-is.
            if (text.Contains("EMA", StringComparison.OrdinalIgnoreCase)
                || text.Contains("RSI", StringComparison.OrdinalIgnoreCase)
                || text.Contains("MACD", StringComparison.OrdinalIgnoreCase))
                return fallback;
            // Any other reason passes through trimmed, e.g. "  breakout " becomes "breakout".
            return text;
        }

        // A null or whitespace-only reason yields the fallback.
        return fallback;
    }

    /// <summary>
    /// 根据成交前后仓位变化给出通用备选文案。
    /// </summary>
    public static string ResolveFillBehaviorFallbackReason(
        decimal quantityBefore,
        decimal quantityAfter,
        OrderSide side)
    {
        // Reuses the quantity classifier, so a sign flip or an unchanged quantity falls into the
        // Exit arm. There, Buy picks the buy-exit text and any other side picks the sell-exit
        // text.
        var actionType = ResolveFillBehaviorActionType(quantityBefore, quantityAfter);
        return actionType switch
        {
            StrategyBehaviorActionType.EnterLong => LiveTradingMessages.FillEnterLong,
            StrategyBehaviorActionType.EnterShort => LiveTradingMessages.FillEnterShort,
            StrategyBehaviorActionType.AddPosition => LiveTradingMessages.FillAddPosition,
            StrategyBehaviorActionType.ReducePosition => LiveTradingMessages.FillReducePosition,
            StrategyBehaviorActionType.Exit => side == OrderSide.Buy ? LiveTradingMessages.FillExitBuy : LiveTradingMessages.FillExitSell,
            _ => LiveTradingMessages.FillExecutedGeneric
        };
    }

    /// <summary>
    /// 从仓位数量推断行为 Side（Long / Short / null）。
    /// </summary>
    public static string? ResolveBehaviorSide(decimal quantity)
    {
        if (quantity > 0m) return "Long";
        if (quantity < 0m) return "Short";
        // A zero quantity has no side.
        return null;
    }
}

/// <summary>
/// 策略行为事件模型：后端向前端推送的结构化交易行为数据，
/// 用于替代从 Message 字符串反推行为类型的做法。
/// </summary>
/// <param name="Timestamp">事件时间</param>
/// <param name="BotId">机器人/通道 ID</param>
/// <param name="Symbol">交易标的</param>
/// <param name="ActionType">策略行为类型</param>
/// <param name="Side">交易方向</param>
/// <param name="ReasonSummary">策略/风控原因摘要</param>
/// <param name="RiskState">风控状态</param>
/// <param name="ExtraData">附加结构化数据</param>
public sealed record StrategyBehaviorEvent(
    DateTimeOffset Timestamp,
    string BotId,
    string Symbol,
    StrategyBehaviorActionType ActionType,
    string? Side,
    string? ReasonSummary,
    StrategyBehaviorRiskState RiskState,
    IReadOnlyDictionary<string, string> ExtraData,
    string? TradeId = null,
    long? PositionEpoch = null,
    long Sequence = 0L);
