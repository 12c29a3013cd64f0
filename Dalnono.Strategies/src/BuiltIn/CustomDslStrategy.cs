/*
 * Turns a user-defined rule set into trade signals, one bar at a time. Evaluate picks a direction
 * and position state and passes the entry or exit condition list to BuildMatchedReason. Each
 * condition is checked by EvaluateCondition or EvaluateCross. Both read values through
 * ResolveOperand and ResolveIndicator, which recompute the named indicator from the raw candle
 * history at the last bar or one bar back. A signal's reason text is built from descriptions of
 * the conditions that matched, and no state is kept between calls except the parsed definition.
 */
using Dalnono.Backtest.Backtest;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Signals;
using Dalnono.Domain.StrategyAst;
using Dalnono.Strategies.Abstractions;

namespace Dalnono.Strategies.BuiltIn;

public sealed class CustomDslStrategy : IStrategy
{
    /// <summary>
    /// Parsed once in the constructor and only read afterwards, so every call to Evaluate on an
    /// instance applies the same rules.
    /// </summary>
    private readonly CustomStrategyDefinition _definition;

    public CustomDslStrategy(IReadOnlyDictionary<string, object?> config)
    {
        _definition = CustomStrategyDefinition.FromConfig(config);
    }

    /// <summary>
    /// A null, empty or whitespace-only definition name falls back to the fixed display label.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(_definition.Name) ? "Custom Strategy Lab" : _definition.Name;

    /// <summary>
    /// Returns a signal for the last candle in the context history, or Signal.None when nothing
    /// fires. Only two branches exist: a "shortOnly" direction string, and everything else, which
    /// trades long.
    /// </summary>
    public Signal Evaluate(StrategyContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var history = context.History;
        // Too little history returns None before any indicator is computed. Each resolver also
        // returns null on short history, which fails the condition.
        if (history.Count < _definition.RequiredBars)
        {
            return Signal.None();
        }

        // The string match is exact and case-sensitive, so any other value, including null, takes
        // the long path below.
        if (_definition.Direction == "shortOnly")
        {
            // Entry is tried whenever the position is not known to be short, including when there
            // is no position. The exit list is only consulted once a short is open.
            if (context.CurrentPosition?.IsShort != true)
            {
                // A null reason means at least one entry condition failed.
                var entryReason = BuildMatchedReason(_definition.EntryConditions, history, "Short entry");
                return entryReason is null
                    ? Signal.None()
                    : new Signal { Type = SignalType.SellShort, Reason = entryReason };
            }

            var exitReason = BuildMatchedReason(_definition.ExitConditions, history, "Short exit");
            return exitReason is null
                ? Signal.None()
                : new Signal { Type = SignalType.BuyToCover, Reason = exitReason };
        }

        // Mirrors the short branch: entry while not long (flat or short), exit conditions only
        // while long.
        if (context.CurrentPosition?.IsLong != true)
        {
            var entryReason = BuildMatchedReason(_definition.EntryConditions, history, "Entry");
            return entryReason is null
                ? Signal.None()
                : new Signal { Type = SignalType.Buy, Reason = entryReason };
        }

        var longExitReason = BuildMatchedReason(_definition.ExitConditions, history, "Exit");
        return longExitReason is null
            ? Signal.None()
            : new Signal { Type = SignalType.Sell, Reason = longExitReason };
    }

    /// <summary>
    /// All conditions must hold (logical AND). Returns null on the first failure, otherwise a
    /// reason string made of the prefix and the summaries of the matched conditions.
    /// </summary>
    private static string? BuildMatchedReason(
        IReadOnlyList<CustomStrategyCondition> conditions,
        IReadOnlyList<Candle> history,
        string prefix)
    {
        // An empty list counts as satisfied. A definition with no entry conditions therefore
        // enters on every bar where it is not already positioned.
        if (conditions.Count == 0)
        {
            return prefix + ": no explicit conditions";
        }

        var matches = new List<string>();
        foreach (var condition in conditions)
        {
            // Short-circuits: later conditions are not evaluated once one fails, so their
            // indicators are never computed.
            if (!EvaluateCondition(condition, history, out var summary))
            {
                return null;
            }

            // Blank summaries are dropped so the joined text has no empty segments.
            if (!string.IsNullOrWhiteSpace(summary))
            {
                matches.Add(summary);
            }
        }

        // At most four summaries are shown. For example, six matches give "Entry: a; b; c; d; +2
        // more".
        var visible = matches.Take(4).ToList();
        var hiddenCount = matches.Count - visible.Count;
        var suffix = hiddenCount > 0 ? $"; +{hiddenCount} more" : string.Empty;
        return prefix + ": " + string.Join("; ", visible) + suffix;
    }

