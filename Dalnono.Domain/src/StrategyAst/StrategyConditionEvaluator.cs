/*
 * Decides whether a strategy condition tree holds on the newest candle of a candle list, and
 * resolves the numbers its comparisons need. Public Evaluate and ResolveValue put an optional
 * indicator cache, series cache and evaluation state into async-local slots, run the recursive
 * core, and restore the previous slots afterwards. Condition nodes dispatch to group, comparison,
 * cross, event and occurrence handlers, and operand values come from ResolveValueCore. Indicator
 * values are located by an index counted back from the last candle, checked for warmup, optionally
 * memoised, then computed by a routine chosen per indicator kind. An unresolved left or right
 * operand makes its comparison or cross false.
 */
using System.Threading;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Trading;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// Evaluates executable strategy conditions against closed candle history.
/// </summary>
public static class StrategyConditionEvaluator
{
    /// <summary>
    /// Entry point for a whole condition tree. Unlike ResolveValue, it installs the given arguments
    /// as they are, so passing null clears any cache or state that a caller higher up the same
    /// async flow had installed. The earlier slots come back in the finally block even if
    /// evaluation throws, for example when a state field is read without state.
    /// </summary>
    public static bool Evaluate(
        ConditionNodeAst condition,
        IReadOnlyList<Candle> history,
        IndicatorCache? cache = null,
        IndicatorSeriesCache? seriesCache = null,
        StrategyEvaluationState? state = null)
    {
        // Thread through optional cache and evaluation state.
        var previousCache = _currentCache.Value;
        var previousSeriesCache = _currentSeriesCache.Value;
        var previousState = _currentState.Value;
        _currentCache.Value = cache;
        _currentSeriesCache.Value = seriesCache;
        _currentState.Value = state;

        try
        {
            // Every handler below treats the last element of history as the bar being evaluated
            // and earlier elements as older bars.
            return EvaluateCore(condition, history);
        }
        finally
        {
            _currentCache.Value = previousCache;
            _currentSeriesCache.Value = previousSeriesCache;
            _currentState.Value = previousState;
        }
    }

    /// <summary>
    /// Recursive dispatcher used by groups and occurrence windows. It leaves the async-local slots
    /// alone, so nested nodes share whatever the public entry installed. A null node is false
    /// rather than an error.
    /// </summary>
    private static bool EvaluateCore(
        ConditionNodeAst condition,
        IReadOnlyList<Candle> history)
    {
        if (condition is null)
        {
            return false;
        }
        // Handlers index the last candle without checking, so empty history is rejected here for
        // every node type. Groups and occurrence windows re-enter through this same check.
        if (history.Count == 0)
        {
            return false;
        }

        // Event nodes are true only when their type is OnceOnStart, compared without case. That
        // holds on every call because no state is consulted. Any other event type, and any node
        // type not listed, evaluates to false.
        return condition switch
        {
            ConditionGroupAst group => EvaluateGroup(group, history),
            ComparisonConditionAst comparison => EvaluateComparison(comparison, history),
            CrossConditionAst cross => EvaluateCross(cross, history),
            EventConditionAst evt => evt.EventType.Equals("OnceOnStart", StringComparison.OrdinalIgnoreCase),
            OccurrenceConditionAst occurrence => EvaluateOccurrence(occurrence, history),
            _ => false
        };
    }

    /// <summary>
    /// Combines child results. Or succeeds when any child does. Not requires exactly one child and
    /// inverts it. Every other operator value is treated as And. Any and All stop at the first
    /// decisive child, so later children may never run.
    /// </summary>
    private static bool EvaluateGroup(
        ConditionGroupAst group,
        IReadOnlyList<Candle> history)
    {
        // An empty group is false for every operator, including And, where All would otherwise
        // return true for an empty list.
        if (group.Conditions.Count == 0)
        {
            return false;
        }
        // A single null child makes the whole group false before the operator is looked at, so Not
        // over a null child is false rather than true.
        if (group.Conditions.Any(item => item is null))
        {
            return false;
        }

        return group.Operator switch
        {
            ConditionGroupOperator.Or =>
                group.Conditions.Any(item => EvaluateCore(item!, history)),
            ConditionGroupOperator.Not =>
                group.Conditions.Count == 1
                    && !EvaluateCore(group.Conditions[0]!, history),
            _ =>
                group.Conditions.All(item => EvaluateCore(item!, history))
        };
    }

    /// <summary>
    /// Both operands are read at the newest bar, lookback 0. The optional upper bound is resolved
    /// only when present and is passed on even when it resolves to null. How operator, upper bound
    /// and tolerance combine is decided by ComparisonOperatorEvaluator.
    /// </summary>
    private static bool EvaluateComparison(
        ComparisonConditionAst condition,
        IReadOnlyList<Candle> history)
    {
        var left = ResolveValue(condition.Left, history, 0);
        var right = ResolveValue(condition.Right, history, 0);
        // An unknown operand, such as an indicator still in warmup, makes the comparison false
        // instead of throwing.
        if (left is null || right is null)
        {
            return false;
        }

        var upper = condition.Upper is null
            ? null
            : ResolveValue(condition.Upper, history, 0);
        return ComparisonOperatorEvaluator.Evaluate(
            condition.Operator,
            left.Value,
            right.Value,
            upper,
            condition.Tolerance);
    }

    /// <summary>
    /// Reads each side one bar ago and at the newest bar, then hands the four values and the
    /// direction to ComparisonOperatorEvaluator.EvaluateCross. With a single candle, indicator
    /// operands at lookback 1 resolve to null and the cross is false. A price-field operand instead
    /// clamps to the same oldest candle for both readings.
    /// </summary>
    private static bool EvaluateCross(
        CrossConditionAst condition,
        IReadOnlyList<Candle> history)
    {
        var previousLeft = ResolveValue(condition.Left, history, 1);
        var currentLeft = ResolveValue(condition.Left, history, 0);
        var previousRight = ResolveValue(condition.Right, history, 1);
        var currentRight = ResolveValue(condition.Right, history, 0);
        if (previousLeft is null || currentLeft is null || previousRight is null || currentRight is null)
        {
            return false;
        }

        return ComparisonOperatorEvaluator.EvaluateCross(
            condition.Direction,
            previousLeft,
            currentLeft,
            previousRight,
            currentRight);
    }

    /// <summary>
    /// Counts how many of the most recent bars satisfied the nested condition by re-evaluating it
    /// on shortened copies of history. Example: LookbackBars 3, MinOccurrences 2 and 10 candles
    /// evaluate windows of 10, 9 and 8 candles, and the node succeeds if at least two pass. Zero or
    /// negative lookback and minimum are raised to 1. The loop also stops when history runs out, so
    /// a short history can make the required count unreachable.
    /// </summary>
    private static bool EvaluateOccurrence(
        OccurrenceConditionAst occurrence,
        IReadOnlyList<Candle> history)
    {
        var lookback = Math.Max(1, occurrence.LookbackBars);
        var requiredHits = Math.Max(1, occurrence.MinOccurrences);
        var hits = 0;

        // Evaluate the nested predicate over closed historical windows; unknown values are misses.
        for (var barsAgo = 0; barsAgo < lookback && barsAgo < history.Count; barsAgo++)
        {
            // Each window is a new list copy whose newest candle is the one barsAgo back.
            // Indicator cache keys carry the target index but not the history length, so the same
            // indicator at the same index has one key across all windows.
            var window = history.Take(history.Count - barsAgo).ToList();
            if (EvaluateCore(occurrence.Condition, window))
            {
                hits++;
            }
        }

        return hits >= requiredHits;
    }

