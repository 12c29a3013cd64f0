/*
 * Builds exit levels for a position at entry and then decides, one candle at a time, whether to
 * close it. CreateProtection runs once at entry. It picks a single initial stop source: a
 * structure swing, an ATR distance, an ATR percent fallback, or a fixed percent. A max-loss cap
 * may tighten that stop. It then derives a take profit and packs time, bar and trailing settings
 * into a PositionProtection, or it refuses the entry when a structure stop cannot be built.
 * Evaluate first rolls the dynamic state forward through with-copies (structure trailing stop,
 * moving-average breach count, best price and trailing stop) and then tests the exits in a fixed
 * priority. No state is kept in the class; everything lives in the protection record that the
 * caller stores and passes back on the next call.
 */
using System;
using System.Collections.Generic;
using Dalnono.Domain.Market.Entities;

namespace Dalnono.Domain.Trading;

/// <summary>
/// Holds no fields. Each method reads the protection record it is given and returns a new one, so
/// one instance can serve any number of positions.
/// </summary>
public sealed class FixedPositionManager : IPositionManager
{
    public PositionProtectionCreationResult CreateProtection(
        decimal entryPrice,
        bool isLong,
        PositionProtectionSettings settings,
        IReadOnlyList<Candle>? candles = null,
        int? currentIndex = null,
        decimal? atr = null,
        DateTimeOffset? entryTime = null)
    {
        // Normalize runs before any check, so every branch below reads normalized values. Null
        // settings give a null here, which allows the entry with no protection object.
        var normalized = settings?.Normalize();
        if (normalized is null || !normalized.IsEnabled || entryPrice <= 0)
        {
            // Allow with no argument lets the trade open without any protection object.
            return PositionProtectionCreationResult.Allow();
        }

        // Working values for the initial stop. Each branch below fills only the fields of its own
        // stop source, and the max-loss cap may later clear all of them.
        decimal? stopLossPrice = null;
        bool atrStopLossEnabled = false;
        int? atrStopLossPeriod = null;
        decimal? atrStopLossMultiplier = null;
        bool enableStructureStopLoss = false;
        bool isTrailingStructureStopLoss = false;
        int? structureLeftBars = null;
        int? structureRightBars = null;
        StructureStopLossBufferType? structureBufferType = null;
        decimal? structureBufferPercent = null;
        decimal? structureReferencePrice = null;
        string? fallbackReason = null;
        bool maxLossCapEnabled = false;
        decimal? maxLossCapPercent = null;

        // The moving-average stop is tracked beside the branch chain below. Its price never
        // becomes stopLossPrice; only the risk-reward take profit here and Evaluate read it.
        bool enableMovingAverageStopLoss = normalized.EnableMovingAverageStopLoss;
        int? movingAverageStopLossPeriod = enableMovingAverageStopLoss ? normalized.MovingAverageStopLossPeriod : null;
        int? movingAverageStopLossConfirmationBars = enableMovingAverageStopLoss ? normalized.MovingAverageStopLossConfirmationBars : null;
        decimal? movingAverageStopLossBufferPercent = enableMovingAverageStopLoss ? normalized.MovingAverageStopLossBufferPercent : null;
        // Null when the history is shorter than the period or the index is out of range. A null
        // leaves Evaluate's moving-average check inactive until a later candle can compute it.
        decimal? movingAverageStopLossPrice = enableMovingAverageStopLoss
            ? CalculateMovingAverageStopLossPrice(candles, currentIndex, isLong, normalized.MovingAverageStopLossPeriod, normalized.MovingAverageStopLossBufferPercent)
            : null;

        // When the structure stop is enabled, the ATR and plain percent branches are skipped. The
        // only percent stop then reachable is the structure fallback below.
        if (normalized.EnableStructureStopLoss)
        {
            var structureResult = TryBuildStructureStopLoss(candles, currentIndex, isLong, normalized, atr);
            if (!structureResult.ShouldOpen)
            {
                // A denial from the structure builder blocks the entry and is returned unchanged,
                // with no protection built.
                return structureResult;
            }

            // The builder's result is a carrier with EntryPrice zero. Only its stop and structure
            // fields are copied into the real protection.
            if (structureResult.Protection?.StopLossPrice is { } structureStopLossPrice)
            {
                stopLossPrice = structureStopLossPrice;
                enableStructureStopLoss = true;
                isTrailingStructureStopLoss = structureResult.Protection.IsTrailingStructureStopLoss;
                structureLeftBars = structureResult.Protection.StructureLeftBars;
                structureRightBars = structureResult.Protection.StructureRightBars;
                structureBufferType = structureResult.Protection.StructureBufferType;
                structureBufferPercent = structureResult.Protection.StructureBufferPercent;
                structureReferencePrice = structureResult.Protection.StructureReferencePrice;
            }
            else if (normalized.StructureStopLoss?.FallbackBehavior == StructureStopLossFallbackBehavior.FallbackToPercentage &&
                     normalized.EnableStopLoss &&
                     normalized.StopLossPercent > 0)
            {
                // Reached when FallbackOrDeny allowed the entry without a swing stop. For example,
                // a long entry at 200 with a 2% stop gives 196. Structure flags stay false here.
                stopLossPrice = isLong
                    ? entryPrice * (1m - normalized.StopLossPercent / 100m)
                    : entryPrice * (1m + normalized.StopLossPercent / 100m);
            }
        }
        else if (normalized.EnableAtrStopLoss &&
                 normalized.AtrStopLossPeriod > 0 &&
                 normalized.AtrStopLossMultiplier > 0 &&
                 atr is > 0)
        {
            // Needs a positive ATR value. For example, a long entry at 100 with atr 1.5 and
            // multiplier 2 gives a stop at 97; a short gives 103.
            stopLossPrice = isLong
                ? entryPrice - atr.Value * normalized.AtrStopLossMultiplier
                : entryPrice + atr.Value * normalized.AtrStopLossMultiplier;
            atrStopLossEnabled = true;
            atrStopLossPeriod = normalized.AtrStopLossPeriod;
            atrStopLossMultiplier = normalized.AtrStopLossMultiplier;
        }
        else if (normalized.EnableAtrStopLoss &&
                 normalized.AtrStopLossPeriod > 0 &&
                 normalized.AtrStopLossMultiplier > 0)
        {
            // ATR is configured but no positive atr was supplied, so the multiplier is halved and
            // read as a percent. For example, multiplier 3 gives 1.5%, so a long entry at 100
            // stops at 98.5. The ATR flags stay set and fallbackReason reports the substitution.
            var fallbackPercentStop = normalized.AtrStopLossMultiplier * 0.5m;
            if (fallbackPercentStop <= 0m)
            {
                fallbackPercentStop = 0.75m;
            }

            stopLossPrice = isLong
                ? entryPrice * (1m - fallbackPercentStop / 100m)
                : entryPrice * (1m + fallbackPercentStop / 100m);
            atrStopLossEnabled = true;
            atrStopLossPeriod = normalized.AtrStopLossPeriod;
            atrStopLossMultiplier = normalized.AtrStopLossMultiplier;
            fallbackReason = $"ATR warmup not ready; using fixed-percent fallback stop at {fallbackPercentStop:0.##}%.";
        }
        else if (normalized.EnableStopLoss && normalized.StopLossPercent > 0)
        {
            // A plain percent stop, used only when neither a structure stop nor an ATR stop is
            // configured.
            stopLossPrice = isLong
                ? entryPrice * (1m - normalized.StopLossPercent / 100m)
                : entryPrice * (1m + normalized.StopLossPercent / 100m);
        }

        if (normalized.EnableMaxLossCap && normalized.MaxLossCapPercent > 0)
        {
            // The cap price sits MaxLossCapPercent away from entry. For example, long entry 100
            // with a 5% cap gives 95.
            var maxLossPrice = isLong
                ? entryPrice * (1m - normalized.MaxLossCapPercent / 100m)
                : entryPrice * (1m + normalized.MaxLossCapPercent / 100m);

            // The cap replaces the stop when there is no stop or when the cap is closer to entry.
            // With long entry 100, a stop of 90 and a cap price of 95, 95 > 90, so the stop
            // becomes 95. A cap farther away than the stop leaves the stop and its flags
            // untouched.
            if (!stopLossPrice.HasValue ||
                (isLong ? maxLossPrice > stopLossPrice.Value : maxLossPrice < stopLossPrice.Value))
            {
                stopLossPrice = maxLossPrice;
                // Clearing the ATR and structure metadata matters because
                // UpdateStructureTrailingProtection requires IsStructureStopLoss. A capped stop is
                // therefore never moved by later swings.
                atrStopLossEnabled = false;
                atrStopLossPeriod = null;
                atrStopLossMultiplier = null;
                enableStructureStopLoss = false;
                isTrailingStructureStopLoss = false;
                structureLeftBars = null;
                structureRightBars = null;
                structureBufferType = null;
                structureBufferPercent = null;
                structureReferencePrice = null;
                maxLossCapEnabled = true;
                maxLossCapPercent = normalized.MaxLossCapPercent;
            }
        }

        decimal? takeProfitPrice = null;
        if (normalized.EnableRiskRewardTakeProfit &&
            normalized.RiskRewardTakeProfitRatio > 0)
        {
            // Risk is measured from the chosen stop, or from the moving-average stop price when no
            // other stop exists. For example, long entry 100, stop 95 and ratio 2 give a take
            // profit of 110. A zero risk distance leaves the take profit unset.
            var structuralStopLossPrice = stopLossPrice ?? movingAverageStopLossPrice;
            if (structuralStopLossPrice.HasValue)
            {
                var riskDistance = Math.Abs(entryPrice - structuralStopLossPrice.Value);
                if (riskDistance > 0)
                {
                    takeProfitPrice = isLong
                        ? entryPrice + riskDistance * normalized.RiskRewardTakeProfitRatio
                        : entryPrice - riskDistance * normalized.RiskRewardTakeProfitRatio;
                }
            }
        }

        // The percent take profit applies only when the risk-reward step produced nothing, so the
        // two never combine.
        if (!takeProfitPrice.HasValue && normalized.EnableTakeProfit && normalized.TakeProfitPercent > 0)
        {
            takeProfitPrice = isLong
                ? entryPrice * (1m + normalized.TakeProfitPercent / 100m)
                : entryPrice * (1m - normalized.TakeProfitPercent / 100m);
        }

        int? timeStopMinutes = null;
        if (normalized.EnableTimeStop && normalized.TimeStopMinutes > 0)
        {
            timeStopMinutes = normalized.TimeStopMinutes;
        }

        // Passed through unchanged; Evaluate ignores a null, zero or negative value.
        var maxHoldingBars = normalized.MaxHoldingBars;

        decimal? trailingActivationProfitPercent = null;
        decimal? trailingDrawdownPercent = null;
        // Activation and drawdown are set only together. An activation percent without a positive
        // drawdown leaves trailing off.
        if (normalized.EnableTrailingTakeProfit && normalized.TrailingDrawdownPercent > 0)
        {
            trailingActivationProfitPercent = normalized.TrailingActivationProfitPercent;
            trailingDrawdownPercent = normalized.TrailingDrawdownPercent;
        }

        // BestPrice starts at the entry price and TrailingStopPrice stays null until activation.
        // The drawdown is also stored as TrailingTakeProfitPercent, which UpdateTrailingProtection
        // reads when TrailingDrawdownPercent is null. fallbackReason travels with the Allow
        // result.
        return PositionProtectionCreationResult.Allow(new PositionProtection(
            entryPrice,
            entryTime,
            stopLossPrice,
            atrStopLossEnabled,
            atrStopLossPeriod,
            atrStopLossMultiplier,
            enableStructureStopLoss,
            isTrailingStructureStopLoss,
            structureLeftBars,
            structureRightBars,
            structureBufferType,
            structureBufferPercent,
            structureReferencePrice,
            takeProfitPrice,
            timeStopMinutes,
            TrailingStopPrice: null,
            BestPrice: entryPrice,
            TrailingTakeProfitPercent: trailingDrawdownPercent,
            IsMaxLossCap: maxLossCapEnabled,
            MaxLossCapPercent: maxLossCapPercent,
            TrailingActivationProfitPercent: trailingActivationProfitPercent,
            TrailingDrawdownPercent: trailingDrawdownPercent,
            IsMovingAverageStopLoss: enableMovingAverageStopLoss,
            MovingAverageStopLossPeriod: movingAverageStopLossPeriod,
            MovingAverageStopLossConfirmationBars: movingAverageStopLossConfirmationBars,
            MovingAverageStopLossBufferPercent: movingAverageStopLossBufferPercent,
            MovingAverageStopLossPrice: movingAverageStopLossPrice,
            MaxHoldingBars: maxHoldingBars), fallbackReason);
    }