    /// <summary>
    /// Handles one condition on the current bar. Comparison operators go to
    /// ComparisonOperatorEvaluator, and CrossOver/CrossUnder go to EvaluateCross. Any other
    /// operator fails with an empty summary.
    /// </summary>
    private static bool EvaluateCondition(
        CustomStrategyCondition condition,
        IReadOnlyList<Candle> history,
        out string summary)
    {
        // The out parameter must be assigned on every path. The unknown-operator arm of the switch
        // below leaves this empty value in place.
        summary = string.Empty;

        // The left side is always an indicator, while the right side may be a fixed value or an
        // indicator. Both are read at the latest bar (lookback 0).
        var leftValue = ResolveIndicator(condition.Left, history, lookbackBars: 0);
        var rightValue = ResolveOperand(condition.Right, history, lookbackBars: 0);
        // A side that cannot be computed, for example because of too little history, makes the
        // condition false. This check also runs before cross operators, so a cross needs current
        // values on both sides before its own two-bar check.
        if (!leftValue.HasValue || !rightValue.HasValue)
        {
            return false;
        }

        if (TryMapComparisonOperator(condition.Operator, out var comparisonOperator))
        {
            // Only conditions that carry an Upper operand resolve it, and otherwise a null upper
            // bound is passed on. Tolerance is forwarded unchanged.
            var upperValue = condition.Upper is null ? null : ResolveOperand(condition.Upper, history, lookbackBars: 0);
            var matched = ComparisonOperatorEvaluator.Evaluate(comparisonOperator, leftValue, rightValue, upperValue, condition.Tolerance);
            if (matched)
            {
                // The summary is built only on a match, because only matched summaries reach the
                // signal reason.
                summary = DescribeComparison(condition, leftValue.Value, rightValue.Value, upperValue);
            }
            return matched;
        }

        var matchedCross = condition.Operator switch
        {
            CustomStrategyOperator.CrossOver => EvaluateCross(condition, history, CrossDirection.Above, out summary),
            CustomStrategyOperator.CrossUnder => EvaluateCross(condition, history, CrossDirection.Below, out summary),
            _ => false
        };
        return matchedCross;
    }

    /// <summary>
    /// Compares both sides at the previous bar (lookback 1) and at the current bar (lookback 0).
    /// ComparisonOperatorEvaluator.EvaluateCross decides whether the requested crossing happened
    /// between them.
    /// </summary>
    private static bool EvaluateCross(
        CustomStrategyCondition condition,
        IReadOnlyList<Candle> history,
        CrossDirection direction,
        out string summary)
    {
        summary = string.Empty;

        // Each lookback recomputes the indicator from the start of history up to its target index,
        // so a cross costs four full indicator evaluations.
        var leftPrevious = ResolveIndicator(condition.Left, history, lookbackBars: 1);
        var leftCurrent = ResolveIndicator(condition.Left, history, lookbackBars: 0);
        var rightPrevious = ResolveOperand(condition.Right, history, lookbackBars: 1);
        var rightCurrent = ResolveOperand(condition.Right, history, lookbackBars: 0);

        // Any missing value, such as lookback 1 on a one-candle history, means no cross.
        if (!leftPrevious.HasValue || !leftCurrent.HasValue || !rightPrevious.HasValue || !rightCurrent.HasValue)
        {
            return false;
        }

        var matched = ComparisonOperatorEvaluator.EvaluateCross(
            direction,
            leftPrevious,
            leftCurrent,
            rightPrevious,
            rightCurrent);

        if (matched)
        {
            summary = DescribeCross(condition, direction, leftPrevious.Value, leftCurrent.Value, rightPrevious.Value, rightCurrent.Value);
        }

        return matched;
    }

    /// <summary>
    /// Produces text such as "RSI(14)=28.5 &lt; target=30", using the values that were actually
    /// compared.
    /// </summary>
    private static string DescribeComparison(
        CustomStrategyCondition condition,
        decimal leftValue,
        decimal rightValue,
        decimal? upperValue)
    {
        var left = DescribeIndicator(condition.Left);
        var right = DescribeOperand(condition.Right);
        var op = DescribeOperator(condition.Operator);

        // The two-bound form is used only when an upper value resolved. A Between without one
        // falls through to the generic form, where DescribeOperator prints the enum name.
        if (condition.Operator == CustomStrategyOperator.Between && upperValue.HasValue)
        {
            // Falls back to the literal "upper" only when no Upper operand exists.
            var upper = condition.Upper is null ? "upper" : DescribeOperand(condition.Upper);
            return $"{left}={FormatDecimal(leftValue)} between {right}={FormatDecimal(rightValue)} and {upper}={FormatDecimal(upperValue.Value)}";
        }

        return $"{left}={FormatDecimal(leftValue)} {op} {right}={FormatDecimal(rightValue)}";
    }

    /// <summary>
    /// Shows both bars of the cross, for example "EMA(12) crossed above EMA(26) (prev 9.8 vs 10,
    /// now 10.2 vs 10)".
    /// </summary>
    private static string DescribeCross(
        CustomStrategyCondition condition,
        CrossDirection direction,
        decimal leftPrev,
        decimal leftNow,
        decimal rightPrev,
        decimal rightNow)
    {
        var left = DescribeIndicator(condition.Left);
        var right = DescribeOperand(condition.Right);
        var verb = direction == CrossDirection.Above ? "crossed above" : "crossed below";
        return $"{left} {verb} {right} (prev {FormatDecimal(leftPrev)} vs {FormatDecimal(rightPrev)}, now {FormatDecimal(leftNow)} vs {FormatDecimal(rightNow)})";
    }

    /// <summary>
    /// Symbols for comparison operators. Between, the cross operators and any other value print
    /// their enum name.
    /// </summary>
    private static string DescribeOperator(CustomStrategyOperator op) => op switch
    {
        CustomStrategyOperator.GreaterThan => ">",
        CustomStrategyOperator.GreaterThanOrEqual => ">=",
        CustomStrategyOperator.LessThan => "<",
        CustomStrategyOperator.LessThanOrEqual => "<=",
        CustomStrategyOperator.Equal => "==",
        CustomStrategyOperator.NotEqual => "!=",
        CustomStrategyOperator.Near => "near",
        _ => op.ToString()
    };