    /// <summary>
    /// Public value lookup at lookbackBars bars before the newest candle. Each null argument falls
    /// back to whatever cache or state is already installed in the async flow, so a call made
    /// inside Evaluate reuses that call's context. The previous slots are restored afterwards
    /// either way.
    /// </summary>
    public static decimal? ResolveValue(
        ValueNodeAst value,
        IReadOnlyList<Candle> history,
        int lookbackBars,
        IndicatorCache? cache = null,
        IndicatorSeriesCache? seriesCache = null,
        StrategyEvaluationState? state = null)
    {
        // Thread through optional cache and evaluation state.
        var previousCache = _currentCache.Value;
        var previousSeriesCache = _currentSeriesCache.Value;
        var previousState = _currentState.Value;
        _currentCache.Value = cache ?? previousCache;
        _currentSeriesCache.Value = seriesCache ?? previousSeriesCache;
        _currentState.Value = state ?? previousState;

        try
        {
            return ResolveValueCore(value, history, lookbackBars);
        }
        finally
        {
            _currentCache.Value = previousCache;
            _currentSeriesCache.Value = previousSeriesCache;
            _currentState.Value = previousState;
        }
    }

    /// <summary>
    /// Literals return as stored, state fields come from the installed state, and unrecognised node
    /// types resolve to null. Price fields clamp an oversized lookback to the oldest candle: with 5
    /// candles and lookback 10 the index is 5 - min(5, 11) = 0, while lookback 0 gives index 4.
    /// </summary>
    private static decimal? ResolveValueCore(
        ValueNodeAst value,
        IReadOnlyList<Candle> history,
        int lookbackBars)
    {
        return value switch
        {
            LiteralValueAst literal => literal.Value,
            PriceFieldAst price => ReadSource(history[history.Count - Math.Min(history.Count, lookbackBars + 1)], price.Field),
            IndicatorValueAst indicator => ResolveIndicator(indicator, history, lookbackBars),
            StateValueAst state => ResolveStateValue(state),
            _ => null
        };
    }

    /// <summary>
    /// A missing state is an error here, not an unknown value: it throws InvalidOperationException
    /// instead of returning null. A strategy that reads state fields must therefore be evaluated
    /// with a StrategyEvaluationState. A field kind outside the five mapped ones throws
    /// NotSupportedException.
    /// </summary>
    private static decimal? ResolveStateValue(StateValueAst stateValue)
    {
        var state = _currentState.Value;
        if (state is null)
        {
            throw new InvalidOperationException(
                $"Strategy condition references state field '{stateValue.Field}' but no StrategyEvaluationState was provided. " +
                "Pass state to StrategyConditionEvaluator.Evaluate or ResolveValue.");
        }

        return stateValue.Field switch
        {
            StateFieldKind.BarsSinceEntry => state.BarsSinceEntry,
            StateFieldKind.BarsSinceExit => state.BarsSinceExit,
            StateFieldKind.ConsecutiveLosses => state.ConsecutiveLosses,
            StateFieldKind.CurrentDrawdownPercent => state.CurrentDrawdownPercent,
            StateFieldKind.OpenPositionCount => state.OpenPositionCount,
            _ => throw new NotSupportedException($"Unsupported state field: {stateValue.Field}")
        };
    }

    /// <summary>
    /// Converts the lookback into an absolute candle index and returns null when that index falls
    /// before the first candle. Example: 30 candles with lookback 1 give index 28.
    /// </summary>
    private static decimal? ResolveIndicator(
        IndicatorValueAst indicator,
        IReadOnlyList<Candle> history,
        int lookbackBars)
    {
        var targetIndex = history.Count - 1 - lookbackBars;
        if (targetIndex < 0)
        {
            return null;
        }

        // Make sure enough history exists for the indicator's warmup.
        var requiredBars = ResolveIndicatorPeriod(indicator);
        // The warmup requirement from ResolveIndicatorPeriod is checked against the target index.
        // Any non-null result from the validator means the value is unknown, so nothing is
        // computed or cached.
        var validation = IndicatorValidation.Validate(history, requiredBars, targetIndex);
        if (validation is not null)
        {
            return null;
        }

        // Look up the indicator value in the cache if one is active.
        var cache = _currentCache.Value;
        // When an indicator cache is installed, the computation runs through GetOrCompute under a
        // key built from the target index and the whole serialized definition. Two indicators that
        // differ only in, say, Output or StdDev therefore get separate entries.
        if (cache is not null)
        {
            var cacheKey = BuildIndicatorCacheKey(indicator, targetIndex);
            return cache.GetOrCompute(cacheKey, () => ComputeIndicator(indicator, history, targetIndex));
        }

        return ComputeIndicator(indicator, history, targetIndex);
    }

    /// <summary>
    /// Returns the minimum number of warmup candles required for the indicator math to be safe.
    /// </summary>
    private static int ResolveIndicatorPeriod(IndicatorValueAst ind)
    {
        // Volume, OBV and VWAP do not warm up by period; they only need the target candle.
        if (ind.Indicator is IndicatorKind.Volume or IndicatorKind.OnBalanceVolume or IndicatorKind.Vwap)
        {
            return 1;
        }
        // MACD needs the longer of its two EMA periods, 26 with the defaults. The signal line's
        // own warmup is handled later by ResolveEmaFromSeries, which returns null until
        // signalPeriod MACD values exist.
        if (ind.Indicator == IndicatorKind.Macd)
        {
            return Math.Max(1, Math.Max(ind.FastPeriod ?? 12, ind.SlowPeriod ?? 26));
        }
        if (ind.Indicator == IndicatorKind.Kdj)
        {
            // KDJ needs the largest of its K, D and slowing periods, which is 9 with the defaults.
            return Math.Max(1, Math.Max(ind.KPeriod ?? 9, Math.Max(ind.DPeriod ?? 3, ind.Slowing ?? 3)));
        }
        if (ind.Indicator == IndicatorKind.AverageDirectionalIndex)
        {
            // ADX needs two periods of bars, because DX values are themselves averaged over a
            // period: period 14 gives 28 candles. The +DI and -DI outputs need only one period
            // here.
            var required = Math.Max(1, ind.Period) * 2;
            if (ind.Output?.Trim().ToLowerInvariant() is "plusdi" or "plus" or "+di" or "pdi"
                or "minusdi" or "minus" or "-di" or "mdi")
            {
                required = Math.Max(1, ind.Period);
            }
            return required;
        }
        // With Period 14 and FastPeriod 14, %K needs 28 candles and %D needs 30. These match the
        // target index thresholds of 27 and 29 in ComputeStochRsiKValue and ResolveStochRsi.
        if (ind.Indicator == IndicatorKind.StochRsi)
        {
            // StochRSI %K needs RSI warmup + stochastic window.
            var required = Math.Max(1, ind.Period) + Math.Max(1, ind.FastPeriod ?? 14);
            // %D needs 3 %K values (K, K-1, K-2).
            if (ind.Output?.Trim().ToLowerInvariant() == "d")
            {
                required += 2;
            }
            return required;
        }
        // Every other kind needs Period candles, at least one. A zero or negative Period still
        // yields 1 here, and routines that check period < 1 then return null.
        return Math.Max(1, ind.Period);
    }

    /// <summary>
    /// Builds a stable cache key from the target candle index and the full indicator definition.
    /// Uses camelCase JSON with string enums so parameters like SourceField, Output, FastPeriod,
    /// SlowPeriod, StdDev, KPeriod, DPeriod, Slowing, and SignalPeriod are all included.
    /// </summary>
    private static string BuildIndicatorCacheKey(IndicatorValueAst ind, int targetIndex)
    {
        // The index prefix keeps the same indicator at different bars apart, and the JSON part
        // separates definitions that differ in any serialized parameter.
        return $"{targetIndex}:{JsonSerializer.Serialize(ind, CacheKeyJsonOptions)}";
    }

