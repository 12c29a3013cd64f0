/*
 * Turns a candle series into a list of entry and exit signal events, one bar at a time, either
 * from an IStrategy (built directly or by StrategyFactory from a template id and config) or from a
 * pipeline definition of a filter and rules checked by StrategyConditionEvaluator. Each bar sees
 * only the history up to and including itself. Within one call, every bar shares one indicator
 * cache and one series cache. An entry in a direction is dropped while an earlier entry in that
 * direction is still open, until an exit in that direction clears it. Pipeline events also carry
 * the named operand values resolved at the bar that fired them.
 */
using Dalnono.Backtest.Backtest;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Signals;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.Strategies;
using Dalnono.Strategies.Abstractions;

namespace Dalnono.Backtest.Signals;

/// <summary>
/// Has no fields, so all per-run state (entry flags, caches, position) lives in locals of each
/// Evaluate call.
/// </summary>
public sealed class StrategySignalEvaluator : IStrategySignalEvaluator
{
    /// <summary>
    /// Each bar's StrategyContext gets the current unit-sized position built from accepted signals,
    /// plus fixed cash and equity from the context (zero when none is given).
    /// </summary>
    public IReadOnlyList<SignalEvent> Evaluate(
        IReadOnlyList<Candle> candles,
        IStrategy strategy,
        SignalEvaluationContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(candles);
        ArgumentNullException.ThrowIfNull(strategy);

        var signals = new List<SignalEvent>();
        var hasLongEntry = false;
        var hasShortEntry = false;
        // Created per call, so indicator results are reused across bars of this run but never
        // across runs.
        var indicatorCache = new IndicatorCache();
        var seriesCache = new IndicatorSeriesCache();
        // The position takes market and symbol from the first candle; with no candles the loop
        // never runs and an empty list comes back.
        var currentPosition = candles.Count > 0
            ? new Position(candles[0].Market, candles[0].Symbol, 0m, 0m)
            : new Position(string.Empty, string.Empty, 0m, 0m);

        for (var barIndex = 0; barIndex < candles.Count; barIndex++)
        {
            var candle = candles[barIndex];
            var strategyContext = new StrategyContext
            {
                CurrentBar = candle,
                History = candles.Take(barIndex + 1).ToList(),
                CurrentPosition = currentPosition,
                Cash = context?.Cash ?? 0m,
                Equity = context?.Equity ?? 0m,
                BarIndex = barIndex,
                Indicators = indicatorCache,
                SeriesCache = seriesCache
            };

            var signal = strategy.Evaluate(strategyContext);
            // A None signal leaves both the entry flags and the position untouched.
            if (signal.Type == SignalType.None)
            {
                continue;
            }

            var eventSignal = ToSignalEvent(candle, barIndex, signal);
            // A suppressed entry also skips the position update below, so the strategy keeps
            // seeing its earlier position on later bars.
            if (ShouldSuppressRepeatedEntry(eventSignal, hasLongEntry, hasShortEntry))
            {
                continue;
            }

            UpdateEntryState(eventSignal, ref hasLongEntry, ref hasShortEntry);
            signals.Add(eventSignal);
            // Uses the raw Signal rather than the event, because the position rules need
            // Buy/Sell/Cover/CloseLong and not just entry or exit.
            currentPosition = UpdatePosition(currentPosition, signal, candle);
        }

        return signals;
    }

    public IReadOnlyList<SignalEvent> Evaluate(
        IReadOnlyList<Candle> candles,
        string strategyTemplateId,
        IReadOnlyDictionary<string, object?>? strategyConfig,
        SignalEvaluationContext? context = null)
    {
        // The first overload does the null checks on candles and on the created strategy.
        var strategy = StrategyFactory.Create(strategyTemplateId, strategyConfig);
        return Evaluate(candles, strategy, context);
    }