    /// <summary>
    /// Fixed values are shown as "target" and an indicator operand with no indicator as "value".
    /// The actual numbers are added by the caller.
    /// </summary>
    private static string DescribeOperand(CustomStrategyOperand operand)
        => operand.Kind == CustomOperandKind.Value
            ? "target"
            : operand.Indicator is null
                ? "value"
                : DescribeIndicator(operand.Indicator);

    /// <summary>
    /// Builds a short label from the indicator type and the parameters that type uses. For example,
    /// a MACD with fast 12, slow 26, signal 9 and Histogram output gives "MACD.Hist(12,26,9)".
    /// Unlisted types print their enum name.
    /// </summary>
    private static string DescribeIndicator(CustomIndicator indicator)
        => indicator.Type switch
        {
            CustomIndicatorType.MA => $"MA({indicator.Period})",
            CustomIndicatorType.EMA => $"EMA({indicator.Period})",
            CustomIndicatorType.RSI => $"RSI({indicator.Period})",
            CustomIndicatorType.MACD => indicator.Output switch
            {
                CustomIndicatorOutput.Signal => $"MACD.Signal({indicator.FastPeriod},{indicator.SlowPeriod},{indicator.SignalPeriod})",
                CustomIndicatorOutput.Histogram => $"MACD.Hist({indicator.FastPeriod},{indicator.SlowPeriod},{indicator.SignalPeriod})",
                _ => $"MACD({indicator.FastPeriod},{indicator.SlowPeriod},{indicator.SignalPeriod})"
            },
            CustomIndicatorType.ATR => $"ATR({indicator.Period})",
            CustomIndicatorType.ATRPercent => $"ATRPercent({indicator.Period})",
            CustomIndicatorType.ADX => indicator.Output switch
            {
                CustomIndicatorOutput.PlusDi => $"ADX.PlusDI({indicator.Period})",
                CustomIndicatorOutput.MinusDi => $"ADX.MinusDI({indicator.Period})",
                _ => $"ADX.ADX({indicator.Period})"
            },
            CustomIndicatorType.BollingerBands => indicator.Output switch
            {
                CustomIndicatorOutput.Upper => $"BOLL.Upper({indicator.Period},{FormatDecimal(indicator.StdDev)})",
                CustomIndicatorOutput.Lower => $"BOLL.Lower({indicator.Period},{FormatDecimal(indicator.StdDev)})",
                _ => $"BOLL.Middle({indicator.Period},{FormatDecimal(indicator.StdDev)})"
            },
            CustomIndicatorType.KDJ => indicator.Output switch
            {
                CustomIndicatorOutput.D => $"KDJ.D({indicator.KPeriod},{indicator.DPeriod},{indicator.Slowing})",
                CustomIndicatorOutput.J => $"KDJ.J({indicator.KPeriod},{indicator.DPeriod},{indicator.Slowing})",
                _ => $"KDJ.K({indicator.KPeriod},{indicator.DPeriod},{indicator.Slowing})"
            },
            CustomIndicatorType.Volume => "Volume",
            CustomIndicatorType.VolumeMA => $"VolumeMA({indicator.Period})",
            CustomIndicatorType.VolumeRatio => $"VolumeRatio({indicator.Period})",
            CustomIndicatorType.Price => $"Price.{indicator.Source}",
            CustomIndicatorType.Highest => $"Highest({indicator.Period})",
            CustomIndicatorType.Lowest => $"Lowest({indicator.Period})",
            CustomIndicatorType.Change => $"Change({indicator.Period})",
            CustomIndicatorType.Return => $"Return({indicator.Period})",
            CustomIndicatorType.WMA => $"WMA({indicator.Period})",
            CustomIndicatorType.CCI => $"CCI({indicator.Period})",
            CustomIndicatorType.OBV => "OBV",
            CustomIndicatorType.MFI => $"MFI({indicator.Period})",
            CustomIndicatorType.WilliamsR => $"WilliamsR({indicator.Period})",
            _ => indicator.Type.ToString()
        };

    /// <summary>
    /// At most four decimals, trailing zeros dropped, culture-independent: 12.345678 prints as
    /// "12.3457" and 3.00 as "3".
    /// </summary>
    private static string FormatDecimal(decimal value) => value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Translates the strategy operator into the evaluator's operator. Cross operators and unknown
    /// values return false, which sends EvaluateCondition to its cross switch.
    /// </summary>
    private static bool TryMapComparisonOperator(CustomStrategyOperator source, out ComparisonOperator comparisonOperator)
    {
        switch (source)
        {
            case CustomStrategyOperator.GreaterThan:
                comparisonOperator = ComparisonOperator.GreaterThan;
                return true;
            case CustomStrategyOperator.GreaterThanOrEqual:
                comparisonOperator = ComparisonOperator.GreaterThanOrEqual;
                return true;
            case CustomStrategyOperator.LessThan:
                comparisonOperator = ComparisonOperator.LessThan;
                return true;
            case CustomStrategyOperator.LessThanOrEqual:
                comparisonOperator = ComparisonOperator.LessThanOrEqual;
                return true;
            case CustomStrategyOperator.Equal:
                comparisonOperator = ComparisonOperator.Equal;
                return true;
            case CustomStrategyOperator.NotEqual:
                comparisonOperator = ComparisonOperator.NotEqual;
                return true;
            case CustomStrategyOperator.Between:
                comparisonOperator = ComparisonOperator.Between;
                return true;
            case CustomStrategyOperator.Near:
                comparisonOperator = ComparisonOperator.Near;
                return true;
            // The out value must be assigned, but callers ignore it when false is returned.
            default:
                comparisonOperator = ComparisonOperator.GreaterThan;
                return false;
        }
    }