    /// <summary>
    /// Routes each indicator kind to its routine, passing the absolute target index. Supertrend
    /// takes its band multiplier from StdDev, defaulting to 3. Unlisted kinds give null, which
    /// callers treat as an unknown value.
    /// </summary>
    private static decimal? ComputeIndicator(
        IndicatorValueAst indicator,
        IReadOnlyList<Candle> history,
        int targetIndex)
    {
        return indicator.Indicator switch
        {
            IndicatorKind.MovingAverage => ResolveSma(history, indicator.SourceField, indicator.Period, targetIndex),
            IndicatorKind.ExponentialMovingAverage => ResolveEma(history, indicator.SourceField, indicator.Period, targetIndex),
            IndicatorKind.RelativeStrengthIndex => ResolveRsi(history, indicator.SourceField, indicator.Period, targetIndex),
            IndicatorKind.Macd => ResolveMacd(history, indicator, targetIndex),
            IndicatorKind.AverageTrueRange => ResolveAtr(history, indicator.Period, targetIndex),
            IndicatorKind.AverageTrueRangePercent => ResolveAtrPercent(history, indicator.Period, targetIndex),
            IndicatorKind.AverageDirectionalIndex => ResolveAdx(history, indicator, targetIndex),
            IndicatorKind.BollingerBands => ResolveBollinger(history, indicator, targetIndex),
            IndicatorKind.Kdj => ResolveKdj(history, indicator, targetIndex),
            IndicatorKind.Volume => history[targetIndex].Volume,
            IndicatorKind.VolumeMovingAverage => ResolveVolumeMa(history, indicator.Period, targetIndex),
            IndicatorKind.VolumeRatio => ResolveVolumeRatio(history, indicator.Period, targetIndex),
            IndicatorKind.Highest => ResolveHighest(history, indicator.SourceField, indicator.Period, targetIndex),
            IndicatorKind.Lowest => ResolveLowest(history, indicator.SourceField, indicator.Period, targetIndex),
            IndicatorKind.Change => ResolveChange(history, indicator.SourceField, indicator.Period, targetIndex),
            IndicatorKind.Return => ResolveReturn(history, indicator.SourceField, indicator.Period, targetIndex),
            IndicatorKind.Supertrend => ResolveSupertrend(history, indicator.Period, indicator.StdDev ?? 3m, targetIndex),
            IndicatorKind.ParabolicSar => ResolveParabolicSar(history, indicator, targetIndex),
            IndicatorKind.WeightedMovingAverage => ResolveWma(history, indicator.SourceField, indicator.Period, targetIndex),
            IndicatorKind.CommodityChannelIndex => ResolveCci(history, indicator.Period, targetIndex),
            IndicatorKind.OnBalanceVolume => ResolveObv(history, targetIndex),
            IndicatorKind.MoneyFlowIndex => ResolveMfi(history, indicator.Period, targetIndex),
            IndicatorKind.WilliamsR => ResolveWilliamsR(history, indicator.Period, targetIndex),
            IndicatorKind.Ichimoku => ResolveIchimoku(history, indicator, targetIndex),
            IndicatorKind.StochRsi => ResolveStochRsi(history, indicator, targetIndex),
            IndicatorKind.Kama => ResolveKama(history, indicator.SourceField, indicator.Period, targetIndex),
            IndicatorKind.Vwap => ResolveVwap(history, targetIndex),
            _ => null
        };
    }

    /// <summary>
    /// Plain average of the period source values ending at targetIndex. Example: period 3 over
    /// closes 10, 11, 12 gives 33 / 3 = 11. Returns null for a non-positive period or when fewer
    /// than period candles exist up to the target.
    /// </summary>
    private static decimal? ResolveSma(IReadOnlyList<Candle> history, PriceFieldKind source, int period, int targetIndex)
    {
        if (period < 1 || targetIndex + 1 < period)
        {
            return null;
        }

        var sum = 0m;
        for (var index = targetIndex - period + 1; index <= targetIndex; index++)
        {
            sum += ReadSource(history[index], source);
        }

        return sum / period;
    }

    /// <summary>
    /// The series key holds only the period and the source. The compute delegate receives the
    /// history and the index range to fill, and the returned series is read at the absolute target
    /// index.
    /// </summary>
    private static decimal? ResolveEma(IReadOnlyList<Candle> history, PriceFieldKind source, int period, int targetIndex)
    {
        if (period < 1 || targetIndex + 1 < period)
        {
            return null;
        }

        // Try the series cache first so every index does not recompute from the SMA seed.
        var cache = _currentSeriesCache.Value;
        if (cache is not null)
        {
            var cacheKey = $"EMA:{period}:{source}";
            var series = cache.GetOrUpdateSeries(
                cacheKey,
                history,
                targetIndex,
                (h, from, to) => ComputeEmaSeries(h, source, period, from, to));
            return series[targetIndex];
        }

        // Without a series cache, compute the full EMA from the seed point.
        return ComputeEmaValue(history, source, period, targetIndex);
    }

    /// <summary>
    /// Updates the EMA series from <paramref name="from"/> to <paramref name="to"/> (inclusive).
    /// If <paramref name="from"/> is 0, seeds with SMA at period-1 then forward-fills.
    /// </summary>
    private static List<decimal?> ComputeEmaSeries(
        IReadOnlyList<Candle> history,
        PriceFieldKind source,
        int period,
        int from,
        int to)
    {
        // Returned entries cover indices from through to, in order. When from is zero, period - 1
        // leading nulls come before the seed, so list position equals candle index.
        var result = new List<decimal?>();
        if (from == 0)
        {
            var first = ResolveSma(history, source, period, period - 1);
            for (var index = 0; index < period - 1; index++)
            {
                result.Add(null);
            }
            // When there are too few candles for the seed, every index through to stays null,
            // which keeps the list length at to + 1.
            if (first is null)
            {
                for (var index = period - 1; index <= to; index++)
                {
                    result.Add(null);
                }
                return result;
            }
            result.Add(first);
            var current = first.Value;
            // The smoothing factor is 2 / (period + 1). Period 9 gives 0.2, so each bar moves the
            // EMA a fifth of the way toward the new price: EMA 100 and price 110 give 102.
            var smooth = 2m / (period + 1);
            for (var index = period; index <= to; index++)
            {
                current = (ReadSource(history[index], source) - current) * smooth + current;
                result.Add(current);
            }
        }
        else
        {
            // Continuing an existing series starts from the EMA one bar earlier. That value comes
            // through ResolveEma, and so through the same series cache, instead of being rebuilt
            // from the seed.
            var prev = ResolveEma(history, source, period, from - 1);
            // If the earlier value is unknown, the whole requested range is filled with nulls so
            // the list still has to - from + 1 entries.
            if (prev is null)
            {
                for (var index = from; index <= to; index++)
                {
                    result.Add(null);
                }
                return result;
            }
            var current = prev.Value;
            var smooth = 2m / (period + 1);
            for (var index = from; index <= to; index++)
            {
                current = (ReadSource(history[index], source) - current) * smooth + current;
                result.Add(current);
            }
        }

        return result;
    }

    /// <summary>
    /// Uncached path. Seeds with the SMA of the first period candles at index period - 1, then
    /// applies the same smoothing to every later candle through targetIndex, so the work grows with
    /// the target index on each call.
    /// </summary>
    private static decimal? ComputeEmaValue(IReadOnlyList<Candle> history, PriceFieldKind source, int period, int targetIndex)
    {
        var seed = ResolveSma(history, source, period, period - 1);
        if (seed is null)
        {
            return null;
        }

        var current = seed.Value;
        var smooth = 2m / (period + 1);
        for (var index = period; index <= targetIndex; index++)
        {
            current = (ReadSource(history[index], source) - current) * smooth + current;
        }

        return current;
    }

    /// <summary>
    /// RSI needs period price differences, so its first defined value is at index period, one bar
    /// later than SMA or EMA.
    /// </summary>
    private static decimal? ResolveRsi(IReadOnlyList<Candle> history, PriceFieldKind source, int period, int targetIndex)
    {
        if (period < 1 || targetIndex < period)
        {
            return null;
        }

        var cache = _currentSeriesCache.Value;
        if (cache is not null)
        {
            var cacheKey = $"RSI:{period}:{source}";
            var series = cache.GetOrUpdateSeries(
                cacheKey,
                history,
                targetIndex,
                (h, from, to) => ComputeRsiSeries(h, source, period, from, to));
            return series[targetIndex];
        }

        return ComputeRsiValue(history, source, period, targetIndex);
    }

