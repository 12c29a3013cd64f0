/*
 * Checks indicator parameters and strategy settings, returning readable error strings instead of
 * throwing; an empty list means nothing was flagged. Condition trees are walked recursively.
 * Groups and occurrence wrappers descend into their children, comparison and cross nodes pass
 * their operands to a per-indicator check, and only indicator operands are inspected. Each
 * settings object is first passed through its own Normalize method, and the returned value is what
 * gets checked, so messages show post-normalization numbers. ValidateAll concatenates every
 * per-section list in a fixed order and skips null inputs; hard limits and "unusually large"
 * warnings land in the same list.
 */
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;
using Dalnono.Domain.Risk;

namespace Dalnono.Domain.Validation;

/// <summary>
/// Validates indicator parameters and strategy configurations
/// BEFORE they reach the backtest engine.
/// </summary>
public static class StrategyParameterValidator
{
    /// <summary>
    /// Validates all indicator value nodes in a condition tree. Returns errors list (empty = valid).
    /// </summary>
    public static IReadOnlyList<string> ValidateIndicators(ConditionNodeAst condition)
    {
        // One list is shared by every recursive call, so errors from all branches collect in
        // depth-first tree order.
        var errors = new List<string>();
        ValidateIndicatorsRecursive(condition, errors);
        return errors;
    }

    /// <summary>
    /// A node that matches no case below, including null, adds no errors and is not descended into.
    /// </summary>
    private static void ValidateIndicatorsRecursive(ConditionNodeAst node, List<string> errors)
    {
        switch (node)
        {
            case ConditionGroupAst group:
                // Nested groups recurse to any depth, and every child is visited even after
                // earlier children produced errors.
                foreach (var child in group.Conditions)
                    ValidateIndicatorsRecursive(child, errors);
                break;
            case ComparisonConditionAst comparison:
                ValidateValueNode(comparison.Left, errors);
                ValidateValueNode(comparison.Right, errors);
                // Upper is optional and is validated only when present; Left and Right are always
                // passed on.
                if (comparison.Upper != null)
                    ValidateValueNode(comparison.Upper, errors);
                break;
            case CrossConditionAst cross:
                ValidateValueNode(cross.Left, errors);
                ValidateValueNode(cross.Right, errors);
                break;
            case OccurrenceConditionAst occurrence:
                // Each count rule is checked on its own. For example, LookbackBars=3 with
                // MinOccurrences=5 fires only the third rule, while 0 and 0 fire the first two but
                // not the third, because 0 > 0 is false.
                if (occurrence.LookbackBars < 1)
                    errors.Add($"Occurrence LookbackBars={occurrence.LookbackBars} must be >= 1.");
                if (occurrence.MinOccurrences < 1)
                    errors.Add($"Occurrence MinOccurrences={occurrence.MinOccurrences} must be >= 1.");
                if (occurrence.MinOccurrences > occurrence.LookbackBars)
                    errors.Add($"Occurrence MinOccurrences={occurrence.MinOccurrences} > LookbackBars={occurrence.LookbackBars}.");
                // The wrapped condition is still validated when the counts above are invalid, so a
                // single call reports every problem.
                ValidateIndicatorsRecursive(occurrence.Condition, errors);
                break;
        }
    }

    private static void ValidateValueNode(ValueNodeAst node, List<string> errors)
    {
        // Operands that are not indicators pass with no checks.
        if (node is IndicatorValueAst ind)
            ValidateSingleIndicator(ind, errors);
    }

    /// <summary>
    /// Validates a single IndicatorValueAst.
    /// </summary>
    public static IReadOnlyList<string> ValidateSingleIndicator(IndicatorValueAst ind)
    {
        // Public overload for checking one indicator outside a condition tree; it builds a fresh
        // list and fills it through the private overload.
        var errors = new List<string>();
        ValidateSingleIndicator(ind, errors);
        return errors;
    }