    /// <summary>
    /// Expects one call per candle. The moving-average breach count grows by one per call, so
    /// evaluating the same candle twice counts that breach twice.
    /// </summary>
    public PositionEvaluationResult Evaluate(
        Candle candle,
        bool isLong,
        PositionProtection? protection,
        IReadOnlyList<Candle>? candles = null,
        int? currentIndex = null,
        long? heldBars = null)
    {
        if (protection is null)
        {
            return PositionEvaluationResult.None;
        }

        // The dynamic update runs before any exit test. A stop raised by a new swing, or a
        // trailing stop set from this candle's own extreme, is therefore tested against this same
        // candle.
        var effectiveProtection = UpdateDynamicProtection(candle, isLong, protection, candles, currentIndex);

        // Fixed stops and targets are tested against the candle's intrabar extremes: Low for a
        // long stop and High for a short one.
        var stopLossHit = effectiveProtection.StopLossPrice.HasValue &&
                          (isLong
                              ? candle.Low <= effectiveProtection.StopLossPrice.Value
                              : candle.High >= effectiveProtection.StopLossPrice.Value);
        // Fires once the count of consecutive closes beyond the buffered average reaches the
        // confirmation bars. A null confirmation value counts as 1.
        var movingAverageStopLossHit = effectiveProtection.IsMovingAverageStopLoss &&
                                       effectiveProtection.MovingAverageStopLossPrice.HasValue &&
                                       effectiveProtection.MovingAverageStopLossBreachBars >=
                                       (effectiveProtection.MovingAverageStopLossConfirmationBars ?? 1);
        var takeProfitHit = effectiveProtection.TakeProfitPrice.HasValue &&
                            (isLong
                                ? candle.High >= effectiveProtection.TakeProfitPrice.Value
                                : candle.Low <= effectiveProtection.TakeProfitPrice.Value);
        // Activation is checked again from the stored best price, so a stored trailing price alone
        // does not trigger an exit.
        var trailingStopHit = effectiveProtection.TrailingStopPrice.HasValue &&
                              IsTrailingActivated(isLong, effectiveProtection) &&
                              (isLong
                                  ? candle.Low <= effectiveProtection.TrailingStopPrice.Value
                                  : candle.High >= effectiveProtection.TrailingStopPrice.Value);

        // Exits are tested in this order: stop loss, moving-average stop, take profit, time in
        // minutes, bars held, trailing stop. A candle that touches both stop and target closes at
        // the stop. The fill is the stop level, not a candle price.
        if (stopLossHit)
        {
            return PositionEvaluationResult.Close(
                "StopLoss",
                effectiveProtection.StopLossPrice!.Value,
                effectiveProtection);
        }

        if (movingAverageStopLossHit)
        {
            // Because the breach is judged on closes, this exit fills at the candle close and not
            // at the moving-average level.
            return PositionEvaluationResult.Close("StopLoss", candle.Close, effectiveProtection);
        }

        if (takeProfitHit)
        {
            return PositionEvaluationResult.Close(
                "TakeProfit",
                effectiveProtection.TakeProfitPrice!.Value,
                effectiveProtection);
        }

        // Fires when the candle's close time reaches entry time plus the minutes. For example, 60
        // minutes fires on the first candle closing at or after entry time plus one hour. Without
        // an entry time it never fires.
        var timeStopHit = effectiveProtection.TimeStopMinutes.HasValue &&
                          effectiveProtection.TimeStopMinutes.Value > 0 &&
                          effectiveProtection.EntryTime.HasValue &&
                          candle.CloseTime >= effectiveProtection.EntryTime.Value.AddMinutes(effectiveProtection.TimeStopMinutes.Value);
        if (timeStopHit)
        {
            return PositionEvaluationResult.Close(
                "TimeStop",
                candle.Close,
                effectiveProtection,
                "minutes");
        }

        // Depends on heldBars from the caller; a null disables it. With MaxHoldingBars 10, it
        // fires on the call where heldBars is 10 or more.
        var barsStopHit = effectiveProtection.MaxHoldingBars.HasValue &&
                          effectiveProtection.MaxHoldingBars.Value > 0 &&
                          heldBars.HasValue &&
                          heldBars.Value >= effectiveProtection.MaxHoldingBars.Value;
        if (barsStopHit)
        {
            return PositionEvaluationResult.Close(
                "TimeStop",
                candle.Close,
                effectiveProtection,
                "bars");
        }

        // Tested last, so a trailing exit happens only when no stop, target or time exit applies
        // on this candle.
        if (trailingStopHit)
        {
            return PositionEvaluationResult.Close(
                "TrailingStop",
                effectiveProtection.TrailingStopPrice!.Value,
                effectiveProtection);
        }

        // A with expression yields a new instance, so any update branch that ran makes this Keep,
        // even if the values are equal. The caller must store the returned protection for the next
        // candle. None means nothing was touched.
        return !ReferenceEquals(effectiveProtection, protection)
            ? PositionEvaluationResult.Keep(effectiveProtection)
            : PositionEvaluationResult.None;
    }