    /// <summary>
    /// Each index in the range is computed from scratch with ComputeRsiValue. Only the series cache
    /// keeps later calls from repeating that work.
    /// </summary>
    private static List<decimal?> ComputeRsiSeries(
        IReadOnlyList<Candle> history,
        PriceFieldKind source,
        int period,
        int from,
        int to)
    {
        var result = new List<decimal?>();
        // RSI is only defined from `period` onward; earlier indices must stay null.
        if (from == 0)
        {
            for (var index = 0; index < period; index++)
            {
                result.Add(null);
            }
        }

        // Starting at max(from, period) skips indices that the leading nulls already cover or that
        // have no RSI yet.
        for (var index = Math.Max(from, period); index <= to; index++)
        {
            result.Add(ComputeRsiValue(history, source, period, index));
        }

        return result;
    }

    /// <summary>
    /// Wilder RSI built from the start of history on every call. The first period differences give
    /// simple average gain and loss, and each later bar through targetIndex blends in with weight 1
    /// / period. Callers keep targetIndex at or above period.
    /// </summary>
    private static decimal? ComputeRsiValue(IReadOnlyList<Candle> history, PriceFieldKind source, int period, int targetIndex)
    {
        var gains = 0m;
        var losses = 0m;
        for (var index = 1; index <= period; index++)
        {
            // Zero differences take the gains branch but add nothing.
            var diff = ReadSource(history[index], source) - ReadSource(history[index - 1], source);
            if (diff >= 0m)
            {
                gains += diff;
            }
            else
            {
                losses -= diff;
            }
        }

        var avgGain = gains / period;
        var avgLoss = losses / period;
        for (var index = period + 1; index <= targetIndex; index++)
        {
            var diff = ReadSource(history[index], source) - ReadSource(history[index - 1], source);
            avgGain = ((avgGain * (period - 1)) + (diff > 0m ? diff : 0m)) / period;
            avgLoss = ((avgLoss * (period - 1)) + (diff < 0m ? -diff : 0m)) / period;
        }

        // No losses means RSI 100. That includes a perfectly flat series, where gains are also
        // zero.
        if (avgLoss == 0m)
        {
            return 100m;
        }
        // Example: average gain 2 and average loss 1 give RS 2 and RSI 100 - 100 / 3 = 66.67.
        return 100m - (100m / (1m + avgGain / avgLoss));
    }

    /// <summary>
    /// Builds the MACD line for every candle in history, not only up to the target, as fast EMA
    /// minus slow EMA. Each EMA goes through ResolveEma, and so through the series cache when one
    /// is installed.
    /// </summary>
    private static decimal? ResolveMacd(IReadOnlyList<Candle> history, IndicatorValueAst indicator, int targetIndex)
    {
        var fastPeriod = Math.Max(1, indicator.FastPeriod ?? 12);
        var slowPeriod = Math.Max(1, indicator.SlowPeriod ?? 26);
        var signalPeriod = Math.Max(1, indicator.SignalPeriod ?? 9);

        var macdSeries = new List<decimal?>(history.Count);
        for (var index = 0; index < history.Count; index++)
        {
            var fast = ResolveEma(history, indicator.SourceField, fastPeriod, index);
            var slow = ResolveEma(history, indicator.SourceField, slowPeriod, index);
            macdSeries.Add(fast is not null && slow is not null ? fast.Value - slow.Value : null);
        }

        // The signal line is an EMA over the non-null MACD values at or before targetIndex. It
        // stays null until signalPeriod MACD values exist, which is 34 candles with the defaults
        // 12, 26 and 9.
        var signal = ResolveEmaFromSeries(macdSeries, signalPeriod, targetIndex);
        var macd = macdSeries[targetIndex];
        // An unknown MACD line makes every output null, whatever the signal value.
        if (macd is null)
        {
            return null;
        }

        // Output text is trimmed and lowercased. signal returns the signal line, histogram returns
        // MACD minus signal, and any other text, including null, returns the MACD line.
        return indicator.Output?.Trim().ToLowerInvariant() switch
        {
            "signal" => signal,
            "histogram" => signal is null ? null : macd.Value - signal.Value,
            _ => macd
        };
    }

    /// <summary>
    /// Nulls are dropped before seeding, so the seed is the mean of the first period non-null
    /// values and smoothing then runs over the rest in order. Example: values 1, 2, 3, 4 with
    /// period 2 seed at 1.5, and smoothing by 2/3 gives 2.5 and then 3.5.
    /// </summary>
    private static decimal? ResolveEmaFromSeries(IReadOnlyList<decimal?> values, int period, int targetIndex)
    {
        var materialized = values
            .Select((value, index) => new { value, index })
            .Where(item => item.value is not null && item.index <= targetIndex)
            .ToList();
        if (period < 1 || materialized.Count < period)
        {
            return null;
        }

        var current = materialized.Take(period).Average(item => item.value!.Value);
        var smooth = 2m / (period + 1);
        foreach (var item in materialized.Skip(period))
        {
            current = (item.value!.Value - current) * smooth + current;
        }

        return current;
    }

    /// <summary>
    /// ATR needs period true ranges, and the first true range compares candle 1 with candle 0, so
    /// the first value sits at index period. The series key holds only the period because ATR reads
    /// high, low and close directly.
    /// </summary>
    private static decimal? ResolveAtr(IReadOnlyList<Candle> history, int period, int targetIndex)
    {
        if (period < 1 || targetIndex < period)
        {
            return null;
        }

        var cache = _currentSeriesCache.Value;
        if (cache is not null)
        {
            var cacheKey = $"ATR:{period}";
            var series = cache.GetOrUpdateSeries(
                cacheKey,
                history,
                targetIndex,
                (h, from, to) => ComputeAtrSeries(h, period, from, to));
            return series[targetIndex];
        }

        return ComputeAtrValue(history, period, targetIndex);
    }

    /// <summary>
    /// Same layout as ComputeRsiSeries: leading nulls when starting at zero, then one from-scratch
    /// ComputeAtrValue per index.
    /// </summary>
    private static List<decimal?> ComputeAtrSeries(
        IReadOnlyList<Candle> history,
        int period,
        int from,
        int to)
    {
        var result = new List<decimal?>();
        // ATR is only defined from `period` onward; earlier indices must stay null.
        if (from == 0)
        {
            for (var index = 0; index < period; index++)
            {
                result.Add(null);
            }
        }

        for (var index = Math.Max(from, period); index <= to; index++)
        {
            result.Add(ComputeAtrValue(history, period, index));
        }

        return result;
    }

    /// <summary>
    /// True range is the largest of high minus low and the distances from high and low to the
    /// previous close. Example: previous close 100, high 105 and low 102 give max(3, 5, 2) = 5. The
    /// first period ranges are averaged, then Wilder smoothing folds in each later range with
    /// weight 1 / period.
    /// </summary>
    private static decimal? ComputeAtrValue(IReadOnlyList<Candle> history, int period, int targetIndex)
    {
        var trueRanges = new List<decimal>();
        for (var index = 1; index <= targetIndex; index++)
        {
            var current = history[index];
            var previousClose = history[index - 1].Close;
            trueRanges.Add(Math.Max(
                current.High - current.Low,
                Math.Max(Math.Abs(current.High - previousClose), Math.Abs(current.Low - previousClose))));
        }

        // There are exactly targetIndex true ranges, so this null applies when targetIndex is
        // below period.
        if (trueRanges.Count < period)
        {
            return null;
        }

        var atr = trueRanges.Take(period).Average();
        for (var index = period; index < trueRanges.Count; index++)
        {
            atr = ((atr * (period - 1)) + trueRanges[index]) / period;
        }
        return atr;
    }

    /// <summary>
    /// ATR expressed as a percent of the target close: ATR 2 on a close of 100 gives 2. A zero or
    /// negative close, or an out-of-range index, yields null instead of a division.
    /// </summary>
    private static decimal? ResolveAtrPercent(IReadOnlyList<Candle> history, int period, int targetIndex)
    {
        var atr = ResolveAtr(history, period, targetIndex);
        var close = targetIndex >= 0 && targetIndex < history.Count ? history[targetIndex].Close : 0m;
        return atr is not null && close > 0m ? atr.Value / close * 100m : null;
    }

