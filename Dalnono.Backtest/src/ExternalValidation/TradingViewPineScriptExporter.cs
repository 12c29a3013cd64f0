/*
 * Turns a strategy pipeline's signal rules into a Pine Script v6 strategy. Each rule's condition
 * tree is rendered as a Pine boolean expression, and each trade action becomes an `if` block that
 * enters or closes a position. One `PineExportContext` is shared by all rendering. It gives each
 * indicator series a single declaration and reuses it by name. Because declarations appear only
 * while conditions are rendered, every rule is rendered before the script is assembled. The script
 * is built as a header, then the indicator declarations, then the entry and exit blocks.
 * Unsupported node kinds throw `NotSupportedException`.
 */
using System.Globalization;
using System.Text;
using Dalnono.Domain.StrategyAst;

namespace Dalnono.Backtest.ExternalValidation;

/// <summary>
/// Exports the strict StrategyPipeline v1 DSL to TradingView Pine Script v6.
/// The generated script is intended for cross-checking Dalnono's local backtest results;
/// users must keep interval, symbol, timezone, fees and quantity settings aligned manually.
/// </summary>
public sealed class TradingViewPineScriptExporter
{
    public string Export(StrategyPipelineDefinition strategy, PineScriptExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(strategy);
        ArgumentNullException.ThrowIfNull(options);

        // The context is shared by every rule and the filter, so an indicator used in several
        // places is declared only once.
        var context = new PineExportContext();
        // The blocks are buffered because the script must print the declarations above them, and
        // those are complete only after every condition has been rendered.
        var entryLines = new List<string>();

        foreach (var rule in strategy.Signal.Rules)
        {
            // Rules with no condition or no actions produce no output. Actions that are not
            // `TradeActionAst` are also dropped by the `OfType` filter below.
            if (rule.Condition is null || rule.Actions.Count == 0)
            {
                continue;
            }

            var condition = RenderCondition(rule.Condition, context);
            // The filter is ANDed in only for rules that open a position. Because the combined
            // condition is reused for every action of the rule, a rule that both opens and closes
            // also applies the filter to its close.
            if (strategy.Filter.Enabled && strategy.Filter.Condition is not null && HasOpenAction(rule))
            {
                condition = $"({condition}) and ({RenderCondition(strategy.Filter.Condition, context)})";
            }

            foreach (var action in rule.Actions.OfType<TradeActionAst>())
            {
                entryLines.Add(RenderAction(rule.Name, condition, action));
            }
        }

        var builder = new StringBuilder();
        builder.AppendLine("// 本脚本用于 Dalnono 与 TradingView 回测结果对照。");
        builder.AppendLine("// 请使用标准 K 线，不要使用 Heikin Ashi / Renko 等非标准图表。");
        builder.AppendLine("// 请确保 symbol、interval、时间范围、手续费、滑点、数量配置与 Dalnono 一致。");
        // A nonzero slippage is not written into `strategy()` and only adds a warning line to the
        // header.
        if (options.Slippage != 0)
        {
            builder.AppendLine("// 注意：TradingView slippage 按 tick 表达，Dalnono 百分比滑点无法在此脚本中精确自动映射，请在 Strategy Tester 中手动校准。");
        }

        builder.AppendLine("//@version=6");
        // `FeeRate` is a fraction, and Pine expects a percentage. For example, 0.001 is written as
        // `commission_value=0.1`. With `pyramiding=0`, no further entries are added in a direction
        // that is already open.
        builder.AppendLine($"strategy(\"{EscapeString(options.StrategyName)}\", initial_capital={Format(options.InitialCapital)}, commission_type=strategy.commission.percent, commission_value={Format(options.FeeRate * 100m)}, default_qty_type=strategy.fixed, default_qty_value={Format(options.FixedQuantity)}, pyramiding=0)");
        builder.AppendLine();

        foreach (var declaration in context.Declarations)
        {
            builder.AppendLine(declaration);
        }

        // The blank separator line is written only when at least one indicator was declared.
        if (context.Declarations.Count > 0)
        {
            builder.AppendLine();
        }

        foreach (var entry in entryLines)
        {
            builder.AppendLine(entry);
        }

        return builder.ToString();
    }

