/*
 * Turns a strategy syntax tree into readable Chinese or English text; the zh flag picks the
 * language and defaults to Chinese. Describe builds one line per rule that has trade actions, then
 * at most one risk-control line and one position-sizing line, and joins them with newlines.
 * DescribeEntryExit uses only the trade rules and splits open and close actions into two separate
 * texts. DescribeCondition picks a renderer by node type and calls itself again for groups and
 * occurrence windows. Position sizing first tries a money-management reading of the extension data
 * and falls back to the plain sizing fields.
 */
using Dalnono.Domain.Trading;
using System.Globalization;
using System.Text.Json;

namespace Dalnono.Domain.StrategyAst;

public static class StrategyAstHumanizer
{
    /// <summary>
    /// Output order is fixed: rule lines in the order of ast.Rules, then risk control, then sizing.
    /// For example, one rule opening long on an EMA cross plus a 2% stop loss gives "Open long:
    /// EMA(12) crosses above EMA(26)" and "Risk control: Stop loss 2%" on two lines.
    /// </summary>
    public static string Describe(StrategyAst ast, bool zh = true)
    {
        ArgumentNullException.ThrowIfNull(ast);

        var lines = new List<string>();
        foreach (var rule in ast.Rules)
        {
            var actionText = DescribeActions(rule.Actions, zh);
            // A rule whose actions hold no TradeActionAst produces empty action text and is
            // dropped completely, together with its condition.
            if (string.IsNullOrWhiteSpace(actionText))
            {
                continue;
            }

            // A null condition is shown as a fixed "unconditional" phrase and is never passed to
            // DescribeCondition.
            var conditionText = rule.Condition == null ? (zh ? "无条件触发" : "triggers unconditionally") : DescribeCondition(rule.Condition, zh);
            lines.Add(zh ? $"{actionText}：{conditionText}" : $"{actionText}: {conditionText}");
        }

        if (ast.RiskRules.Count > 0)
        {
            // Unrecognised risk rules come back empty and are filtered out before joining, so
            // separators never double up. If every rule is unrecognised, the risk line is left
            // out.
            var riskText = string.Join(zh ? "；" : "; ", ast.RiskRules.Select(rule => DescribeRiskRule(rule, zh)).Where(text => !string.IsNullOrWhiteSpace(text)));
            if (!string.IsNullOrWhiteSpace(riskText))
            {
                lines.Add(zh ? $"风险控制：{riskText}" : $"Risk control: {riskText}");
            }
        }

        if (ast.PositionSizing != null)
        {
            var sizingText = DescribePositionSizing(ast.PositionSizing, zh);
            if (!string.IsNullOrWhiteSpace(sizingText))
            {
                lines.Add(zh ? $"仓位：{sizingText}" : $"Position sizing: {sizingText}");
            }
        }

        if (lines.Count == 0)
        {
            // This fallback sentence appears only when no rule, risk or sizing text was produced
            // at all.
            return zh ? "未定义策略语义。" : "No strategy semantics defined.";
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// 只从开平仓规则生成入场/出场描述，不包含风控与仓位。
    /// </summary>
    public static (string EntryDescription, string ExitDescription) DescribeEntryExit(StrategyAst ast, bool zh = true)
    {
        ArgumentNullException.ThrowIfNull(ast);

        // Unlike Describe, risk rules and sizing are never read here, and empty results stay empty
        // instead of becoming a fallback sentence.
        var entryLines = new List<string>();
        var exitLines = new List<string>();

        foreach (var rule in ast.Rules)
        {
            var actions = rule.Actions.OfType<TradeActionAst>().ToList();
            if (actions.Count == 0)
            {
                continue;
            }

            // The condition is rendered once per rule and shared by the entry and exit lines built
            // from that rule.
            var conditionText = rule.Condition == null
                ? (zh ? "无条件触发" : "triggers unconditionally")
                : DescribeCondition(rule.Condition, zh);

            // A rule holding both open and close actions adds one line to each list. Action types
            // that are neither Open nor Close land in neither list.
            var opens = actions.Where(a => a.ActionType == TradeActionType.Open).ToList();
            var closes = actions.Where(a => a.ActionType == TradeActionType.Close).ToList();

            if (opens.Count > 0)
            {
                entryLines.Add(FormatTradeRuleLine(opens, conditionText, zh));
            }

            if (closes.Count > 0)
            {
                exitLines.Add(FormatTradeRuleLine(closes, conditionText, zh));
            }
        }

        // An empty string signals "no such rules", so callers can test the two parts separately.
        var entry = entryLines.Count == 0 ? string.Empty : string.Join(Environment.NewLine, entryLines);
        var exit = exitLines.Count == 0 ? string.Empty : string.Join(Environment.NewLine, exitLines);
        return (entry, exit);
    }

    /// <summary>
    /// Any side other than Short reads as long, and any action type other than Close reads as open.
    /// For example, Open Long and Open Short under "RSI(14) is less than 30" give "Open long, Open
    /// short: RSI(14) is less than 30".
    /// </summary>
    private static string FormatTradeRuleLine(IReadOnlyList<TradeActionAst> actions, string conditionText, bool zh)
    {
        var actionBody = string.Join(
            zh ? "，" : ", ",
            actions.Select(action =>
            {
                var side = action.Side == PositionSide.Short
                    ? (zh ? "空" : "short")
                    : (zh ? "多" : "long");
                return action.ActionType == TradeActionType.Close
                    ? (zh ? $"平{side}" : $"Close {side}")
                    : (zh ? $"开{side}" : $"Open {side}");
            }));

        return zh ? $"{actionBody}：{conditionText}" : $"{actionBody}: {conditionText}";
    }

    public static string DescribeCondition(ConditionNodeAst condition, bool zh = true)
    {
        // Unknown node types give a placeholder phrase rather than throwing, so a partly
        // unsupported tree still renders.
        return condition switch
        {
            ConditionGroupAst group => DescribeGroup(group, zh),
            ComparisonConditionAst comparison => DescribeComparison(comparison, zh),
            CrossConditionAst cross => DescribeCross(cross, zh),
            EventConditionAst evt => DescribeEvent(evt, zh),
            OccurrenceConditionAst occurrence => DescribeOccurrence(occurrence, zh),
            _ => zh ? "未知条件" : "Unknown condition",
        };
    }

    private static string DescribeGroup(ConditionGroupAst group, bool zh)
    {
        // The empty check runs before the Not branch, so Conditions[0] is only read when at least
        // one child exists.
        if (group.Conditions.Count == 0)
        {
            return zh ? "空条件组" : "empty condition group";
        }

        // Not renders only its first child; any further children are not shown.
        if (group.Operator == ConditionGroupOperator.Not)
        {
            return zh ? $"非（{DescribeCondition(group.Conditions[0], zh)}）" : $"NOT ({DescribeCondition(group.Conditions[0], zh)})";
        }

        // Any operator other than Or is joined as AND. Nested groups are inserted without
        // brackets, so an OR group inside an AND group reads as one flat sequence.
        var joiner = group.Operator == ConditionGroupOperator.Or
            ? (zh ? " 或 " : " OR ")
            : (zh ? " 且 " : " AND ");
        return string.Join(joiner, group.Conditions.Select(item => DescribeCondition(item, zh)));
    }

    private static string DescribeComparison(ComparisonConditionAst comparison, bool zh)
    {
        // Unrecognised operators fall back to a generic "compares with" wording.
        var op = comparison.Operator switch
        {
            ComparisonOperator.GreaterThan => zh ? "大于" : "is greater than",
            ComparisonOperator.GreaterThanOrEqual => zh ? "大于等于" : "is greater than or equal to",
            ComparisonOperator.LessThan => zh ? "小于" : "is less than",
            ComparisonOperator.LessThanOrEqual => zh ? "小于等于" : "is less than or equal to",
            ComparisonOperator.Equal => zh ? "等于" : "equals",
            ComparisonOperator.NotEqual => zh ? "不等于" : "does not equal",
            ComparisonOperator.Between => zh ? "介于范围" : "is between",
            ComparisonOperator.Near => zh ? "接近" : "is near",
            _ => zh ? "比较" : "compares with",
        };

        // Between prints a range only when Upper is set, e.g. "RSI(14) is between 30 - 70". With
        // Upper null it falls through to the plain two-operand form.
        if (comparison.Operator == ComparisonOperator.Between && comparison.Upper != null)
        {
            return $"{DescribeValue(comparison.Left, zh)} {op} {DescribeValue(comparison.Right, zh)} - {DescribeValue(comparison.Upper, zh)}";
        }

        if (comparison.Operator == ComparisonOperator.Near)
        {
            // A missing tolerance is shown as 0.5. For example, close near EMA(20) with no
            // tolerance reads "Close is near EMA(20) ± 0.5".
            return $"{DescribeValue(comparison.Left, zh)} {op} {DescribeValue(comparison.Right, zh)} ± {comparison.Tolerance ?? 0.5m}";
        }

        return $"{DescribeValue(comparison.Left, zh)} {op} {DescribeValue(comparison.Right, zh)}";
    }

    private static string DescribeCross(CrossConditionAst cross, bool zh)
    {
        var direction = cross.Direction == CrossDirection.Up
            ? (zh ? "上穿" : "crosses above")
            : (zh ? "下穿" : "crosses below");
        return $"{DescribeValue(cross.Left, zh)} {direction} {DescribeValue(cross.Right, zh)}";
    }

    private static string DescribeEvent(EventConditionAst evt, bool zh)
    {
        // OnceOnStart is matched case-insensitively and gets a fixed phrase. Other event types
        // show their raw name, plus key=value pairs when parameters exist.
        if (string.Equals(evt.EventType, "OnceOnStart", StringComparison.OrdinalIgnoreCase))
        {
            return zh ? "启动后仅触发一次" : "triggers once on start";
        }

        if (evt.Parameters.Count == 0)
        {
            // Event names without parameters are returned as-is and are not translated.
            return evt.EventType;
        }

        var parameters = string.Join(zh ? "，" : ", ", evt.Parameters.Select(entry => $"{entry.Key}={entry.Value}"));
        return zh ? $"{evt.EventType}（{parameters}）" : $"{evt.EventType} ({parameters})";
    }

    private static string DescribeOccurrence(OccurrenceConditionAst occurrence, bool zh)
    {
        // The inner condition is rendered by the same dispatcher. For example, LookbackBars 5 and
        // MinOccurrences 2 give "Within the last 5 bars, at least 2 occurrence(s): …".
        var child = DescribeCondition(occurrence.Condition, zh);
        return zh
            ? $"最近 {occurrence.LookbackBars} 根内至少出现 {occurrence.MinOccurrences} 次：{child}"
            : $"Within the last {occurrence.LookbackBars} bars, at least {occurrence.MinOccurrences} occurrence(s): {child}";
    }

    private static string DescribeValue(ValueNodeAst value, bool zh)
    {
        // Literals are formatted with the invariant culture. In Chinese, price fields other than
        // open, high or low are labelled as close. In English, price and state fields print their
        // enum names.
        return value switch
        {
            LiteralValueAst literal => literal.Value.ToString(CultureInfo.InvariantCulture),
            PriceFieldAst priceField => zh
                ? priceField.Field switch
                {
                    PriceFieldKind.Open => "开盘价",
                    PriceFieldKind.High => "最高价",
                    PriceFieldKind.Low => "最低价",
                    _ => "收盘价",
                }
                : priceField.Field.ToString(),
            IndicatorValueAst indicator => DescribeIndicator(indicator, zh),
            StateValueAst state => zh
                ? state.Field switch
                {
                    StateFieldKind.BarsSinceEntry => "开仓后经过的 K 线数",
                    StateFieldKind.BarsSinceExit => "平仓后经过的 K 线数",
                    StateFieldKind.ConsecutiveLosses => "连续亏损次数",
                    StateFieldKind.CurrentDrawdownPercent => "当前回撤百分比",
                    StateFieldKind.OpenPositionCount => "当前持仓数量",
                    _ => state.Field.ToString(),
                }
                : state.Field.ToString(),
            _ => zh ? "未知值" : "unknown value",
        };
    }

    private static string DescribeIndicator(IndicatorValueAst indicator, bool zh)
    {
        // Indicator kinds not listed fall through to the generic MA label.
        var label = indicator.Indicator switch
        {
            IndicatorKind.ExponentialMovingAverage => "EMA",
            IndicatorKind.RelativeStrengthIndex => "RSI",
            IndicatorKind.Macd => "MACD",
            IndicatorKind.AverageTrueRange => "ATR",
            IndicatorKind.AverageTrueRangePercent => "ATR%",
            IndicatorKind.AverageDirectionalIndex => "ADX",
            IndicatorKind.Volume => zh ? "成交量" : "Volume",
            IndicatorKind.VolumeMovingAverage => "VolumeMA",
            IndicatorKind.VolumeRatio => "VolumeRatio",
            IndicatorKind.Highest => "Highest",
            IndicatorKind.Lowest => "Lowest",
            IndicatorKind.Change => "Change",
            IndicatorKind.Return => "Return",
            IndicatorKind.Supertrend => "Supertrend",
            IndicatorKind.ParabolicSar => zh ? "抛物线SAR" : "Parabolic SAR",
            IndicatorKind.WeightedMovingAverage => "WMA",
            IndicatorKind.CommodityChannelIndex => "CCI",
            IndicatorKind.OnBalanceVolume => "OBV",
            IndicatorKind.MoneyFlowIndex => "MFI",
            IndicatorKind.WilliamsR => zh ? "威廉指标" : "Williams %R",
            IndicatorKind.Ichimoku => zh ? "一目均衡" : "Ichimoku",
            IndicatorKind.StochRsi => "StochRSI",
            IndicatorKind.Kama => "KAMA",
            IndicatorKind.Vwap => "VWAP",
            _ => zh ? "均线" : "MA",
        };

        // Chinese appends the period directly and English wraps it in brackets: EMA with period 20
        // gives "EMA20" or "EMA(20)".
        return zh ? $"{label}{indicator.Period}" : $"{label}({indicator.Period})";
    }

    private static string DescribeActions(IReadOnlyList<ActionAst> actions, bool zh)
    {
        // Non-trade actions are ignored. An empty result tells Describe to skip the whole rule.
        var normalized = actions.OfType<TradeActionAst>().ToList();
        if (normalized.Count == 0)
        {
            return string.Empty;
        }

        return string.Join(zh ? "，" : ", ", normalized.Select(action =>
        {
            var side = action.Side == PositionSide.Short ? (zh ? "空" : "short") : (zh ? "多" : "long");
            return action.ActionType == TradeActionType.Close
                ? (zh ? $"平{side}" : $"Close {side}")
                : (zh ? $"开{side}" : $"Open {side}");
        }));
    }

    private static string DescribeRiskRule(RiskRuleAst rule, bool zh)
    {
        // Unmatched rules return an empty string, which Describe filters out. For time stops,
        // minutes win when both limits are positive. A time stop with neither limit positive
        // reaches the default arm and is omitted.
        return rule switch
        {
            StopLossRiskRuleAst stopLoss => zh ? $"止损 {stopLoss.StopLossPercent}%" : $"Stop loss {stopLoss.StopLossPercent}%",
            MovingAverageStopLossRiskRuleAst maStopLoss => zh ? $"跌破 MA{maStopLoss.Period} 止损" : $"Stop loss below MA{maStopLoss.Period}",
            TakeProfitRiskRuleAst takeProfit => zh ? $"止盈 {takeProfit.TakeProfitPercent}%" : $"Take profit {takeProfit.TakeProfitPercent}%",
            RiskRewardTakeProfitRiskRuleAst takeProfit => zh ? $"按盈亏比 {takeProfit.RiskRewardRatio} 止盈" : $"Take profit at {takeProfit.RiskRewardRatio}R",
            TrailingStopRiskRuleAst trailing => zh
                ? $"追踪止损 激活 {trailing.ActivationProfitPercent}% / 回撤 {EffectiveTrailingDrawdownPercent(trailing)}%"
                : $"Trailing stop activate {trailing.ActivationProfitPercent}% / drawdown {EffectiveTrailingDrawdownPercent(trailing)}%",
            TimeStopRiskRuleAst timeStop when timeStop.MaxHoldingMinutes is > 0 => zh ? $"时间止损 {timeStop.MaxHoldingMinutes} 分钟" : $"Time stop after {timeStop.MaxHoldingMinutes} minutes",
            TimeStopRiskRuleAst timeStop when timeStop.MaxHoldingBars is > 0 => zh ? $"时间止损 {timeStop.MaxHoldingBars} 根 K 线" : $"Time stop after {timeStop.MaxHoldingBars} bars",
            MaxDrawdownRiskRuleAst drawdown => zh ? $"最大回撤暂停 {drawdown.MaxDrawdownPercent}%" : $"Pause after max drawdown {drawdown.MaxDrawdownPercent}%",
            ConsecutiveLossPauseRiskRuleAst pause => zh ? $"连续亏损 {pause.MaxConsecutiveLosses} 次后暂停" : $"Pause after {pause.MaxConsecutiveLosses} consecutive losses",
            MaxOpenPositionsRiskRuleAst maxOpen => zh ? $"最多同时持有 {maxOpen.MaxOpenPositions} 个仓位" : $"Maximum {maxOpen.MaxOpenPositions} open positions",
            DailyLossLimitRiskRuleAst dailyLoss => zh ? $"单日亏损上限 {dailyLoss.MaxDailyLossPercent}%" : $"Daily loss limit {dailyLoss.MaxDailyLossPercent}%",
            _ => string.Empty,
        };
    }

    private static decimal EffectiveTrailingDrawdownPercent(TrailingStopRiskRuleAst trailing)
    {
        // A positive DrawdownPercent is used as is; otherwise TrailingStopPercent is shown. For
        // example, DrawdownPercent 0 and TrailingStopPercent 1.5 display 1.5%.
        return trailing.DrawdownPercent > 0 ? trailing.DrawdownPercent : trailing.TrailingStopPercent;
    }

    private static string DescribePositionSizing(PositionSizingAst sizing, bool zh)
    {
        // The money-management form in the extension data takes priority over the plain Kind and
        // field values whenever it can be parsed.
        var canonical = TryDescribeCanonicalPositionSizing(sizing, zh);
        if (canonical is not null)
        {
            return canonical;
        }

        // Each Kind is used only when its own field is positive. Otherwise a positive
        // FixedQuantity still wins, so PercentOfCapital with a null percent and FixedQuantity 10
        // gives "Fixed quantity 10". If nothing applies, the result is empty and Describe omits
        // the sizing line.
        return sizing.Kind switch
        {
            PositionSizingKind.FixedQuantity when sizing.FixedQuantity is > 0 => zh
                ? $"固定数量 {sizing.FixedQuantity}"
                : $"Fixed quantity {sizing.FixedQuantity}",
            PositionSizingKind.FixedCashAmount when sizing.FixedCashAmount is > 0 => zh
                ? $"固定资金 {sizing.FixedCashAmount}"
                : $"Fixed cash amount {sizing.FixedCashAmount}",
            PositionSizingKind.PercentOfCapital when sizing.PercentOfCapital is > 0 => zh
                ? $"按资金 {sizing.PercentOfCapital}% 建仓"
                : $"Use {sizing.PercentOfCapital}% of capital",
            _ when sizing.FixedQuantity is > 0 => zh
                ? $"固定数量 {sizing.FixedQuantity}"
                : $"Fixed quantity {sizing.FixedQuantity}",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// 当 PositionSizing.ExtensionData 含规范资金管理 JSON 时，生成可读描述。
    /// </summary>
    private static string? TryDescribeCanonicalPositionSizing(PositionSizingAst sizing, bool zh)
    {
        // Null means "not in the money-management form", and the caller then falls back to the
        // plain sizing fields.
        var extension = sizing.ExtensionData;
        if (extension is null || extension.Count == 0)
        {
            return null;
        }

        // The data counts as money-management configuration if any one of these three keys is
        // present, compared case-insensitively.
        var hasCanonical = extension.Keys.Any(key =>
            string.Equals(key, "schemaVersion", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "mode", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "baseSizingMode", StringComparison.OrdinalIgnoreCase));
        if (!hasCanonical)
        {
            return null;
        }

        MoneyManagementConfig money;
        try
        {
            // Parse failures raised as InvalidDataException return null so that the plain
            // description is used; other exception types propagate to the caller.
            money = StrategyMoneyManagementAstAdapter.Parse(sizing);
        }
        catch (InvalidDataException)
        {
            return null;
        }

        // Percentages are stored as fractions and scaled for display: BaseOrderPercent 0.25 shows
        // as 25%. Base modes not listed are described by quantity.
        var baseText = money.BaseSizingMode switch
        {
            MoneyManagementBaseSizingMode.FixedAmount => zh
                ? $"固定资金 {TrimNumber(money.BaseOrderSize)}"
                : $"Fixed cash amount {TrimNumber(money.BaseOrderSize)}",
            MoneyManagementBaseSizingMode.EquityPercent => zh
                ? $"按资金 {TrimNumber(money.BaseOrderPercent * 100m)}% 建仓"
                : $"Use {TrimNumber(money.BaseOrderPercent * 100m)}% of capital",
            _ => zh
                ? $"固定数量 {TrimNumber(money.BaseOrderQuantity)}"
                : $"Fixed quantity {TrimNumber(money.BaseOrderQuantity)}",
        };

        // MaxPositionRatio is also a fraction, so 0.5 displays as a 50% per-trade cap.
        var maxPercentText = TrimNumber(money.MaxPositionRatio * 100m);
        var multiplierText = TrimNumber(money.Multiplier);

        // Only Martingale and AntiMartingale add the multiplier, step limit and cap. For example,
        // fixed amount 100, multiplier 2, 3 steps and ratio 0.5 give "Fixed cash amount 100,
        // increases after a loss x2, up to 3 step(s), per-trade cap 50%". Other modes show only
        // the base text.
        return money.Mode switch
        {
            PositionSizingMode.Martingale => zh
                ? $"{baseText}，亏损后递增 ×{multiplierText}，最多 {money.MaxSteps} 次，单笔上限 {maxPercentText}%"
                : $"{baseText}, increases after a loss x{multiplierText}, up to {money.MaxSteps} step(s), per-trade cap {maxPercentText}%",
            PositionSizingMode.AntiMartingale => zh
                ? $"{baseText}，盈利后递增 ×{multiplierText}，最多 {money.MaxSteps} 次，单笔上限 {maxPercentText}%"
                : $"{baseText}, increases after a win x{multiplierText}, up to {money.MaxSteps} step(s), per-trade cap {maxPercentText}%",
            _ => baseText,
        };
    }

    private static string TrimNumber(decimal value)
    {
        // Whole values go through long to drop decimal scale zeros, so 25.00m prints "25". The
        // bound keeps that cast well within long range. Non-whole values keep their own scale, so
        // 2.50m prints "2.50".
        return value == decimal.Truncate(value) && Math.Abs(value) < 1_000_000_000_000_000m
            ? ((long)value).ToString(CultureInfo.InvariantCulture)
            : value.ToString(CultureInfo.InvariantCulture);
    }
}