    /// <summary>
    /// Wilder ADX built from the start of history on each call. The +DI and -DI outputs need period
    /// true ranges. ADX itself needs period DX values, and the first DX uses period ranges, so it
    /// needs 2 * period - 1 ranges, meaning targetIndex of at least 2 * period - 1.
    /// </summary>
    private static decimal? ResolveAdx(IReadOnlyList<Candle> history, IndicatorValueAst indicator, int targetIndex)
    {
        var period = Math.Max(1, indicator.Period);
        var output = indicator.Output?.Trim().ToLowerInvariant();
        if (output is "plusdi" or "plus" or "+di" or "pdi")
        {
            if (targetIndex < period)
            {
                return null;
            }
        }
        else if (output is "minusdi" or "minus" or "-di" or "mdi")
        {
            if (targetIndex < period)
            {
                return null;
            }
        }
        else if (targetIndex < period * 2 - 1)
        {
            return null;
        }

        var trueRanges = new List<decimal>(targetIndex);
        var plusMoves = new List<decimal>(targetIndex);
        var minusMoves = new List<decimal>(targetIndex);

        for (var index = 1; index <= targetIndex; index++)
        {
            var current = history[index];
            var previous = history[index - 1];
            var upMove = current.High - previous.High;
            var downMove = previous.Low - current.Low;

            trueRanges.Add(Math.Max(current.High - current.Low, Math.Max(Math.Abs(current.High - previous.Close), Math.Abs(current.Low - previous.Close))));
            // A move counts only on the side where it is larger, and only when it is positive.
            // Equal up and down moves give zero to both sides.
            plusMoves.Add(upMove > downMove && upMove > 0m ? upMove : 0m);
            minusMoves.Add(downMove > upMove && downMove > 0m ? downMove : 0m);
        }

        var smoothedTrueRange = trueRanges.Take(period).Sum();
        var smoothedPlusMove = plusMoves.Take(period).Sum();
        var smoothedMinusMove = minusMoves.Take(period).Sum();
        var dxValues = new List<decimal>();

        var directional = ResolveDirectionalValues(smoothedTrueRange, smoothedPlusMove, smoothedMinusMove);
        var plusDi = directional.PlusDi;
        var minusDi = directional.MinusDi;
        var dx = directional.Dx;
        dxValues.Add(dx);

        for (var index = period; index < trueRanges.Count; index++)
        {
            // Wilder's running-sum smoothing removes one period's share and adds the new value.
            // This keeps each sum at the scale of period bars, and that scale cancels out in the
            // DI ratios.
            smoothedTrueRange = smoothedTrueRange - (smoothedTrueRange / period) + trueRanges[index];
            smoothedPlusMove = smoothedPlusMove - (smoothedPlusMove / period) + plusMoves[index];
            smoothedMinusMove = smoothedMinusMove - (smoothedMinusMove / period) + minusMoves[index];

            directional = ResolveDirectionalValues(smoothedTrueRange, smoothedPlusMove, smoothedMinusMove);
            plusDi = directional.PlusDi;
            minusDi = directional.MinusDi;
            dx = directional.Dx;
            dxValues.Add(dx);
        }

        // The DI outputs return the values left by the last smoothing step, which is the one at
        // targetIndex.
        if (output is "plusdi" or "plus" or "+di" or "pdi")
        {
            return plusDi;
        }

        if (output is "minusdi" or "minus" or "-di" or "mdi")
        {
            return minusDi;
        }

        if (dxValues.Count < period)
        {
            return null;
        }

        // ADX seeds with the mean of the first period DX values and smooths the rest the same way
        // ATR does.
        var adx = dxValues.Take(period).Average();
        for (var index = period; index < dxValues.Count; index++)
        {
            adx = ((adx * (period - 1)) + dxValues[index]) / period;
        }

        return adx;
    }

    /// <summary>
    /// Guards both divisions: a zero range gives all zeros, and two zero DIs give DX 0. Example:
    /// smoothed range 20, plus 10 and minus 5 give +DI 50, -DI 25 and DX 25 / 75 * 100 = 33.33.
    /// </summary>
    private static (decimal PlusDi, decimal MinusDi, decimal Dx) ResolveDirectionalValues(
        decimal smoothedTrueRange,
        decimal smoothedPlusMove,
        decimal smoothedMinusMove)
    {
        if (smoothedTrueRange <= 0m)
        {
            return (0m, 0m, 0m);
        }

        var plusDi = smoothedPlusMove / smoothedTrueRange * 100m;
        var minusDi = smoothedMinusMove / smoothedTrueRange * 100m;
        var sum = plusDi + minusDi;
        var dx = sum <= 0m ? 0m : Math.Abs(plusDi - minusDi) / sum * 100m;
        return (plusDi, minusDi, dx);
    }

    /// <summary>
    /// Bands around the SMA of the source values in the window, offset by the window's standard
    /// deviation from DecimalMath times StdDev. StdDev defaults to 2 when missing or not positive,
    /// and a Period below 1 is raised to 1. upper or upperband and lower or lowerband select a
    /// band; anything else returns the middle line.
    /// </summary>
    private static decimal? ResolveBollinger(IReadOnlyList<Candle> history, IndicatorValueAst indicator, int targetIndex)
    {
        var period = Math.Max(1, indicator.Period);
        var stdDev = indicator.StdDev is > 0 ? indicator.StdDev.Value : 2m;
        if (targetIndex + 1 < period)
        {
            return null;
        }

        var closes = new List<decimal>();
        for (var index = targetIndex - period + 1; index <= targetIndex; index++)
        {
            closes.Add(ReadSource(history[index], indicator.SourceField));
        }

        var middle = closes.Average();
        _ = DecimalMath.Variance(closes);
        var deviation = DecimalMath.StandardDeviation(closes) * stdDev;
        return indicator.Output?.Trim().ToLowerInvariant() switch
        {
            "upper" or "upperband" => middle + deviation,
            "lower" or "lowerband" => middle - deviation,
            _ => middle
        };
    }

    /// <summary>
    /// Stochastic K, D and J with recursive smoothing. KPeriod falls back to Period. K and D start
    /// at 50 and are updated once per bar from index kPeriod - 1 to the target, so each result
    /// depends on every bar since then.
    /// </summary>
    private static decimal? ResolveKdj(IReadOnlyList<Candle> history, IndicatorValueAst indicator, int targetIndex)
    {
        var kPeriod = Math.Max(1, indicator.KPeriod ?? indicator.Period);
        var dPeriod = Math.Max(1, indicator.DPeriod ?? 3);
        var slowing = Math.Max(1, indicator.Slowing ?? 3);
        if (targetIndex + 1 < kPeriod)
        {
            return null;
        }

        var k = 50m;
        var d = 50m;
        for (var index = kPeriod - 1; index <= targetIndex; index++)
        {
            var highest = history.Skip(index - kPeriod + 1).Take(kPeriod).Max(candle => candle.High);
            var lowest = history.Skip(index - kPeriod + 1).Take(kPeriod).Min(candle => candle.Low);
            // The raw stochastic places the close within the window's range, 0 at the low and 100
            // at the high. A flat window counts as 50.
            var raw = highest == lowest ? 50m : (history[index].Close - lowest) / (highest - lowest) * 100m;
            // With slowing 3, K moves one third of the way toward the raw value each bar: K 50 and
            // raw 80 give 60. D then smooths K the same way using dPeriod.
            k = (((slowing - 1) * k) + raw) / slowing;
            d = (((dPeriod - 1) * d) + k) / dPeriod;
        }

        // J = 3K - 2D, which can leave the 0 to 100 range: K 80 and D 70 give 100, while K 90 and
        // D 70 give 130.
        var j = 3m * k - 2m * d;
        return indicator.Output?.Trim().ToLowerInvariant() switch
        {
            "d" => d,
            "j" => j,
            _ => k
        };
    }

    /// <summary>
    /// Same as ResolveSma but over candle volume, which is read directly without price sanitising.
    /// </summary>
    private static decimal? ResolveVolumeMa(IReadOnlyList<Candle> history, int period, int targetIndex)
    {
        if (period < 1 || targetIndex + 1 < period)
        {
            return null;
        }
        var sum = 0m;
        for (var index = targetIndex - period + 1; index <= targetIndex; index++)
        {
            sum += history[index].Volume;
        }

        return sum / period;
    }

