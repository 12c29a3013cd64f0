/*
 * Decides whether an open or add signal may go ahead by checking the volatility and, optionally,
 * the trend strength of the candle history. Evaluate first computes ATR as a percentage of the
 * latest close and blocks when it falls outside the configured band. Only when the ADX guard is
 * enabled and the entry is a trend entry does it then compute ADX and block weak trends. ATR and
 * ADX both build on ComputeTrueRange and use Wilder-style smoothing. Missing or insufficient data
 * leads to an allow, never a block.
 */
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Signals;

namespace Dalnono.Domain.Trading.Filters;

/// <summary>
/// 第一版过滤层：
/// 1. 用 ATR 百分比识别极端波动环境；
/// 2. 可选用 ADX 过滤趋势开仓中的弱趋势。
/// </summary>
public sealed class SimpleMarketFilter : ITradeFilter
{
    public TradeFilterDecision Evaluate(TradeFilterContext context, TradeFilterOptions options)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(options);

        // Only Open and Add signals are examined, so exits and empty signals pass regardless of
        // market conditions.
        if (!IsEntrySignal(context.Signal))
        {
            return TradeFilterDecision.Allow("过滤层放行：平仓或无信号不做拦截。");
        }

        if (context.Candles.Count == 0)
        {
            return TradeFilterDecision.Allow("过滤层放行：样本不足，暂不拦截。");
        }

        // Normalizing here as well keeps direct calls from smoothing with a zero or negative
        // period, which would divide by zero.
        var resolved = options.Normalize();
        var atrPercent = ComputeAtrPercent(context.Candles, resolved.AtrPeriod);

        if (atrPercent is null)
        {
            return TradeFilterDecision.Allow("过滤层放行：ATR 样本不足，暂不拦截。");
        }

        // Both bounds are exclusive tests, so an ATR exactly equal to the minimum or the maximum
        // still passes.
        if (atrPercent.Value < resolved.MinAtrPercent)
        {
            return TradeFilterDecision.Block($"过滤层拦截：ATR 过低（{atrPercent.Value:0.##}%），跳过本次开仓。");
        }

        if (atrPercent.Value > resolved.MaxAtrPercent)
        {
            return TradeFilterDecision.Block($"过滤层拦截：ATR 过高（{atrPercent.Value:0.##}%），跳过本次开仓。");
        }

        // If ADX is not required, passing the volatility band is enough to allow the signal.
        if (!resolved.EnableAdxGuard || !context.IsTrendEntry)
        {
            return TradeFilterDecision.Allow("过滤层放行：波动率正常。");
        }

        var adx = ComputeAdx(context.Candles, resolved.AdxPeriod);

        if (adx is null)
        {
            return TradeFilterDecision.Allow("过滤层放行：ADX 样本不足，暂不拦截。");
        }

        if (adx.Value < resolved.MinAdx)
        {
            return TradeFilterDecision.Block($"过滤层拦截：ADX 偏低（{adx.Value:0.##}），跳过本次趋势开仓。");
        }