    private static void ValidateSingleIndicator(IndicatorValueAst ind, List<string> errors)
    {
        // The prefix uses the enum member name, so each message can be traced back to its
        // indicator kind.
        var context = $"[{ind.Indicator}]";
        var period = ind.Period;

        // Kinds not listed here, such as Macd, BollingerBands, Kdj and AverageDirectionalIndex,
        // get no check from this switch; their rules are in the if blocks below. Supertrend is
        // checked both here and below.
        switch (ind.Indicator)
        {
            case IndicatorKind.MovingAverage:
            case IndicatorKind.RelativeStrengthIndex:
            case IndicatorKind.ExponentialMovingAverage:
            case IndicatorKind.AverageTrueRange:
            case IndicatorKind.VolumeMovingAverage:
            case IndicatorKind.Highest:
            case IndicatorKind.Lowest:
            case IndicatorKind.Change:
            case IndicatorKind.Return:
            case IndicatorKind.AverageTrueRangePercent:
            case IndicatorKind.VolumeRatio:
            case IndicatorKind.Supertrend:
            case IndicatorKind.WeightedMovingAverage:
            case IndicatorKind.CommodityChannelIndex:
            case IndicatorKind.MoneyFlowIndex:
            case IndicatorKind.WilliamsR:
                // These kinds need only a single window length; zero or a negative period is
                // rejected.
                if (period < 1) errors.Add($"{context} Period={period} must be >= 1.");
                break;

            case IndicatorKind.ParabolicSar:
                // Every SAR value is optional, and a null value skips its checks. The "unusually
                // large" bounds still add an entry to the same error list.
                if (ind.SarAcceleration.HasValue && ind.SarAcceleration.Value <= 0)
                    errors.Add($"{context} SarAcceleration={ind.SarAcceleration} must be > 0.");
                if (ind.SarAcceleration.HasValue && ind.SarAcceleration.Value > 0.10m)
                    errors.Add($"{context} SarAcceleration={ind.SarAcceleration} is unusually large (typical: 0.01–0.02).");
                if (ind.SarAccelerationStep.HasValue && ind.SarAccelerationStep.Value <= 0)
                    errors.Add($"{context} SarAccelerationStep={ind.SarAccelerationStep} must be > 0.");
                if (ind.SarAccelerationMax.HasValue && ind.SarAccelerationMax.Value <= 0)
                    errors.Add($"{context} SarAccelerationMax={ind.SarAccelerationMax} must be > 0.");
                if (ind.SarAccelerationMax.HasValue && ind.SarAccelerationMax.Value > 0.50m)
                    errors.Add($"{context} SarAccelerationMax={ind.SarAccelerationMax} is unusually large (typical: 0.10–0.20).");
                // The ordering rule runs only when both values are positive, so a value already
                // flagged as non-positive does not also produce an ordering message. For example,
                // 0.2 and 0.2 fail because the test is >=.
                if (ind.SarAcceleration.HasValue && ind.SarAcceleration.Value > 0 &&
                    ind.SarAccelerationMax.HasValue && ind.SarAccelerationMax.Value > 0 &&
                    ind.SarAcceleration.Value >= ind.SarAccelerationMax.Value)
                    errors.Add($"{context} SarAcceleration={ind.SarAcceleration} must be < SarAccelerationMax={ind.SarAccelerationMax}.");
                break;

            case IndicatorKind.Ichimoku:
            {
                var tenkan = period;
                // Missing Kijun and Senkou B periods default to 26 and 52, so only Period has to
                // be set. Period=9 passes (9 < 26 < 52), but Period=30 fails the Tenkan < Kijun
                // rule.
                var kijun = ind.FastPeriod ?? 26;
                var senkouB = ind.SlowPeriod ?? 52;
                if (tenkan < 1) errors.Add($"{context} Period (Tenkan-sen)={tenkan} must be >= 1.");
                if (kijun < 1) errors.Add($"{context} FastPeriod (Kijun-sen)={kijun} must be >= 1.");
                if (senkouB < 1) errors.Add($"{context} SlowPeriod (Senkou B)={senkouB} must be >= 1.");
                if (tenkan >= kijun) errors.Add($"{context} Tenkan-sen={tenkan} must be < Kijun-sen={kijun}.");
                if (kijun >= senkouB) errors.Add($"{context} Kijun-sen={kijun} must be < Senkou B={senkouB}.");
                break;
            }

            case IndicatorKind.StochRsi:
            {
                var rsiPeriod = period;
                // A missing stochastic window defaults to 14, so only the RSI period can be left
                // invalid by omission.
                var stochPeriod = ind.FastPeriod ?? 14;
                if (rsiPeriod < 1) errors.Add($"{context} Period (RSI)={rsiPeriod} must be >= 1.");
                if (stochPeriod < 1) errors.Add($"{context} FastPeriod (Stoch)={stochPeriod} must be >= 1.");
                break;
            }

            case IndicatorKind.Kama:
                // KAMA's window must be at least 2, one more than the general minimum used above.
                if (period < 2) errors.Add($"{context} Period (ER window)={period} must be >= 2 for KAMA.");
                break;

            // VWAP takes no parameters to check, so it has an empty case.
            case IndicatorKind.Vwap:
                break;
        }

        // MACD-specific: needs Fast, Slow, Signal
        if (ind.Indicator == IndicatorKind.Macd)
        {
            // Unlike Ichimoku, missing MACD periods become 0 rather than a default, so each
            // missing period is reported. Fast=26 with slow=12 fails the ordering rule, and the
            // rule is skipped when either period is non-positive.
            var fast = ind.FastPeriod ?? 0;
            var slow = ind.SlowPeriod ?? 0;
            var signal = ind.SignalPeriod ?? 0;
            if (fast < 1) errors.Add($"{context} FastPeriod={fast} must be >= 1.");
            if (slow < 1) errors.Add($"{context} SlowPeriod={slow} must be >= 1.");
            if (signal < 1) errors.Add($"{context} SignalPeriod={signal} must be >= 1.");
            if (fast > 0 && slow > 0 && fast >= slow)
                errors.Add($"{context} FastPeriod={fast} must be < SlowPeriod={slow}.");
        }

        // BollingerBands-specific: needs positive StdDev
        if (ind.Indicator == IndicatorKind.BollingerBands)
        {
            // The period minimum is 2, not 1, and StdDev has no default: a missing value is an
            // error.
            if (period < 2) errors.Add($"{context} Period={period} must be >= 2.");
            if (!ind.StdDev.HasValue || ind.StdDev.Value <= 0)
                errors.Add($"{context} StdDev must be > 0 (got {ind.StdDev?.ToString() ?? "null"}).");
            if (ind.StdDev.HasValue && ind.StdDev.Value > 5)
                errors.Add($"{context} StdDev={ind.StdDev} is unusually large (typical: 1.5–3.0).");
        }

        // Supertrend: StdDev acts as Multiplier (must be > 0)
        if (ind.Indicator == IndicatorKind.Supertrend)
        {
            // Supertrend reuses the StdDev field as its multiplier, which is a separate check from
            // the period rule in the switch above.
            var mult = ind.StdDev;
            if (!mult.HasValue || mult.Value <= 0)
                errors.Add($"{context} Multiplier (StdDev) must be > 0 for Supertrend (got {mult?.ToString() ?? "null"}).");
            if (mult.HasValue && mult.Value > 10)
                errors.Add($"{context} Multiplier={mult} is unusually large for Supertrend (typical: 2.0–4.0).");
        }

        // KDJ: KPeriod, DPeriod, Slowing
        if (ind.Indicator == IndicatorKind.Kdj)
        {
            // Missing KDJ values become 0, so each of the three must be set explicitly.
            var kp = ind.KPeriod ?? 0;
            var dp = ind.DPeriod ?? 0;
            var sl = ind.Slowing ?? 0;
            if (kp < 1) errors.Add($"{context} KPeriod={kp} must be >= 1.");
            if (dp < 1) errors.Add($"{context} DPeriod={dp} must be >= 1.");
            if (sl < 1) errors.Add($"{context} Slowing={sl} must be >= 1.");
        }

        // ADX needs at least 2 bars for meaningful computation
        if (ind.Indicator == IndicatorKind.AverageDirectionalIndex && period < 2)
            errors.Add($"{context} Period={period} must be >= 2 (ADX needs 2*period bars).");

        // Output field validation for multi-output indicators
        if (ind.Output != null)
        {
            // Only these six kinds restrict Output; every other kind maps to null and accepts any
            // Output string.
            var validOutputs = ind.Indicator switch
            {
                IndicatorKind.Macd => new[] { "macd", "signal", "histogram" },
                IndicatorKind.BollingerBands => new[] { "upper", "upperband", "lower", "lowerband", "middle" },
                IndicatorKind.Kdj => new[] { "k", "d", "j" },
                IndicatorKind.AverageDirectionalIndex => new[] { "adx", "plusdi", "plus", "+di", "minusdi", "minus", "-di" },
                IndicatorKind.Ichimoku => new[] { "tenkan", "tenkansen", "conversion", "kijun", "kijunsen", "base", "senkoua", "spana", "leadinga", "senkoub", "spanb", "leadingb", "chikou", "chikouspan" },
                IndicatorKind.StochRsi => new[] { "k", "d" },
                _ => null
            };
            // Output is trimmed and lowercased before the lookup, so " Signal " matches "signal".
            // Entries in the lists must therefore stay lowercase, while the message echoes the raw
            // Output.
            if (validOutputs is not null && !validOutputs.Contains(ind.Output.Trim().ToLowerInvariant()))
                errors.Add($"{context} Output='{ind.Output}' is not valid. Expected one of: {string.Join(", ", validOutputs)}.");
        }
    }