    private static bool HasOpenAction(RuleAst rule)
        => rule.Actions.OfType<TradeActionAst>().Any(action => action.ActionType == TradeActionType.OpenPosition);

    private static string RenderAction(string ruleName, string condition, TradeActionAst action)
    {
        // Any side other than Short is treated as Long. The entry id "Long" or "Short" is the same
        // string `strategy.close` uses, so a close matches the entry opened by the same side.
        var side = action.Side == PositionSide.Short ? "Short" : "Long";
        var strategyMethod = action.Side == PositionSide.Short ? "strategy.short" : "strategy.long";
        var comment = string.IsNullOrWhiteSpace(ruleName) ? string.Empty : $" // {ruleName}";
        if (action.ActionType == TradeActionType.OpenPosition)
        {
            return $"if {condition}{comment}{Environment.NewLine}    strategy.entry(\"{side}\", {strategyMethod})";
        }

        // Every action type other than `OpenPosition` renders as a close of that side.
        return $"if {condition}{comment}{Environment.NewLine}    strategy.close(\"{side}\")";
    }

    private static string RenderCondition(ConditionNodeAst condition, PineExportContext context) => condition switch
    {
        ComparisonConditionAst comparison => $"{RenderValue(comparison.Left, context)} {RenderComparison(comparison.Operator)} {RenderValue(comparison.Right, context)}",
        CrossConditionAst cross => RenderCross(cross, context),
        ConditionGroupAst group => RenderGroup(group, context),
        _ => throw new NotSupportedException($"TradingView Pine export does not support condition type '{condition.GetType().Name}'.")
    };

    private static string RenderGroup(ConditionGroupAst group, PineExportContext context)
    {
        // An empty group renders as `true`. This check runs before the Not case, so an empty Not
        // group also yields `true`.
        if (group.Conditions.Count == 0)
        {
            return "true";
        }

        if (group.Operator == ConditionGroupOperator.Not)
        {
            // For Not, only the first child is rendered.
            return $"not ({RenderCondition(group.Conditions[0], context)})";
        }

        // Any operator other than Or joins with `and`. Each child is wrapped in parentheses so
        // nested groups keep their grouping, e.g. `(a) or ((b) and (c))`.
        var separator = group.Operator == ConditionGroupOperator.Or ? " or " : " and ";
        return string.Join(separator, group.Conditions.Select(item => $"({RenderCondition(item, context)})"));
    }

    private static string RenderCross(CrossConditionAst cross, PineExportContext context)
    {
        // Any direction other than CrossDown maps to `ta.crossover`.
        var function = cross.Direction == CrossDirection.CrossDown ? "ta.crossunder" : "ta.crossover";
        return $"{function}({RenderValue(cross.Left, context)}, {RenderValue(cross.Right, context)})";
    }

    private static string RenderValue(ValueNodeAst value, PineExportContext context) => value switch
    {
        LiteralValueAst literal => Format(literal.Value),
        PriceFieldAst price => RenderPrice(price.Field),
        IndicatorValueAst indicator => RenderIndicator(indicator, context),
        _ => throw new NotSupportedException($"TradingView Pine export does not support value type '{value.GetType().Name}'.")
    };

    private static string RenderIndicator(IndicatorValueAst indicator, PineExportContext context)
    {
        // The key combines kind, source field and period, so identical indicators share one
        // series. For example, EMA of Close over 21 becomes `ema_close_21 = ta.ema(close, 21)`,
        // and later uses return `ema_close_21`.
        return indicator.Indicator switch
        {
            IndicatorKind.Ma => context.GetOrAdd($"ma:{indicator.SourceField}:{indicator.Period}", $"ma_{RenderPrice(indicator.SourceField)}_{indicator.Period}", name => $"{name} = ta.sma({RenderPrice(indicator.SourceField)}, {indicator.Period})"),
            IndicatorKind.Ema => context.GetOrAdd($"ema:{indicator.SourceField}:{indicator.Period}", $"ema_{RenderPrice(indicator.SourceField)}_{indicator.Period}", name => $"{name} = ta.ema({RenderPrice(indicator.SourceField)}, {indicator.Period})"),
            IndicatorKind.Rsi => context.GetOrAdd($"rsi:{indicator.SourceField}:{indicator.Period}", $"rsi_{RenderPrice(indicator.SourceField)}_{indicator.Period}", name => $"{name} = ta.rsi({RenderPrice(indicator.SourceField)}, {indicator.Period})"),
            IndicatorKind.Boll => RenderBollingerValue(indicator, context),
            _ => throw new NotSupportedException($"TradingView Pine export only supports MA, EMA, RSI and BOLL in v1. Unsupported indicator: {indicator.Indicator}.")
        };
    }

