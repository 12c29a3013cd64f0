/*
 * Checks candle history and indicator arguments before indicator math runs, and provides price
 * helpers that return null instead of failing. Each validator returns null when the input passes.
 * Otherwise it returns a message for the first problem found, so callers test for null rather than
 * catching exceptions. ValidateFull runs Validate, ValidatePriceSlice and
 * ValidateChronologicalOrder in that order and stops at the first message.
 */
using Dalnono.Domain.Market.Entities;

namespace Dalnono.Domain.Trading;

public static class IndicatorValidation
{
    public const int MinHistoryLength = 1;

    /// <summary>
    /// Checks go from cheapest to most specific, so a null history is reported before its Count is
    /// read. The bars usable for a target are indices 0..targetIndex, which is targetIndex + 1
    /// bars, and period + lookback are required. With period 14 and lookback 1, needed is 15, so
    /// targetIndex 13 fails with 14 bars and targetIndex 14 passes.
    /// </summary>
    public static string? Validate(IReadOnlyList<Candle> history, int period, int targetIndex, int lookback = 0)
    {
        if (history is null)
        {
            return "history is null";
        }

        if (history.Count < MinHistoryLength)
        {
            return $"history too short: {history.Count} < {MinHistoryLength}";
        }

        if (period < 1)
        {
            return $"period must be >= 1, got {period}";
        }

        if (targetIndex < 0)
        {
            return $"targetIndex {targetIndex} is negative";
        }

        if (targetIndex >= history.Count)
        {
            return $"targetIndex {targetIndex} >= history.Count {history.Count}";
        }

        int needed = period + lookback;

        if (targetIndex + 1 < needed)
        {
            return $"not enough bars: need {needed}, have {targetIndex + 1} (targetIndex={targetIndex})";
        }

        return null;
    }

    /// <summary>
    /// Expects a non-null history. The slice is inclusive at both ends, so fromIndex == toIndex
    /// checks one candle. For the first bad candle, a null entry is reported before non-finite,
    /// negative or inverted High/Low prices.
    /// </summary>
    public static string? ValidatePriceSlice(IReadOnlyList<Candle> history, int fromIndex, int toIndex)
    {
        if (fromIndex < 0 || toIndex >= history.Count || fromIndex > toIndex)
        {
            return $"invalid slice [{fromIndex}..{toIndex}] for history.Count {history.Count}";
        }

        for (int i = fromIndex; i <= toIndex; i++)
        {
            Candle candle = history[i];

            if (candle is null)
            {
                return $"candle at index {i} is null";
            }

            if (!IsFinite(candle.Open) || !IsFinite(candle.High) || !IsFinite(candle.Low) || !IsFinite(candle.Close))
            {
                return $"non-finite price at index {i}: O={candle.Open} H={candle.High} L={candle.Low} C={candle.Close}";
            }

            if (candle.Open < 0m || candle.High < 0m || candle.Low < 0m || candle.Close < 0m)
            {
                return $"negative price at index {i}: O={candle.Open} H={candle.High} L={candle.Low} C={candle.Close}";
            }

            if (candle.High < candle.Low)
            {
                return $"High < Low at index {i}: H={candle.High} L={candle.Low}";
            }
        }

        return null;
    }

    public static string? ValidateChronologicalOrder(IReadOnlyList<Candle> history, int fromIndex, int toIndex)
    {
        // Unlike the price check, bad bounds or a one-bar slice return null here, because there is
        // no adjacent pair to compare. Equal OpenTime values count as out of order.
        if (fromIndex < 0 || toIndex >= history.Count || fromIndex >= toIndex)
        {
            return null;
        }

        for (int i = fromIndex + 1; i <= toIndex; i++)
        {
            if (history[i].OpenTime <= history[i - 1].OpenTime)
            {
                return $"out-of-order at index {i}: {history[i].OpenTime:O} <= {history[i - 1].OpenTime:O}";
            }
        }

        return null;
    }

    public static bool IsFinite(decimal value)
    {
        return value >= decimal.MinValue && value <= decimal.MaxValue;
    }

    /// <summary>
    /// Validate is called without lookback, so only period bars are required. ValidatePriceSlice
    /// rejects bad slice bounds before the order check, whose own bounds test would let them pass.
    /// </summary>
    public static string? ValidateFull(IReadOnlyList<Candle> history, int period, int targetIndex, int fromIndex, int toIndex)
    {
        string? error = Validate(history, period, targetIndex);

        if (error != null)
        {
            return error;
        }

        error = ValidatePriceSlice(history, fromIndex, toIndex);

        if (error != null)
        {
            return error;
        }

        return ValidateChronologicalOrder(history, fromIndex, toIndex);
    }

    public static decimal? SanitizePrice(decimal price, string context)
    {
        if (!IsFinite(price) || price < 0m)
        {
            return null;
        }

        return price;
    }

    public static decimal? SafeDivide(decimal numerator, decimal denominator)
    {
        if (!IsFinite(numerator) || !IsFinite(denominator))
        {
            return null;
        }

        // A zero denominator yields null rather than letting decimal division throw
        // DivideByZeroException.
        if (denominator == 0m)
        {
            return null;
        }

        return numerator / denominator;
    }
}