    /// <summary>
    /// Each step receives the previous step's output. Structure trailing runs first, then the
    /// moving-average state, then the best price and trailing stop.
    /// </summary>
    private static PositionProtection UpdateDynamicProtection(
        Candle candle,
        bool isLong,
        PositionProtection protection,
        IReadOnlyList<Candle>? candles,
        int? currentIndex)
    {
        var updatedProtection = UpdateStructureTrailingProtection(isLong, protection, candles, currentIndex);
        updatedProtection = UpdateMovingAverageStopLossProtection(candle, isLong, updatedProtection, candles, currentIndex);
        return UpdateTrailingProtection(candle, isLong, updatedProtection);
    }

    private static PositionProtection UpdateMovingAverageStopLossProtection(
        Candle candle,
        bool isLong,
        PositionProtection protection,
        IReadOnlyList<Candle>? candles,
        int? currentIndex)
    {
        // Needs both a period and a buffer recorded at creation; otherwise the record is returned
        // unchanged.
        if (!protection.IsMovingAverageStopLoss ||
            !protection.MovingAverageStopLossPeriod.HasValue ||
            !protection.MovingAverageStopLossBufferPercent.HasValue)
        {
            return protection;
        }

        var movingAverageStopLossPrice = CalculateMovingAverageStopLossPrice(
            candles,
            currentIndex,
            isLong,
            protection.MovingAverageStopLossPeriod.Value,
            protection.MovingAverageStopLossBufferPercent.Value);
        if (!movingAverageStopLossPrice.HasValue)
        {
            // When the average cannot be computed, the price is cleared and the streak resets. A
            // breach streak therefore cannot carry across a gap in the average.
            return protection with
            {
                MovingAverageStopLossPrice = null,
                MovingAverageStopLossBreachBars = 0
            };
        }

        // A breach is a close strictly beyond the buffered average. For a long with a stop price
        // of 99, a close of 98.9 adds one to the streak, while a close of 99 resets it to 0.
        var breached = isLong
            ? candle.Close < movingAverageStopLossPrice.Value
            : candle.Close > movingAverageStopLossPrice.Value;

        return protection with
        {
            MovingAverageStopLossPrice = movingAverageStopLossPrice,
            MovingAverageStopLossBreachBars = breached
                ? protection.MovingAverageStopLossBreachBars + 1
                : 0
        };
    }

