/*
 * Finds the most recent confirmed swing low or swing high in a candle list. A pivot is a candle
 * whose Low (or High) is strictly beyond each of the leftBars candles before it and the rightBars
 * candles after it. It counts as confirmed only once all those right-side candles lie at or before
 * currentIndex. The two methods mirror each other and share no state.
 */
using Dalnono.Domain.Market.Entities;

namespace Dalnono.Domain.Trading;

public static class SwingPivotDetector
{
    public static StructureSwingPoint? FindLatestConfirmedSwingLow(
        IReadOnlyList<Candle> candles,
        int currentIndex,
        int leftBars,
        int rightBars)
    {
        if (candles.Count == 0 || currentIndex < 0)
        {
            return null;
        }

        // Caps the newest candidate so its rightBars followers exist and do not pass currentIndex;
        // e.g. 10 candles, currentIndex 9 and rightBars 2 give min(7, 7) = 7, which is then
        // checked against candles 8 and 9.
        var maxCandidateIndex = Math.Min(candles.Count - 1 - rightBars, currentIndex - rightBars);
        if (maxCandidateIndex < leftBars)
        {
            return null;
        }

        // Walks backward from the newest candidate so the first match is the latest pivot;
        // stopping at leftBars keeps every left-neighbour index at zero or above.
        for (var centerIndex = maxCandidateIndex; centerIndex >= leftBars; centerIndex--)
        {
            var centerLow = candles[centerIndex].Low;
            var isSwingLow = true;

            for (var offset = 1; offset <= leftBars; offset++)
            {
                // Ties disqualify: an equal low beside the center means it is not a strict swing
                // low.
                if (centerLow >= candles[centerIndex - offset].Low)
                {
                    isSwingLow = false;
                    break;
                }
            }

            if (!isSwingLow)
            {
                continue;
            }

            for (var offset = 1; offset <= rightBars; offset++)
            {
                if (centerLow >= candles[centerIndex + offset].Low)
                {
                    isSwingLow = false;
                    break;
                }
            }

            if (!isSwingLow)
            {
                continue;
            }

            // Uses the pivot candle's CloseTime as the point's time.
            return new StructureSwingPoint(centerIndex, centerLow, candles[centerIndex].CloseTime);
        }

        return null;
    }

    public static StructureSwingPoint? FindLatestConfirmedSwingHigh(
        IReadOnlyList<Candle> candles,
        int currentIndex,
        int leftBars,
        int rightBars)
    {
        if (candles.Count == 0 || currentIndex < 0)
        {
            return null;
        }

        var maxCandidateIndex = Math.Min(candles.Count - 1 - rightBars, currentIndex - rightBars);
        if (maxCandidateIndex < leftBars)
        {
            return null;
        }

        for (var centerIndex = maxCandidateIndex; centerIndex >= leftBars; centerIndex--)
        {
            var centerHigh = candles[centerIndex].High;
            var isSwingHigh = true;

            for (var offset = 1; offset <= leftBars; offset++)
            {
                // Mirror of the swing-low test using <=, so an equal high on either side rejects
                // the center.
                if (centerHigh <= candles[centerIndex - offset].High)
                {
                    isSwingHigh = false;
                    break;
                }
            }

            if (!isSwingHigh)
            {
                continue;
            }

            for (var offset = 1; offset <= rightBars; offset++)
            {
                if (centerHigh <= candles[centerIndex + offset].High)
                {
                    isSwingHigh = false;
                    break;
                }
            }

            if (!isSwingHigh)
            {
                continue;
            }

            return new StructureSwingPoint(centerIndex, centerHigh, candles[centerIndex].CloseTime);
        }

        return null;
    }
}