    /// <summary>
    /// Validates PositionProtectionSettings percentages.
    /// </summary>
    public static IReadOnlyList<string> ValidatePositionProtection(PositionProtectionSettings? settings)
    {
        var errors = new List<string>();
        // A null settings object counts as nothing to check and returns an empty list.
        if (settings is null) return errors;

        // All rules below read from the Normalize result, not from the settings as passed in.
        var normalized = settings.Normalize();

        // Every rule is gated on its Enable flag, so odd values on disabled features pass without
        // comment.
        if (normalized.EnableStopLoss && normalized.StopLossPercent <= 0)
            errors.Add("EnableStopLoss=true but StopLossPercent <= 0 — stop will never trigger.");
        if (normalized.EnableStopLoss && normalized.StopLossPercent > 50)
            errors.Add($"StopLossPercent={normalized.StopLossPercent}% is unusually large (>50%).");

        if (normalized.EnableTakeProfit && normalized.TakeProfitPercent <= 0)
            errors.Add("EnableTakeProfit=true but TakeProfitPercent <= 0 — take profit will never trigger.");
        if (normalized.EnableTakeProfit && normalized.TakeProfitPercent > 200)
            errors.Add($"TakeProfitPercent={normalized.TakeProfitPercent}% is unusually large (>200%).");

        // Only multipliers at or below 0.5 are flagged; there is no upper bound for the ATR
        // multiplier.
        if (normalized.EnableAtrStopLoss && normalized.AtrStopLossMultiplier <= 0.5m)
            errors.Add($"AtrStopLossMultiplier={normalized.AtrStopLossMultiplier} is very tight (<0.5) — stop may fire on noise.");

        if (normalized.EnableTrailingTakeProfit)
        {
            if (normalized.TrailingDrawdownPercent <= 0)
                errors.Add("EnableTrailingTakeProfit=true but TrailingDrawdownPercent <= 0.");
            if (normalized.TrailingDrawdownPercent > 50)
                errors.Add($"TrailingDrawdownPercent={normalized.TrailingDrawdownPercent}% is unusually large (>50%).");
            if (normalized.TrailingActivationProfitPercent < 0)
                errors.Add($"TrailingActivationProfitPercent={normalized.TrailingActivationProfitPercent}% is negative.");
            // Activation must stay below drawdown, so activation 5 with drawdown 3 is flagged. The
            // rule is skipped when drawdown is non-positive, because the drawdown check above has
            // already reported that case.
            if (normalized.TrailingActivationProfitPercent >= normalized.TrailingDrawdownPercent && normalized.TrailingDrawdownPercent > 0)
                errors.Add($"TrailingActivationProfitPercent={normalized.TrailingActivationProfitPercent}% >= Drawdown={normalized.TrailingDrawdownPercent}% — activation must be below drawdown.");
        }

        if (normalized.EnableTimeStop && normalized.TimeStopMinutes < 1)
            errors.Add($"TimeStopMinutes={normalized.TimeStopMinutes} must be >= 1 when EnableTimeStop=true.");

        if (normalized.EnableMovingAverageStopLoss)
        {
            // The moving-average stop needs a window of at least 2 and at least one confirmation
            // bar.
            if (normalized.MovingAverageStopLossPeriod < 2)
                errors.Add($"MovingAverageStopLossPeriod={normalized.MovingAverageStopLossPeriod} must be >= 2.");
            if (normalized.MovingAverageStopLossConfirmationBars < 1)
                errors.Add($"MovingAverageStopLossConfirmationBars={normalized.MovingAverageStopLossConfirmationBars} must be >= 1.");
        }

        // Only the lower bound is enforced for the loss cap.
        if (normalized.EnableMaxLossCap && normalized.MaxLossCapPercent <= 0)
            errors.Add("EnableMaxLossCap=true but MaxLossCapPercent <= 0.");

        return errors;
    }