    /// <summary>
    /// Pipeline path: no position, cash or equity is tracked; a bar must pass the filter, then each
    /// matching rule emits one event per trade action.
    /// </summary>
    public IReadOnlyList<SignalEvent> Evaluate(
        IReadOnlyList<Candle> candles,
        StrategyPipelineDefinition strategyDefinition,
        SignalEvaluationContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(candles);
        ArgumentNullException.ThrowIfNull(strategyDefinition);

        var signals = new List<SignalEvent>();
        var hasLongEntry = false;
        var hasShortEntry = false;
        var indicatorCache = new IndicatorCache();
        var seriesCache = new IndicatorSeriesCache();

        for (var barIndex = 0; barIndex < candles.Count; barIndex++)
        {
            var candle = candles[barIndex];
            var history = candles.Take(barIndex + 1).ToList();
            // Starts empty each bar and collects operands from the filter and from every matching
            // rule, so a later event on the same bar also holds earlier rules' values.
            var values = new Dictionary<string, decimal>();

            // A disabled filter or a null condition lets every bar through; otherwise a failed
            // filter skips the whole bar.
            if (strategyDefinition.Filter.Enabled
                && strategyDefinition.Filter.Condition is not null
                && !StrategyConditionEvaluator.Evaluate(strategyDefinition.Filter.Condition, history, indicatorCache, seriesCache))
            {
                continue;
            }

            // Runs even when the filter is disabled, as long as a condition is present, so its
            // operands still appear in the events.
            MergeValues(values, ResolveValues(strategyDefinition.Filter.Condition, history, indicatorCache, seriesCache));

            foreach (var rule in strategyDefinition.Signal.Rules)
            {
                if (!StrategyConditionEvaluator.Evaluate(rule.Condition, history, indicatorCache, seriesCache))
                {
                    continue;
                }

                // Only TradeActionAst actions produce events; any other action type in a rule is
                // ignored here.
                foreach (var tradeAction in rule.Actions.OfType<TradeActionAst>())
                {
                    MergeValues(values, ResolveValues(rule.Condition, history, indicatorCache, seriesCache));

                    // This call copies values into a new dictionary, so each event keeps its own
                    // snapshot while values goes on growing.
                    var signal = ToSignalEvent(
                        candle,
                        barIndex,
                        history,
                        values,
                        rule,
                        tradeAction,
                        indicatorCache,
                        seriesCache);

                    // Checked per action, so two long entries from one bar keep only the first.
                    if (ShouldSuppressRepeatedEntry(signal, hasLongEntry, hasShortEntry))
                    {
                        continue;
                    }

                    UpdateEntryState(signal, ref hasLongEntry, ref hasShortEntry);
                    signals.Add(signal);
                }
            }
        }

        return signals;
    }

    /// <summary>
    /// Buy maps to Entry/Long, Sell to Entry/Short, CloseLong to Exit/Long, Cover to Exit/Short;
    /// any other type falls to Entry/Long. Values stay empty because an IStrategy signal exposes no
    /// operands.
    /// </summary>
    private static SignalEvent ToSignalEvent(Candle candle, int barIndex, Domain.Signals.Signal signal)
    {
        var eventType = signal.Type is SignalType.CloseLong or SignalType.Cover
            ? SignalEventType.Exit
            : SignalEventType.Entry;
        var direction = signal.Type is SignalType.Sell or SignalType.Cover
            ? SignalDirection.Short
            : SignalDirection.Long;
        var values = new Dictionary<string, decimal>();

        return new SignalEvent(
            candle.CloseTime,
            barIndex,
            candle.Symbol,
            candle.Interval,
            eventType,
            direction,
            signal.Reason,
            values);
    }

    /// <summary>
    /// Only entries are dropped; exits always pass, even if no entry in that direction is open.
    /// </summary>
    private static bool ShouldSuppressRepeatedEntry(
        SignalEvent signal,
        bool hasLongEntry,
        bool hasShortEntry)
    {
        return signal.Type == SignalEventType.Entry
            && ((signal.Direction == SignalDirection.Long && hasLongEntry)
                || (signal.Direction == SignalDirection.Short && hasShortEntry));
    }

    /// <summary>
    /// The long and short flags are independent, so a long and a short entry can both be open at
    /// once.
    /// </summary>
    private static void UpdateEntryState(
        SignalEvent signal,
        ref bool hasLongEntry,
        ref bool hasShortEntry)
    {
        if (signal.Type == SignalEventType.Entry)
        {
            if (signal.Direction == SignalDirection.Long)
            {
                hasLongEntry = true;
            }
            else
            {
                hasShortEntry = true;
            }

            return;
        }

        if (signal.Direction == SignalDirection.Long)
        {
            hasLongEntry = false;
        }
        else
        {
            hasShortEntry = false;
        }
    }