    /// <summary>
    /// Fixed-value operands ignore history and lookback. Indicator operands with no indicator
    /// resolve to null, which fails the condition.
    /// </summary>
    private static decimal? ResolveOperand(CustomStrategyOperand operand, IReadOnlyList<Candle> history, int lookbackBars)
        => operand.Kind == CustomOperandKind.Value
            ? operand.Value
            : operand.Indicator is null
                ? null
                : ResolveIndicator(operand.Indicator, history, lookbackBars);

    /// <summary>
    /// Central dispatcher. It maps lookback to an index from the end of history and delegates to
    /// the resolver for the type. Every resolver recomputes from the candle list with no caching.
    /// </summary>
    private static decimal? ResolveIndicator(CustomIndicator indicator, IReadOnlyList<Candle> history, int lookbackBars)
    {
        // With 20 candles and lookback 1, targetIndex is 18, the second-to-last bar. Anything
        // before index 0 yields null.
        var targetIndex = history.Count - 1 - lookbackBars;
        if (targetIndex < 0)
        {
            return null;
        }

        // Change and Return both resolve to the same percentage change. Unlisted types yield null,
        // so conditions on them never match.
        return indicator.Type switch
        {
            CustomIndicatorType.MA => ResolveSma(history, indicator.Source, indicator.Period, targetIndex),
            CustomIndicatorType.EMA => ResolveEma(history, indicator.Source, indicator.Period, targetIndex),
            CustomIndicatorType.RSI => ResolveRsi(history, indicator.Source, indicator.Period, targetIndex),
            CustomIndicatorType.MACD => ResolveMacd(history, indicator, targetIndex),
            CustomIndicatorType.ATR => ResolveAtr(history, indicator.Period, targetIndex),
            CustomIndicatorType.ATRPercent => ResolveAtrPercent(history, indicator.Period, targetIndex),
            CustomIndicatorType.ADX => ResolveAdx(history, indicator, targetIndex),
            CustomIndicatorType.BollingerBands => ResolveBollinger(history, indicator, targetIndex),
            CustomIndicatorType.KDJ => ResolveKdj(history, indicator, targetIndex),
            CustomIndicatorType.Volume => history[targetIndex].Volume,
            CustomIndicatorType.VolumeMA => ResolveVolumeMa(history, indicator.Period, targetIndex),
            CustomIndicatorType.VolumeRatio => ResolveVolumeRatio(history, indicator.Period, targetIndex),
            CustomIndicatorType.Price => ReadSource(history[targetIndex], indicator.Source),
            CustomIndicatorType.Highest => ResolveHighest(history, indicator.Source, indicator.Period, targetIndex),
            CustomIndicatorType.Lowest => ResolveLowest(history, indicator.Source, indicator.Period, targetIndex),
            CustomIndicatorType.Change => ResolveReturn(history, indicator.Source, indicator.Period, targetIndex),
            CustomIndicatorType.Return => ResolveReturn(history, indicator.Source, indicator.Period, targetIndex),
            CustomIndicatorType.WMA => ResolveWma(history, indicator.Source, indicator.Period, targetIndex),
            CustomIndicatorType.CCI => ResolveCci(history, indicator.Period, targetIndex),
            CustomIndicatorType.OBV => ResolveObv(history, targetIndex),
            CustomIndicatorType.MFI => ResolveMfi(history, indicator.Period, targetIndex),
            CustomIndicatorType.WilliamsR => ResolveWilliamsR(history, indicator.Period, targetIndex),
            _ => null
        };
    }

    /// <summary>
    /// Simple moving average of the source over the period bars ending at targetIndex.
    /// </summary>
    private static decimal? ResolveSma(IReadOnlyList<Candle> history, CustomPriceSource source, int period, int targetIndex)
    {
        // Needs a full window. With period 3, targetIndex must be at least 2, and targetIndex 5
        // averages indexes 3, 4 and 5.
        if (period < 1 || targetIndex + 1 < period)
        {
            return null;
        }

        var sum = 0m;
        // Window start is targetIndex - period + 1, which the guard keeps at zero or above.
        for (var index = targetIndex - period + 1; index <= targetIndex; index++)
        {
            sum += ReadSource(history[index], source);
        }

        return sum / period;
    }

    /// <summary>
    /// Exponential moving average, always started from the first candle. The result for a target
    /// depends on the whole history before it, not only the last period bars.
    /// </summary>
    private static decimal? ResolveEma(IReadOnlyList<Candle> history, CustomPriceSource source, int period, int targetIndex)
    {
        if (period < 1 || targetIndex + 1 < period)
        {
            return null;
        }

        // Seeds with the SMA of the first period bars, indexes 0 to period - 1.
        var seed = ResolveSma(history, source, period, period - 1);
        if (!seed.HasValue)
        {
            return null;
        }

        var ema = seed.Value;
        // Smoothing factor 2 / (period + 1). For period 9 that is 0.2, so each new close moves the
        // EMA by 20% of its distance from the previous EMA.
        var alpha = 2m / (period + 1);
        for (var index = period; index <= targetIndex; index++)
        {
            ema = (ReadSource(history[index], source) - ema) * alpha + ema;
        }

        return ema;
    }