        return TradeFilterDecision.Allow("过滤层放行：波动率正常。");
    }

    private static bool IsEntrySignal(Signal signal)
    {
        return signal.Type is SignalType.Open or SignalType.Add;
    }

    private static decimal? ComputeAtrPercent(IReadOnlyList<Candle> candles, int period)
    {
        var atr = ComputeAtr(candles, period);

        if (atr is null)
        {
            return null;
        }

        // The last candle is treated as the latest one; a zero or negative close yields null,
        // which the caller treats as an allow.
        var latestClose = candles[^1].Close;

        return latestClose <= 0m
            ? null
            : (atr.Value / latestClose) * 100m;
    }

    private static decimal? ComputeAtr(IReadOnlyList<Candle> candles, int period)
    {
        if (candles.Count == 0)
        {
            return null;
        }

        // The first candle has no previous close, so its true range is just high minus low.
        var trueRanges = new List<decimal>(candles.Count)
        {
            candles[0].High - candles[0].Low
        };

        for (var index = 1; index < candles.Count; index++)
        {
            trueRanges.Add(ComputeTrueRange(candles[index], candles[index - 1].Close));
        }

        // At least period candles are needed to seed the average.
        if (trueRanges.Count < period)
        {
            return null;
        }

        // The seed is the simple mean of the first period true ranges; each later value is blended
        // in with weight 1/period. Example with period 3 and ranges 2, 4, 6, 8: the seed is 4,
        // then (4×2+8)/3 ≈ 5.33.
        var atr = trueRanges.Take(period).Average();

        for (var index = period; index < trueRanges.Count; index++)
        {
            atr = ((atr * (period - 1)) + trueRanges[index]) / period;
        }

        return atr;
    }

    private static decimal? ComputeAdx(IReadOnlyList<Candle> candles, int period)
    {
        // The ADX needs period true ranges for the seed window plus period DX values, so at least
        // 2×period+1 candles are required; with period 14 that is 29 candles, giving 28 ranges.
        if (candles.Count <= period * 2)
        {
            return null;
        }

        var trueRanges = new List<decimal>(candles.Count - 1);
        var plusDm = new List<decimal>(candles.Count - 1);
        var minusDm = new List<decimal>(candles.Count - 1);

        for (var index = 1; index < candles.Count; index++)
        {
            var current = candles[index];
            var previous = candles[index - 1];
            var upMove = current.High - previous.High;
            var downMove = previous.Low - current.Low;

            trueRanges.Add(ComputeTrueRange(current, previous.Close));
            // Only the larger move counts, and only when it is positive; equal up and down moves
            // give zero to both sides.
            plusDm.Add(upMove > downMove && upMove > 0m ? upMove : 0m);
            minusDm.Add(downMove > upMove && downMove > 0m ? downMove : 0m);
        }

        if (trueRanges.Count < period * 2)
        {
            return null;
        }

        var trWindow = trueRanges.Take(period).Sum();
        var plusWindow = plusDm.Take(period).Sum();
        var minusWindow = minusDm.Take(period).Sum();
        var dx = new List<decimal>();

        for (var index = period; index < trueRanges.Count; index++)
        {
            // This is a Wilder running sum: it drops one period's share of the old sum and adds
            // the new value. The seed window itself produces no DX.
            trWindow = trWindow - (trWindow / period) + trueRanges[index];
            plusWindow = plusWindow - (plusWindow / period) + plusDm[index];
            minusWindow = minusWindow - (minusWindow / period) + minusDm[index];

            // Flat candles with zero range would divide by zero, so they record a DX of 0.
            if (trWindow <= 0m)
            {
                dx.Add(0m);
                continue;
            }

            var plusDi = (plusWindow / trWindow) * 100m;
            var minusDi = (minusWindow / trWindow) * 100m;
            var denominator = plusDi + minusDi;
            // For example, +DI 30 and −DI 10 give |20|/40×100 = 50.
            var dxValue = denominator <= 0m
                ? 0m
                : (Math.Abs(plusDi - minusDi) / denominator) * 100m;

            dx.Add(dxValue);
        }

        if (dx.Count < period)
        {
            return null;
        }

        // The DX series is smoothed the same way as ATR: it is seeded with a mean and then blended
        // at 1/period.
        var adx = dx.Take(period).Average();

        for (var index = period; index < dx.Count; index++)
        {
            adx = ((adx * (period - 1)) + dx[index]) / period;
        }

        return adx;
    }

    /// <summary>
    /// Taking the largest of the three distances also covers gaps. For example, high 105, low 100
    /// and previous close 95 give 5, 10 and 5, so the true range is 10.
    /// </summary>
    private static decimal ComputeTrueRange(Candle candle, decimal previousClose)
    {
        var highLow = candle.High - candle.Low;
        var highClose = Math.Abs(candle.High - previousClose);
        var lowClose = Math.Abs(candle.Low - previousClose);

        return Math.Max(highLow, Math.Max(highClose, lowClose));
    }
}