    private static PositionProtection UpdateTrailingProtection(
        Candle candle,
        bool isLong,
        PositionProtection protection)
    {
        // TrailingTakeProfitPercent serves as the drawdown when TrailingDrawdownPercent is null.
        // Without a positive value, trailing is off.
        var drawdownPercent = protection.TrailingDrawdownPercent ?? protection.TrailingTakeProfitPercent;
        if (!drawdownPercent.HasValue || drawdownPercent.Value <= 0)
        {
            return protection;
        }

        // The best price only moves in the position's favour: the highest high for a long and the
        // lowest low for a short. So the trailing stop derived from it never loosens.
        var bestPrice = protection.BestPrice;
        var bestPriceChanged = false;

        if (isLong)
        {
            if (candle.High > bestPrice)
            {
                bestPrice = candle.High;
                bestPriceChanged = true;
            }
        }
        else
        {
            if (candle.Low < bestPrice)
            {
                bestPrice = candle.Low;
                bestPriceChanged = true;
            }
        }

        // A negative or missing activation counts as 0. The second condition still requires the
        // best price to be strictly beyond entry.
        var effectiveActivationProfitPercent = Math.Max(
            0m,
            protection.TrailingActivationProfitPercent ?? 0m);
        var activationPriceReached = isLong
            ? bestPrice >= protection.EntryPrice * (1m + effectiveActivationProfitPercent / 100m) &&
              bestPrice > protection.EntryPrice
            : bestPrice <= protection.EntryPrice * (1m - effectiveActivationProfitPercent / 100m) &&
              bestPrice < protection.EntryPrice;

        if (!activationPriceReached)
        {
            // Before activation, a changed best price clears any trailing stop. If the best price
            // did not change, the same instance comes back, which lets Evaluate report None.
            return bestPriceChanged
                ? protection with
                {
                    BestPrice = bestPrice,
                    TrailingStopPrice = null
                }
                : protection;
        }

        // For example, a long at 100 with 2% activation and 1% drawdown: a high of 103 passes 102,
        // so the stop becomes 101.97.
        var trailingStopPrice = isLong
            ? bestPrice * (1m - drawdownPercent.Value / 100m)
            : bestPrice * (1m + drawdownPercent.Value / 100m);

        return protection with
        {
            BestPrice = bestPrice,
            TrailingStopPrice = trailingStopPrice
        };
    }