    /// <summary>
    /// Wilder-style relative strength index on the chosen source, always computed from the start of
    /// history.
    /// </summary>
    private static decimal? ResolveRsi(IReadOnlyList<Candle> history, CustomPriceSource source, int period, int targetIndex)
    {
        // Needs period price changes, meaning period + 1 candles. With period 14 the first value
        // is at targetIndex 14.
        if (period < 1 || targetIndex < period)
        {
            return null;
        }

        var gains = 0m;
        var losses = 0m;

        // Seed averages use the first period changes, indexes 1 through period, each against its
        // previous candle.
        for (var index = 1; index <= period; index++)
        {
            var delta = ReadSource(history[index], source) - ReadSource(history[index - 1], source);
            if (delta >= 0)
            {
                gains += delta;
            }
            else
            {
                losses -= delta;
            }
        }

        var averageGain = gains / period;
        var averageLoss = losses / period;

        // After the seed, each new change is blended as (previous × (period - 1) + current) /
        // period.
        for (var index = period + 1; index <= targetIndex; index++)
        {
            var delta = ReadSource(history[index], source) - ReadSource(history[index - 1], source);
            var gain = delta > 0 ? delta : 0m;
            var loss = delta < 0 ? -delta : 0m;

            averageGain = (averageGain * (period - 1) + gain) / period;
            averageLoss = (averageLoss * (period - 1) + loss) / period;
        }

        // No average loss returns 100. This includes a fully flat series where the average gain is
        // also zero.
        if (averageLoss == 0)
        {
            return 100m;
        }

        // For example, an average gain of 2 and an average loss of 1 give RS = 2 and RSI = 100 -
        // 100/3 ≈ 66.67.
        var relativeStrength = averageGain / averageLoss;
        return 100m - (100m / (1m + relativeStrength));
    }

    /// <summary>
    /// MACD line is fast EMA minus slow EMA. The signal line is an EMA of that line, and the
    /// histogram is MACD minus signal. Output selects which of the three is returned.
    /// </summary>
    private static decimal? ResolveMacd(IReadOnlyList<Candle> history, CustomIndicator indicator, int targetIndex)
    {
        // Requires at least SlowPeriod + SignalPeriod candles up to the target. With 26 and 9 that
        // means targetIndex 34 or later.
        if (targetIndex + 1 < indicator.SlowPeriod + indicator.SignalPeriod)
        {
            return null;
        }

        // Builds the MACD line over the entire history, not just up to targetIndex. Each entry
        // reruns two full EMAs, so cost grows roughly with the square of the history length.
        // Entries are null where either EMA is not yet available.
        var macdLine = new List<decimal?>(history.Count);
        for (var index = 0; index < history.Count; index++)
        {
            var fast = ResolveEma(history, indicator.Source, indicator.FastPeriod, index);
            var slow = ResolveEma(history, indicator.Source, indicator.SlowPeriod, index);
            macdLine.Add(fast.HasValue && slow.HasValue ? fast.Value - slow.Value : null);
        }

        // The signal EMA skips the leading null MACD entries and ignores entries after
        // targetIndex.
        var signalLine = ResolveEmaFromSeries(macdLine, indicator.SignalPeriod, targetIndex);
        var macdValue = macdLine[targetIndex];
        // Covers a MACD line that is undefined at the target, for example when the fast or slow
        // period is below 1.
        if (!macdValue.HasValue)
        {
            return null;
        }

        // The histogram needs a signal value. Otherwise it is null.
        return indicator.Output switch
        {
            CustomIndicatorOutput.Signal => signalLine,
            CustomIndicatorOutput.Histogram => signalLine.HasValue ? macdValue.Value - signalLine.Value : null,
            _ => macdValue
        };
    }

    /// <summary>
    /// EMA over a series with gaps. Only non-null values at or before targetIndex count, and they
    /// are taken in order as if contiguous.
    /// </summary>
    private static decimal? ResolveEmaFromSeries(IReadOnlyList<decimal?> values, int period, int targetIndex)
    {
        var filtered = values
            .Select((value, index) => new { value, index })
            .Where(item => item.value.HasValue && item.index <= targetIndex)
            .ToList();

        if (period < 1 || filtered.Count < period)
        {
            return null;
        }

        // Seeds with the plain average of the first period usable values, then applies the same
        // alpha smoothing as ResolveEma.
        var ema = filtered.Take(period).Select(item => item.value!.Value).Sum() / period;
        var alpha = 2m / (period + 1);

        foreach (var item in filtered.Skip(period))
        {
            ema = (item.value!.Value - ema) * alpha + ema;
        }

        return ema;
    }

    /// <summary>
    /// Average true range, using Wilder smoothing over true ranges from index 1 to targetIndex.
    /// </summary>
    private static decimal? ResolveAtr(IReadOnlyList<Candle> history, int period, int targetIndex)
    {
        // Each true range needs a previous close, so period ranges require targetIndex of at least
        // period.
        if (period < 1 || targetIndex < period)
        {
            return null;
        }

        var trSeries = new List<decimal>();
        for (var index = 1; index <= targetIndex; index++)
        {
            var current = history[index];
            var prevClose = history[index - 1].Close;
            // True range is the largest of high - low, |high - prevClose| and |low - prevClose|.
            // With high 12, low 10 and prevClose 13 it is max(2, 1, 3) = 3.
            var tr = Math.Max(
                current.High - current.Low,
                Math.Max(Math.Abs(current.High - prevClose), Math.Abs(current.Low - prevClose)));
            trSeries.Add(tr);
        }

        if (trSeries.Count < period)
        {
            return null;
        }

        // Seed is the plain mean of the first period ranges. Each later range then enters as (atr
        // × (period - 1) + tr) / period.
        var atr = trSeries.Take(period).Average();
        for (var index = period; index < trSeries.Count; index++)
        {
            atr = ((atr * (period - 1)) + trSeries[index]) / period;
        }

        return atr;
    }