    /// <summary>
    /// Validates MoneyManagementConfig for safety violations.
    /// </summary>
    public static IReadOnlyList<string> ValidateMoneyManagement(MoneyManagementConfig config)
    {
        var errors = new List<string>();

        MoneyManagementConfig normalized;
        // Normalize receives the config's own BaseOrderSize. An InvalidOperationException from it
        // becomes the only error and ends the method early, because no normalized config exists to
        // check; other exception types propagate to the caller.
        try
        {
            normalized = config.Normalize(config.BaseOrderSize);
        }
        catch (InvalidOperationException ex)
        {
            errors.Add(ex.Message);
            return errors;
        }

        // Both Martingale modes scale size by Multiplier, so a value at or below 1 would fail to
        // increase position size.
        if (normalized.Mode == PositionSizingMode.Martingale && normalized.Multiplier <= 1m)
            errors.Add($"Martingale Multiplier={normalized.Multiplier} should be > 1.0 to increase position size after losses.");

        if (normalized.Mode == PositionSizingMode.AntiMartingale && normalized.Multiplier <= 1m)
            errors.Add($"AntiMartingale Multiplier={normalized.Multiplier} should be > 1.0 to increase position size after wins.");

        // BaseOrderPercent is a fraction, not a whole percentage: 0.6 exceeds 0.50 and the P0
        // format renders it as about "60 %", depending on culture.
        if (normalized.BaseSizingMode == MoneyManagementBaseSizingMode.EquityPercent &&
            normalized.BaseOrderPercent > 0.50m)
            errors.Add($"EquityPercent BaseOrderPercent={normalized.BaseOrderPercent:P0} is > 50% of equity — very aggressive.");

        // MaxPositionRatio is also a fraction of 1 and is checked whatever the sizing mode.
        if (normalized.MaxPositionRatio > 0.50m)
            errors.Add($"MaxPositionRatio={normalized.MaxPositionRatio:P0} is > 50% — single-order risk is very high.");

        return errors;
    }