    /// <summary>
    /// Current volume divided by its average over a window that includes the current bar: 150
    /// against an average of 100 gives 1.5. A missing or zero average yields null.
    /// </summary>
    private static decimal? ResolveVolumeRatio(IReadOnlyList<Candle> history, int period, int targetIndex)
    {
        var volumeMa = ResolveVolumeMa(history, period, targetIndex);
        return volumeMa is > 0m ? history[targetIndex].Volume / volumeMa.Value : null;
    }

    /// <summary>
    /// Maximum of the period source values ending at the target, each read through ReadSource.
    /// </summary>
    private static decimal? ResolveHighest(IReadOnlyList<Candle> history, PriceFieldKind source, int period, int targetIndex)
    {
        if (period < 1 || targetIndex + 1 < period)
        {
            return null;
        }
        return history.Skip(targetIndex - period + 1).Take(period).Max(candle => ReadSource(candle, source));
    }

    /// <summary>
    /// Mirror of ResolveHighest, using the minimum.
    /// </summary>
    private static decimal? ResolveLowest(IReadOnlyList<Candle> history, PriceFieldKind source, int period, int targetIndex)
    {
        if (period < 1 || targetIndex + 1 < period)
        {
            return null;
        }
        return history.Skip(targetIndex - period + 1).Take(period).Min(candle => ReadSource(candle, source));
    }

    /// <summary>
    /// The walk starts at index period, the first index with an ATR. When targetIndex equals period
    /// - 1 the guard passes but the loop body never runs, so null is returned.
    /// </summary>
    private static decimal? ResolveSupertrend(
        IReadOnlyList<Candle> history,
        int period,
        decimal multiplier,
        int targetIndex)
    {
        if (period < 1 || targetIndex + 1 < period)
        {
            return null;
        }

        // Each bar builds on the previous one from index period up to targetIndex, walked in a
        // loop so call depth stays constant.
        decimal? result = null;
        for (var index = period; index <= targetIndex; index++)
        {
            // Each bar asks ResolveAtr for its own index. With a series cache that is a lookup;
            // without one, each call rebuilds ATR from the start of history.
            var atr = ResolveAtr(history, period, index);
            if (atr is null)
            {
                return null;
            }

            var candle = history[index];
            var median = (candle.High + candle.Low) / 2m;
            var upperBand = median + multiplier * atr.Value;
            var lowerBand = median - multiplier * atr.Value;

            if (index == period)
            {
                // On the first bar, a close above the upper band starts the line on the lower
                // band; otherwise it starts on the upper band.
                result = candle.Close > upperBand ? lowerBand : upperBand;
                continue;
            }

            var previous = result!.Value;

            // The previous close compared with the previous line decides the side. Above it, the
            // line only ratchets up through the lower band until a close below the lower band
            // flips it to the upper band. Below it, the mirror image applies.
            if (history[index - 1].Close > previous)
            {
                result = candle.Close < lowerBand ? upperBand : Math.Max(previous, lowerBand);
            }
            else
            {
                result = candle.Close > upperBand ? lowerBand : Math.Min(previous, upperBand);
            }
        }

        return result;
    }

    /// <summary>
    /// Parabolic SAR replayed from the start of history. Missing or non-positive settings fall back
    /// to 0.02 for the initial factor, the initial factor for the step, and 0.20 for the maximum.
    /// An initial factor above the maximum is capped at the maximum.
    /// </summary>
    private static decimal? ResolveParabolicSar(
        IReadOnlyList<Candle> history,
        IndicatorValueAst indicator,
        int targetIndex)
    {
        // Parabolic SAR with initial acceleration factor (AF), AF step and AF maximum.
        var afInit = indicator.SarAcceleration ?? 0.02m;
        var afStep = indicator.SarAccelerationStep ?? afInit;
        var afMax = indicator.SarAccelerationMax ?? 0.20m;

        if (afInit <= 0m) afInit = 0.02m;
        if (afStep <= 0m) afStep = afInit;
        if (afMax <= 0m) afMax = 0.20m;
        if (afInit > afMax) afInit = afMax;

        if (targetIndex < 1)
        {
            return null;
        }

        // Minimal state machine up to targetIndex.
        var isUptrend = history[1].Close > history[0].Close;
        // The initial trend comes from the first two closes, and equal closes count as a
        // downtrend. The extreme point starts at candle 1 and SAR at the opposite extreme of
        // candle 0. With targetIndex 1 the loop is skipped and that starting SAR is returned.
        var ep = isUptrend ? history[1].High : history[1].Low;
        var af = afInit;
        var sar = isUptrend ? history[0].Low : history[0].High;

        for (var i = 2; i <= targetIndex; i++)
        {
            var candle = history[i];

            // Step SAR toward EP.
            sar = sar + af * (ep - sar);

            // Confine SAR to the last two bars' lows (uptrend) or highs (downtrend).
            if (isUptrend)
            {
                // Inside the loop i is at least 2, so the first bound always applies. From i 3 on,
                // the bar two back is added, which keeps SAR out of the last two bars' range.
                if (i >= 2) sar = Math.Min(sar, history[i - 1].Low);
                if (i >= 3) sar = Math.Min(sar, history[i - 2].Low);
            }
            else
            {
                if (i >= 2) sar = Math.Max(sar, history[i - 1].High);
                if (i >= 3) sar = Math.Max(sar, history[i - 2].High);
            }

            // Check for reversal.
            if (isUptrend)
            {
                // A low below SAR flips the trend to down: SAR jumps to the old extreme point, the
                // extreme resets to this low, and the factor resets. Otherwise a new high raises
                // the factor by one step, capped at the maximum, so 0.02 with step 0.02 goes 0.04,
                // 0.06 and so on up to 0.20.
                if (candle.Low < sar)
                {
                    isUptrend = false;
                    sar = ep;
                    ep = candle.Low;
                    af = afInit;
                }
                else if (candle.High > ep)
                {
                    ep = candle.High;
                    af = Math.Min(af + afStep, afMax);
                }
            }
            else
            {
                // Downtrend mirror: a high above SAR flips the trend to up, and a new low advances
                // the factor.
                if (candle.High > sar)
                {
                    isUptrend = true;
                    sar = ep;
                    ep = candle.High;
                    af = afInit;
                }
                else if (candle.Low < ep)
                {
                    ep = candle.Low;
                    af = Math.Min(af + afStep, afMax);
                }
            }
        }

        return sar;
    }

    /// <summary>
    /// Linear weights 1 to period, with the newest candle heaviest, each divided by period(period +
    /// 1)/2. Example: period 3 over 10, 11, 12 gives (10 + 22 + 36) / 6 = 11.33.
    /// </summary>
    private static decimal? ResolveWma(IReadOnlyList<Candle> history, PriceFieldKind source, int period, int targetIndex)
    {
        if (period < 1 || targetIndex + 1 < period)
        {
            return null;
        }

        // WMA weights the most recent candle highest: weight = index position (1..period).
        var weightSum = (period * (period + 1)) / 2;
        var sum = 0m;
        for (var offset = 0; offset < period; offset++)
        {
            var index = targetIndex - period + 1 + offset;
            var weight = offset + 1;
            sum += ReadSource(history[index], source) * ((decimal)weight / weightSum);
        }

        return sum;
    }

    /// <summary>
    /// Compares the newest typical price with the window mean, scaled by 0.015 times the mean
    /// absolute deviation. A window with no deviation returns 0 rather than dividing. Example:
    /// typical prices 10, 12, 14 give mean 12, mean deviation 4/3 and CCI 2 / 0.02 = 100.
    /// </summary>
    private static decimal? ResolveCci(IReadOnlyList<Candle> history, int period, int targetIndex)
    {
        if (period < 1 || targetIndex + 1 < period)
        {
            return null;
        }

        // Typical price for each candle in the window.
        var typicalPrices = new decimal[period];
        for (var offset = 0; offset < period; offset++)
        {
            var candle = history[targetIndex - period + 1 + offset];
            typicalPrices[offset] = (candle.High + candle.Low + candle.Close) / 3m;
        }

        // Simple moving average of typical prices.
        var sma = typicalPrices.Average();

        // Mean deviation.
        var deviationSum = 0m;
        for (var offset = 0; offset < period; offset++)
        {
            deviationSum += Math.Abs(typicalPrices[offset] - sma);
        }
        var meanDeviation = deviationSum / period;

        if (meanDeviation == 0m)
        {
            return 0m;
        }

        // CCI = (Typical Price - SMA) / (0.015 × Mean Deviation).
        return (typicalPrices[period - 1] - sma) / (0.015m * meanDeviation);
    }