    /// <summary>
    /// ATR as a percentage of the target bar's close. For example, ATR 2 on a close of 50 gives 4.
    /// </summary>
    private static decimal? ResolveAtrPercent(IReadOnlyList<Candle> history, int period, int targetIndex)
    {
        var atr = ResolveAtr(history, period, targetIndex);
        // A close of zero or below, or a missing ATR, yields null instead of dividing.
        var close = targetIndex >= 0 && targetIndex < history.Count ? history[targetIndex].Close : 0m;
        return atr.HasValue && close > 0 ? (atr.Value / close) * 100m : null;
    }

    /// <summary>
    /// Wilder's directional movement system. It returns ADX, +DI or -DI according to Output, and
    /// every value is the one reached at targetIndex.
    /// </summary>
    private static decimal? ResolveAdx(IReadOnlyList<Candle> history, CustomIndicator indicator, int targetIndex)
    {
        // A period below 1 is treated as 1 here, unlike the other resolvers, which return null.
        var period = Math.Max(1, indicator.Period);
        // Needs more than two periods of bars: one period to seed the smoothed sums and one to
        // seed ADX from DX values. With period 14, targetIndex must exceed 28.
        if (targetIndex <= period * 2)
        {
            return null;
        }

        // Each list has one entry per candle from index 1 to targetIndex, so list position k
        // refers to candle k + 1.
        var trueRange = new List<decimal>(targetIndex);
        var plusDm = new List<decimal>(targetIndex);
        var minusDm = new List<decimal>(targetIndex);

        for (var index = 1; index <= targetIndex; index++)
        {
            var current = history[index];
            var previous = history[index - 1];
            var upMove = current.High - previous.High;
            var downMove = previous.Low - current.Low;

            trueRange.Add(Math.Max(current.High - current.Low, Math.Max(Math.Abs(current.High - previous.Close), Math.Abs(current.Low - previous.Close))));
            // Only the larger positive move counts. An up move of 3 against a down move of 1 gives
            // +DM 3 and -DM 0, and equal moves give 0 for both.
            plusDm.Add(upMove > downMove && upMove > 0 ? upMove : 0m);
            minusDm.Add(downMove > upMove && downMove > 0 ? downMove : 0m);
        }

        if (trueRange.Count < period * 2)
        {
            return null;
        }

        // Smoothed values start as plain sums of the first period entries, not averages. The DI
        // ratios below are unaffected because both sums share that scale.
        var trSmoothed = trueRange.Take(period).Sum();
        var plusDmSmoothed = plusDm.Take(period).Sum();
        var minusDmSmoothed = minusDm.Take(period).Sum();
        var dxSeries = new List<decimal>();
        decimal plusDi = 0m;
        decimal minusDi = 0m;

        for (var index = period; index < trueRange.Count; index++)
        {
            // Wilder running sum: drop one period's share and add the new raw value.
            trSmoothed = trSmoothed - (trSmoothed / period) + trueRange[index];
            plusDmSmoothed = plusDmSmoothed - (plusDmSmoothed / period) + plusDm[index];
            minusDmSmoothed = minusDmSmoothed - (minusDmSmoothed / period) + minusDm[index];

            // A zero true-range sum, such as on a run of identical candles, records DX 0 and zero
            // DIs instead of dividing.
            if (trSmoothed <= 0)
            {
                plusDi = 0m;
                minusDi = 0m;
                dxSeries.Add(0m);
                continue;
            }

            plusDi = (plusDmSmoothed / trSmoothed) * 100m;
            minusDi = (minusDmSmoothed / trSmoothed) * 100m;
            var diSum = plusDi + minusDi;
            // DX = |+DI - -DI| / (+DI + -DI) × 100. For example, +DI 30 and -DI 10 give 50.
            dxSeries.Add(diSum <= 0m ? 0m : Math.Abs(plusDi - minusDi) / diSum * 100m);
        }

        if (dxSeries.Count < period)
        {
            return null;
        }

        // ADX is seeded with the mean of the first period DX values, then Wilder-smoothed through
        // the rest.
        var adx = dxSeries.Take(period).Average();
        for (var index = period; index < dxSeries.Count; index++)
        {
            adx = ((adx * (period - 1)) + dxSeries[index]) / period;
        }

        // plusDi and minusDi hold the values from the last loop pass, which is the target bar.
        return indicator.Output switch
        {
            CustomIndicatorOutput.PlusDi => plusDi,
            CustomIndicatorOutput.MinusDi => minusDi,
            _ => adx
        };
    }

    /// <summary>
    /// Bollinger band over the period bars ending at targetIndex. Output chooses the upper, lower
    /// or middle band.
    /// </summary>
    private static decimal? ResolveBollinger(IReadOnlyList<Candle> history, CustomIndicator indicator, int targetIndex)
    {
        if (indicator.Period < 1 || targetIndex + 1 < indicator.Period)
        {
            return null;
        }

        var sample = new List<decimal>();
        for (var index = targetIndex - indicator.Period + 1; index <= targetIndex; index++)
        {
            sample.Add(ReadSource(history[index], indicator.Source));
        }

        // The middle band is the simple mean of the window.
        var middle = sample.Average();
        // Population variance, divided by the sample count. It is computed in double, so the band
        // edges carry floating-point rounding.
        var variance = sample.Sum(value => Math.Pow((double)(value - middle), 2)) / sample.Count;
        // StdDev scales the deviation. For values 1, 2, 3 the mean is 2 and the deviation ≈
        // 0.8165, so with StdDev 2 the upper band ≈ 3.633.
        var sigma = (decimal)Math.Sqrt(variance) * indicator.StdDev;

        return indicator.Output switch
        {
            CustomIndicatorOutput.Upper => middle + sigma,
            CustomIndicatorOutput.Lower => middle - sigma,
            _ => middle
        };
    }