    /// <summary>
    /// Validates RiskProfile settings.
    /// </summary>
    public static IReadOnlyList<string> ValidateRiskProfile(RiskProfile? profile)
    {
        var errors = new List<string>();
        // A null profile returns an empty list.
        if (profile is null) return errors;

        var normalized = profile.Normalize();

        // Zero means unlimited, so only negative counts are rejected: -1 fails while 0 passes.
        if (normalized.MaxPositions < 1 && normalized.MaxPositions != 0)
            errors.Add($"MaxPositions={normalized.MaxPositions} must be >= 1 or 0 (unlimited).");

        // Same rule as above written as a relational pattern: negatives fail, and 0 means the
        // loss-streak limit is disabled.
        if (normalized.MaxConsecutiveLosses is < 1 and not 0)
            errors.Add($"MaxConsecutiveLosses={normalized.MaxConsecutiveLosses} must be >= 1 or 0 (disabled).");

        // A cooldown is required only while the loss-streak limit is active.
        if (normalized.MaxConsecutiveLosses > 0 && normalized.CooldownMinutes < 1)
            errors.Add($"CooldownMinutes={normalized.CooldownMinutes} must be >= 1 when MaxConsecutiveLosses > 0.");

        // These limits are compared as whole percentages (50 means 50%), unlike the fractions used
        // in money management.
        if (normalized.MaxDailyLossPercent < 0)
            errors.Add($"MaxDailyLossPercent={normalized.MaxDailyLossPercent}% cannot be negative.");
        if (normalized.MaxDailyLossPercent > 50)
            errors.Add($"MaxDailyLossPercent={normalized.MaxDailyLossPercent}% is unusually high (>50%).");

        if (normalized.MaxDrawdownPercent < 0)
            errors.Add($"MaxDrawdownPercent={normalized.MaxDrawdownPercent}% cannot be negative.");
        if (normalized.MaxDrawdownPercent > 80)
            errors.Add($"MaxDrawdownPercent={normalized.MaxDrawdownPercent}% is unusually high (>80%).");

        return errors;
    }