    /// <summary>
    /// Quantity is fixed at plus or minus one at the bar's close; a Sell while long flips straight
    /// to -1, and Cover or CloseLong flatten either side.
    /// </summary>
    private static Position UpdatePosition(Position position, Domain.Signals.Signal signal, Candle candle)
    {
        return signal.Type switch
        {
            SignalType.Buy => position with { Quantity = 1m, AveragePrice = candle.Close },
            SignalType.Sell => position with { Quantity = -1m, AveragePrice = candle.Close },
            SignalType.Cover => position with { Quantity = 0m, AveragePrice = 0m },
            SignalType.CloseLong => position with { Quantity = 0m, AveragePrice = 0m },
            _ => position
        };
    }

    /// <summary>
    /// Close actions become exits and any other action type becomes an entry; Short becomes Short
    /// and any other side becomes Long. The rule name is the reason.
    /// </summary>
    private static SignalEvent ToSignalEvent(
        Candle candle,
        int barIndex,
        IReadOnlyList<Candle> history,
        IReadOnlyDictionary<string, decimal> values,
        RuleAst rule,
        TradeActionAst action,
        IndicatorCache? indicatorCache = null,
        IndicatorSeriesCache? seriesCache = null)
    {
        var mergedValues = new Dictionary<string, decimal>(values);
        MergeValues(mergedValues, ResolveValues(rule.Condition, history, indicatorCache, seriesCache));

        return new SignalEvent(
            candle.CloseTime,
            barIndex,
            candle.Symbol,
            candle.Interval,
            action.ActionType == TradeActionType.Close ? SignalEventType.Exit : SignalEventType.Entry,
            action.Side == PositionSide.Short ? SignalDirection.Short : SignalDirection.Long,
            rule.Name,
            mergedValues);
    }

    /// <summary>
    /// A key already in target is overwritten, so the last source to write a label wins.
    /// </summary>
    private static void MergeValues(
        IDictionary<string, decimal> target,
        IReadOnlyDictionary<string, decimal> source)
    {
        foreach (var value in source)
        {
            target[value.Key] = value.Value;
        }
    }

    /// <summary>
    /// Only comparison and cross conditions give values; a null condition or any other node type
    /// gives an empty dictionary.
    /// </summary>
    private static IReadOnlyDictionary<string, decimal> ResolveValues(
        ConditionNodeAst? condition,
        IReadOnlyList<Candle> history,
        IndicatorCache? indicatorCache = null,
        IndicatorSeriesCache? seriesCache = null)
    {
        var values = new Dictionary<string, decimal>();

        switch (condition)
        {
            case ComparisonConditionAst comparison:
                AddValue(values, comparison.Left, history, indicatorCache, seriesCache);
                AddValue(values, comparison.Right, history, indicatorCache, seriesCache);
                break;
            case CrossConditionAst cross:
                AddValue(values, cross.Left, history, indicatorCache, seriesCache);
                AddValue(values, cross.Right, history, indicatorCache, seriesCache);
                break;
        }

        return values;
    }

    private static void AddValue(
        IDictionary<string, decimal> values,
        ValueNodeAst value,
        IReadOnlyList<Candle> history,
        IndicatorCache? indicatorCache = null,
        IndicatorSeriesCache? seriesCache = null)
    {
        // A lookback of 0 for every bar, so the recorded values come from the history ending at
        // the current bar, not from the loop's bar index.
        var resolved = StrategyConditionEvaluator.ResolveValue(
            value,
            history,
            lookbackBars: 0,
            cache: indicatorCache,
            seriesCache: seriesCache);
        // An operand that resolves to no value is left out rather than stored as zero.
        if (!resolved.HasValue)
        {
            return;
        }

        // Two operands with the same label share one key, and the right operand's value wins.
        values[DescribeValue(value)] = resolved.Value;
    }