    private static string RenderBollingerValue(IndicatorValueAst indicator, PineExportContext context)
    {
        // When no multiplier is given, 2 is used.
        var stdDev = indicator.StdDev ?? 2m;
        // The dot in the multiplier becomes an underscore so it can appear in a name, so close, 20
        // and 2.5 give the suffix "close_20_2_5".
        var suffix = $"{RenderPrice(indicator.SourceField)}_{indicator.Period}_{FormatName(stdDev)}";
        var middle = $"boll_middle_{suffix}";
        var upper = $"boll_upper_{suffix}";
        var lower = $"boll_lower_{suffix}";
        // A single `ta.bb` tuple declaration defines all three bands and is registered under the
        // middle name. The return value is discarded because the requested band is chosen below.
        // The key goes through `Format`, so 2.0 and 2 share one entry.
        _ = context.GetOrAdd(
            $"boll:{indicator.SourceField}:{indicator.Period}:{Format(stdDev)}",
            middle,
            _ => $"[{middle}, {upper}, {lower}] = ta.bb({RenderPrice(indicator.SourceField)}, {indicator.Period}, {Format(stdDev)})");

        // A missing output means the middle band. Matching is case-insensitive, and "basis" and
        // "mid" are accepted as aliases for the middle band.
        return (indicator.Output ?? "Middle").ToLowerInvariant() switch
        {
            "upper" => upper,
            "lower" => lower,
            "middle" or "basis" or "mid" => middle,
            _ => throw new NotSupportedException($"TradingView Pine export does not support BOLL output '{indicator.Output}'.")
        };
    }

    private static string RenderComparison(ComparisonOperator comparison) => comparison switch
    {
        ComparisonOperator.GreaterThan => ">",
        ComparisonOperator.GreaterThanOrEqual => ">=",
        ComparisonOperator.LessThan => "<",
        ComparisonOperator.LessThanOrEqual => "<=",
        ComparisonOperator.Equal => "==",
        ComparisonOperator.NotEqual => "!=",
        _ => throw new NotSupportedException($"Unsupported comparison operator '{comparison}'.")
    };

    private static string RenderPrice(PriceFieldKind field) => field switch
    {
        PriceFieldKind.Open => "open",
        PriceFieldKind.High => "high",
        PriceFieldKind.Low => "low",
        PriceFieldKind.Close => "close",
        _ => throw new NotSupportedException($"Unsupported price field '{field}'.")
    };

    /// <summary>
    /// Invariant culture keeps the decimal separator a dot. Trailing zeros are dropped and at most
    /// ten decimals are kept, so 0.1000 becomes "0.1" and 100 becomes "100".
    /// </summary>
    private static string Format(decimal value) => value.ToString("0.##########", CultureInfo.InvariantCulture);
    private static string FormatName(decimal value) => Format(value).Replace('.', '_');

    /// <summary>
    /// Backslashes are escaped first so the backslashes added before quotes are not doubled again.
    /// For example, a"b becomes a\"b.
    /// </summary>
    private static string EscapeString(string value)
        => value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);

    private sealed class PineExportContext
    {
        /// <summary>
        /// Keys are compared ignoring case.
        /// </summary>
        private readonly Dictionary<string, string> _names = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Declarations { get; } = [];

        /// <summary>
        /// The first registration of a key wins. Later calls return the stored name without
        /// invoking `createDeclaration`, so `Declarations` stays in first-use order with no
        /// duplicates.
        /// </summary>
        public string GetOrAdd(string key, string name, Func<string, string> createDeclaration)
        {
            if (_names.TryGetValue(key, out var existingName))
            {
                return existingName;
            }

            _names[key] = name;
            Declarations.Add(createDeclaration(name));
            return name;
        }
    }
}