    /// <summary>
    /// Uses the same activation formula as UpdateTrailingProtection, applied to the stored best
    /// price.
    /// </summary>
    private static bool IsTrailingActivated(bool isLong, PositionProtection protection)
    {
        if (!protection.TrailingStopPrice.HasValue)
        {
            return false;
        }

        var effectiveActivationProfitPercent = Math.Max(
            0m,
            protection.TrailingActivationProfitPercent ?? 0m);

        return isLong
            ? protection.BestPrice >= protection.EntryPrice * (1m + effectiveActivationProfitPercent / 100m) &&
              protection.BestPrice > protection.EntryPrice
            : protection.BestPrice <= protection.EntryPrice * (1m - effectiveActivationProfitPercent / 100m) &&
              protection.BestPrice < protection.EntryPrice;
    }

    private static decimal? CalculateMovingAverageStopLossPrice(
        IReadOnlyList<Candle>? candles,
        int? currentIndex,
        bool isLong,
        int period,
        decimal bufferPercent)
    {
        // A null list, a non-positive period or fewer candles than the period all give null.
        if (candles is null || period <= 0 || candles.Count < period)
        {
            return null;
        }

        // A null index means the last candle. An index before the first full window or past the
        // end gives null, with no clamping, unlike the structure methods.
        var index = currentIndex ?? candles.Count - 1;
        if (index < period - 1 || index >= candles.Count)
        {
            return null;
        }

        var sum = 0m;
        // A simple average of the closes over the period window ending at the index, inclusive.
        for (var i = index - period + 1; i <= index; i++)
        {
            sum += candles[i].Close;
        }

        // For example, period 3 with closes 10, 11 and 12 averages 11. A 1% buffer then gives
        // 10.89 for a long and 11.11 for a short.
        var movingAverage = sum / period;
        return isLong
            ? movingAverage * (1m - bufferPercent / 100m)
            : movingAverage * (1m + bufferPercent / 100m);
    }