    /// <summary>
    /// KDJ stochastic, returning K, D or J according to Output. The state is rebuilt from the first
    /// full KPeriod window on every call.
    /// </summary>
    private static decimal? ResolveKdj(IReadOnlyList<Candle> history, CustomIndicator indicator, int targetIndex)
    {
        if (indicator.KPeriod < 1 || targetIndex + 1 < indicator.KPeriod)
        {
            return null;
        }

        // K and D both start at 50 before the first window is processed.
        var kValue = 50m;
        var dValue = 50m;

        // Walks each full window up to the target. The high and low scans make the cost roughly
        // bars × KPeriod.
        for (var index = indicator.KPeriod - 1; index <= targetIndex; index++)
        {
            var highest = history.Skip(index - indicator.KPeriod + 1).Take(indicator.KPeriod).Max(candle => candle.High);
            var lowest = history.Skip(index - indicator.KPeriod + 1).Take(indicator.KPeriod).Min(candle => candle.Low);
            // A window with no range reads as the neutral 50.
            var rsv = highest == lowest
                ? 50m
                : ((history[index].Close - lowest) / (highest - lowest)) * 100m;

            // Slowing and DPeriod serve as smoothing denominators. With Slowing 3, a previous K of
            // 50 and an RSV of 80, K = (2 × 50 + 80) / 3 = 60, and with DPeriod 3 D becomes (2 ×
            // 50 + 60) / 3 ≈ 53.33.
            kValue = ((indicator.Slowing - 1) * kValue + rsv) / indicator.Slowing;
            dValue = ((indicator.DPeriod - 1) * dValue + kValue) / indicator.DPeriod;
        }

        // J = 3K - 2D can move outside 0 to 100. With K 60 and D 53.33 it is about 73.33.
        var jValue = 3m * kValue - 2m * dValue;
        return indicator.Output switch
        {
            CustomIndicatorOutput.D => dValue,
            CustomIndicatorOutput.J => jValue,
            _ => kValue
        };
    }

    /// <summary>
    /// Simple average of volume over the period bars ending at targetIndex, with the same
    /// full-window rule as ResolveSma.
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
    /// Current bar volume divided by its own volume average, which includes that bar. A volume of
    /// 300 against an average of 200 gives 1.5.
    /// </summary>
    private static decimal? ResolveVolumeRatio(IReadOnlyList<Candle> history, int period, int targetIndex)
    {
        var volumeMa = ResolveVolumeMa(history, period, targetIndex);
        // A missing or zero average yields null instead of dividing.
        return volumeMa is > 0 ? history[targetIndex].Volume / volumeMa.Value : null;
    }

    /// <summary>
    /// Largest source value in the window ending at targetIndex, the target bar included.
    /// </summary>
    private static decimal? ResolveHighest(IReadOnlyList<Candle> history, CustomPriceSource source, int period, int targetIndex)
    {
        if (period < 1 || targetIndex + 1 < period)
        {
            return null;
        }

        return history.Skip(targetIndex - period + 1).Take(period).Max(candle => ReadSource(candle, source));
    }

    /// <summary>
    /// Smallest source value in the window ending at targetIndex, the target bar included.
    /// </summary>
    private static decimal? ResolveLowest(IReadOnlyList<Candle> history, CustomPriceSource source, int period, int targetIndex)
    {
        if (period < 1 || targetIndex + 1 < period)
        {
            return null;
        }

        return history.Skip(targetIndex - period + 1).Take(period).Min(candle => ReadSource(candle, source));
    }

    /// <summary>
    /// Percentage change from the bar period steps back to the target bar. A base of 50 and a
    /// current value of 55 give 10.
    /// </summary>
    private static decimal? ResolveReturn(IReadOnlyList<Candle> history, CustomPriceSource source, int period, int targetIndex)
    {
        if (period < 1 || targetIndex < period)
        {
            return null;
        }

        // Needs targetIndex of at least period so the base index is valid. A zero base price
        // yields null.
        var basePrice = ReadSource(history[targetIndex - period], source);
        if (basePrice == 0)
        {
            return null;
        }

        return ((ReadSource(history[targetIndex], source) - basePrice) / basePrice) * 100m;
    }

    /// <summary>
    /// Linearly weighted average. The oldest bar in the window gets weight 1 and the target bar
    /// gets weight period.
    /// </summary>
    private static decimal? ResolveWma(IReadOnlyList<Candle> history, CustomPriceSource source, int period, int targetIndex)
    {
        if (period < 1 || targetIndex + 1 < period)
        {
            return null;
        }

        // Weight sum = 1 + 2 + ... + period
        var weightSum = period * (period + 1) / 2;
        // With period 3 and values 10, 11, 12, the weights 1/6, 2/6 and 3/6 give (10 + 22 + 36) /
        // 6 ≈ 11.33.
        var weightedSum = 0m;
        var weight = 1;
        for (var index = targetIndex - period + 1; index <= targetIndex; index++)
        {
            // The weight is cast to decimal before dividing. An int division would make every
            // weight below weightSum zero.
            weightedSum += ReadSource(history[index], source) * ((decimal)weight / weightSum);
            weight++;
        }
        return weightedSum;
    }