    /// <summary>
    /// Builds readable keys, e.g. RSI with period 14 gives "RSI(14)", and BOLL upper with period 20
    /// and no StdDev gives "BOLL.Upper(20, 2)". The Ichimoku defaults 26 and 52 and the BOLL
    /// default 2 only affect the label. ROC is labelled "Return". Any kind not listed falls back to
    /// its enum name and period. Price fields use their enum name, literals their own string form,
    /// and other nodes their type name.
    /// </summary>
    private static string DescribeValue(ValueNodeAst value)
    {
        return value switch
        {
            IndicatorValueAst indicator => indicator.Indicator switch
            {
                IndicatorKind.RSI => $"RSI({indicator.Period})",
                IndicatorKind.ATR => $"ATR({indicator.Period})",
                IndicatorKind.ATRPercent => $"ATRPercent({indicator.Period})",
                IndicatorKind.ADX when indicator.Output == "plusdi" => $"ADX.PlusDI({indicator.Period})",
                IndicatorKind.ADX when indicator.Output == "minusdi" => $"ADX.MinusDI({indicator.Period})",
                IndicatorKind.ADX => $"ADX.ADX({indicator.Period})",
                IndicatorKind.MACD when indicator.Output == "signal" => "MACD.DEA",
                IndicatorKind.MACD when indicator.Output == "histogram" => "MACD.Histogram",
                IndicatorKind.MACD => "MACD.DIF",
                IndicatorKind.BOLL when indicator.Output == "upper" => $"BOLL.Upper({indicator.Period}, {indicator.StdDev ?? 2m})",
                IndicatorKind.BOLL when indicator.Output == "lower" => $"BOLL.Lower({indicator.Period}, {indicator.StdDev ?? 2m})",
                IndicatorKind.BOLL => $"BOLL.Middle({indicator.Period}, {indicator.StdDev ?? 2m})",
                IndicatorKind.KDJ when indicator.Output == "d" => "KDJ.D",
                IndicatorKind.KDJ when indicator.Output == "j" => "KDJ.J",
                IndicatorKind.KDJ => "KDJ.K",
                IndicatorKind.Volume => "Volume",
                IndicatorKind.VolumeMA => $"VolumeMA({indicator.Period})",
                IndicatorKind.VolumeRatio => $"VolumeRatio({indicator.Period})",
                IndicatorKind.Highest => $"Highest({indicator.Period})",
                IndicatorKind.Lowest => $"Lowest({indicator.Period})",
                IndicatorKind.Change => $"Change({indicator.Period})",
                IndicatorKind.ROC => $"Return({indicator.Period})",
                IndicatorKind.MA => $"MA({indicator.Period})",
                IndicatorKind.EMA => $"EMA({indicator.Period})",
                IndicatorKind.WMA => $"WMA({indicator.Period})",
                IndicatorKind.CCI => $"CCI({indicator.Period})",
                IndicatorKind.OBV => "OBV",
                IndicatorKind.MFI => $"MFI({indicator.Period})",
                IndicatorKind.Williams => $"WilliamsR({indicator.Period})",
                IndicatorKind.Ichimoku when indicator.Output is "tenkan" or "tenkansen" or "conversion" => $"Ichimoku.Tenkan({indicator.Period})",
                IndicatorKind.Ichimoku when indicator.Output is "kijun" or "kijunsen" or "base" => $"Ichimoku.Kijun({indicator.FastPeriod ?? 26})",
                IndicatorKind.Ichimoku when indicator.Output is "spana" or "leadinga" or "senkoua" => $"Ichimoku.SenkouA({indicator.Period},{indicator.FastPeriod ?? 26})",
                IndicatorKind.Ichimoku when indicator.Output is "spanb" or "leadingb" or "senkoub" => $"Ichimoku.SenkouB({indicator.SlowPeriod ?? 52})",
                IndicatorKind.Ichimoku when indicator.Output is "chikou" or "chikouspan" => $"Ichimoku.Chikou({indicator.FastPeriod ?? 26})",
                IndicatorKind.Ichimoku => $"Ichimoku.Tenkan({indicator.Period})",
                IndicatorKind.StochRSI => $"StochRSI({indicator.Period},{indicator.FastPeriod ?? 14})",
                IndicatorKind.KAMA => $"KAMA({indicator.Period})",
                IndicatorKind.VWAP => "VWAP",
                _ => $"{indicator.Indicator}({indicator.Period})"
            },
            PriceFieldAst field => field.Field.ToString(),
            LiteralValueAst literal => literal.Value.ToString(),
            _ => value.GetType().Name
        };
    }
}

/// <summary>
/// Read only by the IStrategy path, which passes both amounts unchanged into every bar's context.
/// </summary>
public sealed record SignalEvaluationContext(
    decimal Cash = 0m,
    decimal Equity = 0m);