    private static PositionProtection UpdateStructureTrailingProtection(
        bool isLong,
        PositionProtection protection,
        IReadOnlyList<Candle>? candles,
        int? currentIndex)
    {
        // Only structure stops marked as trailing, with percent buffers, recorded bar counts and
        // some history, are moved.
        if (!protection.IsStructureStopLoss ||
            !protection.IsTrailingStructureStopLoss ||
            !protection.StructureLeftBars.HasValue ||
            !protection.StructureRightBars.HasValue ||
            protection.StructureBufferType != StructureStopLossBufferType.Percent ||
            !protection.StructureBufferPercent.HasValue ||
            candles is null ||
            candles.Count == 0)
        {
            return protection;
        }

        var evaluationIndex = currentIndex ?? candles.Count - 1;
        // An index out of range falls back to the last candle instead of skipping the update.
        if (evaluationIndex < 0 || evaluationIndex >= candles.Count)
        {
            evaluationIndex = candles.Count - 1;
        }

        var swing = isLong
            ? SwingPivotDetector.FindLatestConfirmedSwingLow(
                candles,
                evaluationIndex,
                protection.StructureLeftBars.Value,
                protection.StructureRightBars.Value)
            : SwingPivotDetector.FindLatestConfirmedSwingHigh(
                candles,
                evaluationIndex,
                protection.StructureLeftBars.Value,
                protection.StructureRightBars.Value);

        if (swing is null)
        {
            return protection;
        }

        // The new swing must be strictly beyond the last reference (a higher low for a long), so
        // repeats of the same swing do nothing.
        if (protection.StructureReferencePrice.HasValue)
        {
            var referencePrice = protection.StructureReferencePrice.Value;
            var tooClose = isLong
                ? swing.Price <= referencePrice
                : swing.Price >= referencePrice;
            if (tooClose)
            {
                return protection;
            }
        }

        // For example, a long with reference 95 and a new swing low at 98 and a 0.5% buffer gives
        // 97.51.
        var nextStopLossPrice = isLong
            ? swing.Price * (1m - protection.StructureBufferPercent.Value / 100m)
            : swing.Price * (1m + protection.StructureBufferPercent.Value / 100m);

        // The stop only moves toward price. If the current stop is already 97.6, the 97.51
        // candidate is dropped and the reference stays at 95.
        if (protection.StopLossPrice.HasValue)
        {
            var currentStopLossPrice = protection.StopLossPrice.Value;
            var ratchetsInFavor = isLong
                ? nextStopLossPrice > currentStopLossPrice
                : nextStopLossPrice < currentStopLossPrice;
            if (!ratchetsInFavor)
            {
                return protection;
            }
        }

        // The reference moves with the stop, so later swings are compared with this one.
        return protection with
        {
            StopLossPrice = nextStopLossPrice,
            StructureReferencePrice = swing.Price
        };
    }