    /// <summary>
    /// Running total that starts at zero on the first candle. Each later bar adds its volume on a
    /// higher close, subtracts it on a lower close, and ignores it on an equal close. Example:
    /// closes 10, 11, 10 with volumes 5, 7, 3 give 7 - 3 = 4.
    /// </summary>
    private static decimal? ResolveObv(IReadOnlyList<Candle> history, int targetIndex)
    {
        if (targetIndex < 0 || history.Count == 0)
        {
            return null;
        }

        // Walk from the earliest candle up to targetIndex, accumulating OBV.
        var obv = 0m;
        for (var index = 1; index <= targetIndex; index++)
        {
            var current = history[index];
            var previous = history[index - 1];

            if (current.Close > previous.Close)
            {
                obv += current.Volume;
            }
            else if (current.Close < previous.Close)
            {
                obv -= current.Volume;
            }
        }

        return obv;
    }

    /// <summary>
    /// Money flow over the period bars ending at the target, each compared with the bar before it;
    /// that is why targetIndex must be at least period. The sums run in double and only the ratio
    /// is converted back to decimal.
    /// </summary>
    private static decimal? ResolveMfi(IReadOnlyList<Candle> history, int period, int targetIndex)
    {
        if (period < 1 || targetIndex < period)
        {
            return null;
        }

        // Typical price for each candle in the window.
        double positiveFlow = 0d;
        double negativeFlow = 0d;

        for (var index = targetIndex - period + 1; index <= targetIndex; index++)
        {
            var current = history[index];
            var previous = history[index - 1];

            var typicalPrice = (double)(current.High + current.Low + current.Close) / 3d;
            var prevTypical = (double)(previous.High + previous.Low + previous.Close) / 3d;
            var rawMoneyFlow = typicalPrice * (double)current.Volume;

            if (typicalPrice > prevTypical)
            {
                positiveFlow += rawMoneyFlow;
            }
            else if (typicalPrice < prevTypical)
            {
                negativeFlow += rawMoneyFlow;
            }
            // Equal typical prices contribute to neither flow.
        }

        if (negativeFlow == 0d)
        {
            // With no negative flow the index is 100 if there is any positive flow, and 50 when
            // neither side moved.
            return positiveFlow > 0d ? 100m : 50m;
        }

        var moneyFlowRatio = (decimal)(positiveFlow / negativeFlow);
        // Example: positive flow 200 and negative flow 100 give ratio 2 and MFI 66.67.
        return 100m - (100m / (1m + moneyFlowRatio));
    }

    /// <summary>
    /// Williams %R on a 0 to -100 scale: 0 when the close is at the window high, -100 at the low.
    /// Example: high 110, low 100 and close 105 give -50. A flat window returns 0.
    /// </summary>
    private static decimal? ResolveWilliamsR(IReadOnlyList<Candle> history, int period, int targetIndex)
    {
        if (period < 1 || targetIndex + 1 < period)
        {
            return null;
        }

        decimal highest = history[targetIndex - period + 1].High;
        decimal lowest = history[targetIndex - period + 1].Low;

        for (var index = targetIndex - period + 2; index <= targetIndex; index++)
        {
            if (history[index].High > highest)
            {
                highest = history[index].High;
            }
            if (history[index].Low < lowest)
            {
                lowest = history[index].Low;
            }
        }

        if (highest == lowest)
        {
            return 0m;
        }

        var close = history[targetIndex].Close;
        return ((highest - close) / (highest - lowest)) * -100m;
    }

    /// <summary>
    /// Period sets the Tenkan window, FastPeriod the Kijun window (default 26) and SlowPeriod the
    /// Senkou B window (default 52). Outputs are checked in that order, and each later line first
    /// requires its own window. Senkou A and the default output therefore return null until the
    /// Senkou B window fits. Apart from Chikou, every line is computed at the target bar with no
    /// plotting shift.
    /// </summary>
    private static decimal? ResolveIchimoku(
        IReadOnlyList<Candle> history,
        IndicatorValueAst indicator,
        int targetIndex)
    {
        var tenkanPeriod = Math.Max(1, indicator.Period);
        var kijunPeriod = Math.Max(1, indicator.FastPeriod ?? 26);
        var senkouBPeriod = Math.Max(1, indicator.SlowPeriod ?? 52);
        var output = indicator.Output?.Trim().ToLowerInvariant();

        // Chikou Span: close shifted back by kijunPeriod candles.
        if (output is "chikou" or "chikouspan")
        {
            // Chikou reads the close kijunPeriod bars before the target and needs no other window.
            var chikouIndex = targetIndex - kijunPeriod;
            if (chikouIndex < 0)
            {
                return null;
            }
            return history[chikouIndex].Close;
        }

        // Tenkan-sen (conversion line): (highest high + lowest low) / 2 over tenkanPeriod.
        if (targetIndex + 1 < tenkanPeriod)
        {
            return null;
        }
        var (tenkanHigh, tenkanLow) = ResolveHighLow(history, targetIndex - tenkanPeriod + 1, targetIndex);
        var tenkanSen = (tenkanHigh + tenkanLow) / 2m;

        if (output is "tenkan" or "tenkansen" or "conversion")
        {
            return tenkanSen;
        }

        // Kijun-sen (base line): (highest high + lowest low) / 2 over kijunPeriod.
        if (targetIndex + 1 < kijunPeriod)
        {
            return null;
        }
        var (kijunHigh, kijunLow) = ResolveHighLow(history, targetIndex - kijunPeriod + 1, targetIndex);
        var kijunSen = (kijunHigh + kijunLow) / 2m;

        if (output is "kijun" or "kijunsen" or "base")
        {
            return kijunSen;
        }

        // Senkou Span B (second leading line): (highest high + lowest low) / 2 over senkouBPeriod.
        if (targetIndex + 1 < senkouBPeriod)
        {
            return null;
        }
        var (senkouHigh, senkouLow) = ResolveHighLow(history, targetIndex - senkouBPeriod + 1, targetIndex);
        var senkouSpanB = (senkouHigh + senkouLow) / 2m;

        if (output is "senkoub" or "spanb" or "leadingb")
        {
            return senkouSpanB;
        }

        // Senkou Span A (first leading line): (Tenkan-sen + Kijun-sen) / 2.
        var senkouSpanA = (tenkanSen + kijunSen) / 2m;

        if (output is "senkoua" or "spana" or "leadinga")
        {
            return senkouSpanA;
        }

        // Default output is the Tenkan-sen conversion line.
        return tenkanSen;
    }

    // Computes highest high and lowest low over a closed range.
    internal static (decimal High, decimal Low) ResolveHighLow(IReadOnlyList<Candle> h, int from, int to)
    {
        // Scans the inclusive range from the first candle onward. The window checks in
        // ResolveIchimoku keep from no greater than to and both inside history.
        var high = h[from].High;
        var low = h[from].Low;
        for (var i = from + 1; i <= to; i++)
        {
            if (h[i].High > high)
            {
                high = h[i].High;
            }
            if (h[i].Low < low)
            {
                low = h[i].Low;
            }
        }
        return (high, low);
    }