    /// <summary>
    /// Commodity channel index on typical price (high + low + close) / 3 over the period bars
    /// ending at targetIndex.
    /// </summary>
    private static decimal? ResolveCci(IReadOnlyList<Candle> history, int period, int targetIndex)
    {
        if (period < 1 || targetIndex + 1 < period)
        {
            return null;
        }

        // Collect typical prices for the period
        var typicalPrices = new decimal[period];
        // Index 0 of the array holds the oldest bar in the window, and index period - 1 holds the
        // target bar.
        for (var i = 0; i < period; i++)
        {
            var candle = history[targetIndex - period + 1 + i];
            typicalPrices[i] = (candle.High + candle.Low + candle.Close) / 3m;
        }
        var sma = typicalPrices.Average();

        // Mean deviation
        var meanDeviation = 0m;
        for (var i = 0; i < period; i++)
        {
            meanDeviation += Math.Abs(typicalPrices[i] - sma);
        }
        meanDeviation /= period;

        // A window of identical typical prices returns 0 instead of dividing by zero.
        if (meanDeviation == 0m) return 0m;

        // 0.015 is the usual CCI scaling constant. The target bar's distance from the mean is
        // divided by 0.015 × mean deviation.
        return (typicalPrices[period - 1] - sma) / (0.015m * meanDeviation);
    }

    /// <summary>
    /// On-balance volume accumulated from the first candle, so its level depends on where the
    /// history starts. Crosses and comparisons against other OBV values are affected less by this
    /// than fixed thresholds.
    /// </summary>
    private static decimal? ResolveObv(IReadOnlyList<Candle> history, int targetIndex)
    {
        // The first candle contributes nothing, and a target of index 0 returns 0.
        if (targetIndex < 0 || history.Count == 0) return null;

        // OBV is cumulative, so compute from the beginning up to targetIndex
        var obv = 0m;
        // Up closes add the bar's volume and down closes subtract it.
        for (var i = 1; i <= targetIndex; i++)
        {
            var currentCandle = history[i];
            var prevCandle = history[i - 1];
            if (currentCandle.Close > prevCandle.Close)
            {
                obv += currentCandle.Volume;
            }
            else if (currentCandle.Close < prevCandle.Close)
            {
                obv -= currentCandle.Volume;
            }
            // If equal, OBV stays unchanged
        }
        return obv;
    }

    /// <summary>
    /// Money flow index over period bars, each compared with the bar before it. That needs
    /// targetIndex of at least period so index i - 1 stays valid.
    /// </summary>
    private static decimal? ResolveMfi(IReadOnlyList<Candle> history, int period, int targetIndex)
    {
        if (period < 1 || targetIndex < period)
        {
            return null;
        }

        // Flows are summed in double, so results carry floating-point rounding.
        var positiveFlow = 0d;
        var negativeFlow = 0d;

        // Bars whose typical price is unchanged from the previous bar count toward neither flow.
        for (var i = targetIndex - period + 1; i <= targetIndex; i++)
        {
            var currentCandle = history[i];
            var prevCandle = history[i - 1];

            var typicalPrice = (double)(currentCandle.High + currentCandle.Low + currentCandle.Close) / 3d;
            var prevTypicalPrice = (double)(prevCandle.High + prevCandle.Low + prevCandle.Close) / 3d;
            var rawMoneyFlow = typicalPrice * (double)currentCandle.Volume;

            if (typicalPrice > prevTypicalPrice)
            {
                positiveFlow += rawMoneyFlow;
            }
            else if (typicalPrice < prevTypicalPrice)
            {
                negativeFlow += rawMoneyFlow;
            }
        }

        // With no negative flow, the result is 100 if any positive flow exists and the neutral 50
        // otherwise.
        if (negativeFlow == 0)
        {
            return positiveFlow > 0 ? 100m : 50m;
        }

        // For example, a positive flow of 3000 against a negative flow of 1000 gives a ratio of 3
        // and MFI = 100 - 100/4 = 75.
        var moneyFlowRatio = (decimal)(positiveFlow / negativeFlow);
        return 100m - (100m / (1m + moneyFlowRatio));
    }

    /// <summary>
    /// Williams %R over the period bars ending at targetIndex, ranging from -100 (close at the low)
    /// to 0 (close at the high).
    /// </summary>
    private static decimal? ResolveWilliamsR(IReadOnlyList<Candle> history, int period, int targetIndex)
    {
        if (period < 1 || targetIndex + 1 < period)
        {
            return null;
        }

        // The scan starts from the oldest bar in the window and extends through the target bar.
        var highestHigh = history[targetIndex - period + 1].High;
        var lowestLow = history[targetIndex - period + 1].Low;

        for (var i = targetIndex - period + 2; i <= targetIndex; i++)
        {
            if (history[i].High > highestHigh) highestHigh = history[i].High;
            if (history[i].Low < lowestLow) lowestLow = history[i].Low;
        }

        // A window with no range returns 0 instead of dividing.
        if (highestHigh == lowestLow)
        {
            return 0m;
        }

        var close = history[targetIndex].Close;
        // With a high of 20, a low of 10 and a close of 12: (20 - 12) / 10 × -100 = -80.
        return (highestHigh - close) / (highestHigh - lowestLow) * -100m;
    }

    /// <summary>
    /// Maps the configured price source to a candle field. Any source other than Open, High or Low
    /// reads the close.
    /// </summary>
    private static decimal ReadSource(Candle candle, CustomPriceSource source) => source switch
    {
        CustomPriceSource.Open => candle.Open,
        CustomPriceSource.High => candle.High,
        CustomPriceSource.Low => candle.Low,
        _ => candle.Close
    };
}