    private static PositionProtectionCreationResult TryBuildStructureStopLoss(
        IReadOnlyList<Candle>? candles,
        int? currentIndex,
        bool isLong,
        PositionProtectionSettings settings,
        decimal? atr)
    {
        // Without a structure config, these defaults apply: 2 bars on each side, percent buffer,
        // zero buffer, SkipEntry and no trailing.
        var structureSettings = settings.StructureStopLoss?.Normalize() ?? new StructureStopLossConfig(
            2,
            2,
            StructureStopLossBufferType.Percent,
            0m,
            StructureStopLossFallbackBehavior.SkipEntry,
            false);
        if (candles is null || candles.Count == 0)
        {
            // No history means no swing; FallbackOrDeny decides between a percent fallback and
            // refusing the entry.
            return FallbackOrDeny(settings, "Structure stop loss requires candle history before entry.");
        }

        var evaluationIndex = currentIndex ?? candles.Count - 1;
        if (evaluationIndex < 0 || evaluationIndex >= candles.Count)
        {
            evaluationIndex = candles.Count - 1;
        }

        // Looks for the latest confirmed swing at or before the evaluation index: a swing low
        // under a long, a swing high over a short.
        var swing = isLong
            ? SwingPivotDetector.FindLatestConfirmedSwingLow(candles, evaluationIndex, structureSettings.LeftBars, structureSettings.RightBars)
            : SwingPivotDetector.FindLatestConfirmedSwingHigh(candles, evaluationIndex, structureSettings.LeftBars, structureSettings.RightBars);

        if (swing is null)
        {
            var reason = isLong
                ? $"No confirmed swing low is available before entry (left={structureSettings.LeftBars}, right={structureSettings.RightBars})."
                : $"No confirmed swing high is available before entry (left={structureSettings.LeftBars}, right={structureSettings.RightBars}).";
            return FallbackOrDeny(settings, reason);
        }

        // The buffer type is checked only after a swing is found. A non-percent type refuses the
        // entry even when a percent fallback is configured.
        if (structureSettings.BufferType != StructureStopLossBufferType.Percent)
        {
            return PositionProtectionCreationResult.Deny("Only Percent buffer is supported for structure stop loss in v1.");
        }

        // For example, a swing low at 96 with a 1% buffer gives a long stop of 95.04.
        var stopLossPrice = isLong
            ? swing.Price * (1m - structureSettings.BufferPercent / 100m)
            : swing.Price * (1m + structureSettings.BufferPercent / 100m);

        // EntryPrice and BestPrice are zero because CreateProtection copies only the stop and
        // structure fields from this record.
        var protection = new PositionProtection(
            EntryPrice: 0m,
            EntryTime: null,
            StopLossPrice: stopLossPrice,
            IsAtrStopLoss: false,
            AtrStopLossPeriod: null,
            AtrStopLossMultiplier: null,
            IsStructureStopLoss: true,
            IsTrailingStructureStopLoss: structureSettings.EnableTrailing,
            StructureLeftBars: structureSettings.LeftBars,
            StructureRightBars: structureSettings.RightBars,
            StructureBufferType: structureSettings.BufferType,
            StructureBufferPercent: structureSettings.BufferPercent,
            StructureReferencePrice: swing.Price,
            TakeProfitPrice: null,
            TimeStopMinutes: null,
            TrailingStopPrice: null,
            BestPrice: 0m,
            TrailingTakeProfitPercent: null,
            IsMaxLossCap: false,
            MaxLossCapPercent: null,
            TrailingActivationProfitPercent: null,
            TrailingDrawdownPercent: null,
            IsMovingAverageStopLoss: false,
            MovingAverageStopLossPeriod: null,
            MovingAverageStopLossConfirmationBars: null,
            MovingAverageStopLossBufferPercent: null,
            MovingAverageStopLossPrice: null,
            MaxHoldingBars: null,
            MovingAverageStopLossBreachBars: 0);

        return PositionProtectionCreationResult.Allow(protection);
    }

    private static PositionProtectionCreationResult FallbackOrDeny(PositionProtectionSettings settings, string reason)
    {
        // Allow without protection means the entry proceeds with no structure stop, and
        // CreateProtection then computes a percent stop under these same three conditions. A
        // missing config counts as SkipEntry and is refused.
        if ((settings.StructureStopLoss?.FallbackBehavior ?? StructureStopLossFallbackBehavior.SkipEntry) == StructureStopLossFallbackBehavior.FallbackToPercentage &&
            settings.EnableStopLoss &&
            settings.StopLossPercent > 0)
        {
            return PositionProtectionCreationResult.Allow();
        }

        return PositionProtectionCreationResult.Deny(reason);
    }
}