    /// <summary>
    /// Period sets the RSI length, and FastPeriod sets the stochastic window, 14 by default. Only
    /// the output d changes the result; every other value returns raw %K.
    /// </summary>
    private static decimal? ResolveStochRsi(
        IReadOnlyList<Candle> history,
        IndicatorValueAst indicator,
        int targetIndex)
    {
        var rsiPeriod = Math.Max(1, indicator.Period);
        var stochPeriod = Math.Max(1, indicator.FastPeriod ?? 14);

        var rawK = ComputeStochRsiKValue(history, indicator.SourceField, rsiPeriod, stochPeriod, targetIndex);
        if (rawK is null)
        {
            return null;
        }

        if (indicator.Output?.Trim().ToLowerInvariant() == "d")
        {
            // %D also needs %K at targetIndex - 2, so the target must be at least rsiPeriod +
            // stochPeriod + 1, which is index 29 for 14 and 14.
            if (targetIndex < rsiPeriod + stochPeriod + 3 - 2)
            {
                return null;
            }

            // %D is the 3-period SMA of the current and two previous %K values.
            var totalK = rawK.Value;
            for (var offset = 1; offset < 3; offset++)
            {
                var recentK = ComputeStochRsiKValue(history, indicator.SourceField, rsiPeriod, stochPeriod, targetIndex - offset);
                if (recentK is null)
                {
                    return null;
                }
                totalK += recentK.Value;
            }
            return totalK / 3m;
        }

        return rawK;
    }

    /// <summary>
    /// Computes the StochRSI %K value: over the last stochPeriod RSI values, compute
    /// 100 × (rsi - min) / (max - min). Returns 50 when all RSI values are identical.
    /// </summary>
    private static decimal? ComputeStochRsiKValue(
        IReadOnlyList<Candle> history,
        PriceFieldKind source,
        int rsiPeriod,
        int stochPeriod,
        int targetIndex)
    {
        // We need at least rsiPeriod + stochPeriod - 1 RSI values.
        if (targetIndex < rsiPeriod + stochPeriod - 1)
        {
            return null;
        }

        // Every RSI in the window is rebuilt from the start of history by ComputeRsiValue, without
        // the series cache. The earliest offset is targetIndex - stochPeriod + 1, which the guard
        // keeps at or above rsiPeriod.
        var rsiValues = new List<decimal>(stochPeriod);
        for (var offset = targetIndex - stochPeriod + 1; offset <= targetIndex; offset++)
        {
            var rsi = ComputeRsiValue(history, source, rsiPeriod, offset);
            if (rsi is null)
            {
                return null;
            }
            rsiValues.Add(rsi.Value);
        }

        var min = rsiValues.Min();
        var max = rsiValues.Max();

        if (max == min)
        {
            return 50m;
        }

        // Example: RSI values 40, 60, 50 place the latest at (50 - 40) / 20 * 100 = 50.
        return (rsiValues[rsiValues.Count - 1] - min) / (max - min) * 100m;
    }

    /// <summary>
    /// Kaufman adaptive average, seeded with the SMA at index period - 1 and updated from index
    /// period on. Period must be at least 2 here. The fast and slow constants are fixed at 2/3 and
    /// 2/31 rather than taken from the definition.
    /// </summary>
    private static decimal? ResolveKama(IReadOnlyList<Candle> history, PriceFieldKind source, int period, int targetIndex)
    {
        if (period < 2 || targetIndex < period)
        {
            return null;
        }

        // Seed with the SMA of the first `period` observations.
        var seedIndex = period - 1;
        var seed = ResolveSma(history, source, period, seedIndex);
        if (seed is null)
        {
            return null;
        }

        var kama = seed.Value;

        for (var index = period; index <= targetIndex; index++)
        {
            var current = ReadSource(history[index], source);
            var previous = ReadSource(history[index - period], source);

            // Net change over the window.
            var change = Math.Abs(current - previous);

            // Volatility: sum of absolute consecutive differences over the window.
            decimal volatility = 0m;
            // The window's differences reach back to index - period, which the targetIndex >=
            // period guard keeps inside history.
            for (var j = index - period + 1; j <= index; j++)
            {
                var jCurrent = ReadSource(history[j], source);
                var jPrev = ReadSource(history[j - 1], source);
                volatility += Math.Abs(jCurrent - jPrev);
            }

            // The efficiency ratio is net move over path length. It runs from 0, for pure
            // back-and-forth or a flat window, to 1, for a straight line. ER 1 gives alpha (2/3)^2
            // = 0.444, and ER 0 gives (2/31)^2, about 0.0042.
            var efficiencyRatio = volatility == 0m ? 0m : change / volatility;

            // Smoothing constant between the fast (2/3) and slow (2/31) EMA constants.
            var sc = (efficiencyRatio * (2m / 3m - 2m / 31m)) + 2m / 31m;

            // The squared smoothing constant is the adaptive alpha.
            var alpha = sc * sc;

            kama = kama + (alpha * (current - kama));
        }

        return kama;
    }

    /// <summary>
    /// Cumulative volume-weighted typical price from the first candle in the list through the
    /// target, so the anchor is the start of whatever history is passed in. The sums run in double,
    /// and zero total volume gives null.
    /// </summary>
    private static decimal? ResolveVwap(IReadOnlyList<Candle> history, int targetIndex)
    {
        if (targetIndex < 0 || history.Count == 0)
        {
            return null;
        }

        // VWAP from the start of the available history to the target index.
        double cumulativeTpv = 0d;
        double cumulativeVolume = 0d;

        for (var index = 0; index <= targetIndex; index++)
        {
            var candle = history[index];
            var typicalPrice = (double)((candle.High + candle.Low + candle.Close) / 3m);
            var volume = (double)candle.Volume;

            cumulativeTpv += typicalPrice * volume;
            cumulativeVolume += volume;
        }

        if (cumulativeVolume == 0d)
        {
            return null;
        }

        var result = cumulativeTpv / cumulativeVolume;

        // Guard against overflow when casting back to decimal.
        if (result > (double)decimal.MaxValue || result < (double)decimal.MinValue)
        {
            return null;
        }

        return (decimal)result;
    }

    /// <summary>
    /// Percent change from period bars back: 100 to 105 gives 5. A zero base price gives null.
    /// </summary>
    private static decimal? ResolveReturn(IReadOnlyList<Candle> history, PriceFieldKind source, int period, int targetIndex)
    {
        if (period < 1 || targetIndex < period)
        {
            return null;
        }
        var previous = ReadSource(history[targetIndex - period], source);
        return previous == 0m ? null : (ReadSource(history[targetIndex], source) - previous) / previous * 100m;
    }

    /// <summary>
    /// Absolute difference from period bars back. There is no division, so a zero base needs no
    /// special case.
    /// </summary>
    private static decimal? ResolveChange(IReadOnlyList<Candle> history, PriceFieldKind source, int period, int targetIndex)
    {
        if (period < 1 || targetIndex < period)
        {
            return null;
        }
        var previous = ReadSource(history[targetIndex - period], source);
        return ReadSource(history[targetIndex], source) - previous;
    }

    /// <summary>
    /// Open, High and Low map directly, and every other field kind reads Close. The chosen value
    /// passes through IndicatorValidation.SanitizePrice, and a null result becomes 0, which then
    /// enters indicator math as a real price.
    /// </summary>
    private static decimal ReadSource(Candle candle, PriceFieldKind source)
    {
        var value = source switch
        {
            PriceFieldKind.Open => candle.Open,
            PriceFieldKind.High => candle.High,
            PriceFieldKind.Low => candle.Low,
            _ => candle.Close
        };
        return IndicatorValidation.SanitizePrice(value, source.ToString()) ?? 0m;
    }

    /// <summary>
    /// AsyncLocal gives each async flow its own ambient cache and state. Nested calls in the same
    /// flow see what the public entry points installed, while values set in one flow are not seen
    /// by flows started elsewhere.
    /// </summary>
    private static readonly AsyncLocal<IndicatorCache?> _currentCache = new();
    private static readonly AsyncLocal<IndicatorSeriesCache?> _currentSeriesCache = new();
    private static readonly AsyncLocal<StrategyEvaluationState?> _currentState = new();

    /// <summary>
    /// JSON serialization options used to derive a stable cache key from an indicator definition.
    /// camelCase property names and enum-as-string ensure every parameter (SourceField, Output,
    /// FastPeriod, SlowPeriod, KPeriod, DPeriod, Slowing, StdDev, SignalPeriod, etc.) is captured.
    /// </summary>
    private static readonly JsonSerializerOptions CacheKeyJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters =
        {
            new JsonStringEnumConverter()
        }
    };
}