    /// <summary>
    /// Validates StructureStopLossConfig parameters.
    /// </summary>
    public static IReadOnlyList<string> ValidateStructureStopLoss(StructureStopLossConfig? config)
    {
        var errors = new List<string>();
        if (config is null) return errors;

        var normalized = config.Normalize();

        // Both sides of the swing window need at least one bar.
        if (normalized.LeftBars < 1)
            errors.Add($"Structure LeftBars={normalized.LeftBars} must be >= 1.");
        if (normalized.RightBars < 1)
            errors.Add($"Structure RightBars={normalized.RightBars} must be >= 1.");
        // The two sides are checked as a sum, so 10 + 11 = 21 is flagged even though each side
        // alone is modest.
        if (normalized.LeftBars + normalized.RightBars > 20)
            errors.Add($"Structure LeftBars+RightBars={normalized.LeftBars + normalized.RightBars} is large — may miss many entries.");

        // Enum.IsDefined catches values cast from integers that do not match any declared member.
        if (!Enum.IsDefined(normalized.BufferType))
            errors.Add($"Structure BufferType='{normalized.BufferType}' is not a valid value.");
        if (!Enum.IsDefined(normalized.FallbackBehavior))
            errors.Add($"Structure FallbackBehavior='{normalized.FallbackBehavior}' is not a valid value.");

        // The buffer must be zero or positive, and anything over 10 is flagged as large.
        if (normalized.BufferPercent < 0)
            errors.Add($"Structure BufferPercent={normalized.BufferPercent}% cannot be negative.");
        if (normalized.BufferPercent > 10)
            errors.Add($"Structure BufferPercent={normalized.BufferPercent}% is unusually large (>10%).");

        return errors;
    }

    /// <summary>
    /// Validates TradeFilterOptions parameters.
    /// </summary>
    public static IReadOnlyList<string> ValidateTradeFilter(TradeFilterOptions? filter)
    {
        var errors = new List<string>();
        if (filter is null) return errors;

        var normalized = filter.Normalize();

        // The min-below-max rule runs even when max is invalid, so Min=0 with Max=0 yields two
        // messages.
        if (normalized.MinAtrPercent < 0)
            errors.Add($"MinAtrPercent={normalized.MinAtrPercent} cannot be negative.");
        if (normalized.MaxAtrPercent <= 0)
            errors.Add($"MaxAtrPercent={normalized.MaxAtrPercent} must be > 0.");
        if (normalized.MinAtrPercent >= normalized.MaxAtrPercent)
            errors.Add($"MinAtrPercent={normalized.MinAtrPercent} must be < MaxAtrPercent={normalized.MaxAtrPercent}.");
        if (normalized.AtrPeriod < 1)
            errors.Add($"AtrPeriod={normalized.AtrPeriod} must be >= 1.");

        // There is no upper bound on MinAdx.
        if (normalized.MinAdx < 0)
            errors.Add($"MinAdx={normalized.MinAdx} cannot be negative.");
        // Both the ADX and ATR filter windows must be at least 1.
        if (normalized.AdxPeriod < 1)
            errors.Add($"AdxPeriod={normalized.AdxPeriod} must be >= 1.");

        return errors;
    }

    /// <summary>
    /// Convenient validation that checks EVERYTHING and returns all errors.
    /// </summary>
    public static IReadOnlyList<string> ValidateAll(
        ConditionNodeAst? entryCondition,
        ConditionNodeAst? exitCondition,
        ConditionNodeAst? filterCondition,
        PositionProtectionSettings? protection,
        MoneyManagementConfig? moneyManagement,
        RiskProfile? risk,
        StructureStopLossConfig? structureStopLoss,
        TradeFilterOptions? tradeFilter)
    {
        // Errors appear in the order entry, exit, filter, protection, money management, risk,
        // structure stop, then trade filter.
        var allErrors = new List<string>();

        // The null guards matter most for ValidateIndicators and ValidateMoneyManagement, which
        // have no null check of their own; the other methods already return an empty list for
        // null.
        if (entryCondition is not null)
            allErrors.AddRange(ValidateIndicators(entryCondition));
        if (exitCondition is not null)
            allErrors.AddRange(ValidateIndicators(exitCondition));
        if (filterCondition is not null)
            allErrors.AddRange(ValidateIndicators(filterCondition));
        if (protection is not null)
            allErrors.AddRange(ValidatePositionProtection(protection));
        if (moneyManagement is not null)
            allErrors.AddRange(ValidateMoneyManagement(moneyManagement));
        if (risk is not null)
            allErrors.AddRange(ValidateRiskProfile(risk));
        if (structureStopLoss is not null)
            allErrors.AddRange(ValidateStructureStopLoss(structureStopLoss));
        if (tradeFilter is not null)
            allErrors.AddRange(ValidateTradeFilter(tradeFilter));

        // An empty result means no section reported a problem, or that every section was null.
        return allErrors;
    }
}
