/*
 * Signals a long entry when the fast simple moving average of closes crosses above the slow one on
 * the latest candle, and a long exit when it crosses back below. Evaluate turns the candle history
 * into Skender quotes, computes both SMA series with that library and compares their last two
 * values. It never opens or closes shorts.
 */
using System;
using System.Globalization;
using System.Linq;
using Dalnono.Backtest.Backtest;
using Dalnono.Domain.Signals;
using Dalnono.Strategies.Abstractions;
using Skender.Stock.Indicators;

namespace Dalnono.Strategies.BuiltIn;

public sealed class SmaCrossStrategy : IStrategy
{
    private readonly int _fastPeriod;
    private readonly int _slowPeriod;

    public string Name => $"SMA Cross ({_fastPeriod},{_slowPeriod})";

    /// <summary>
    /// Both periods must be positive with fast strictly below slow: (10, 20) is accepted and (20,
    /// 20) throws.
    /// </summary>
    public SmaCrossStrategy(int fastPeriod, int slowPeriod)
    {
        if (fastPeriod <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fastPeriod), "Fast period must be greater than zero.");
        }

        if (slowPeriod <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(slowPeriod), "Slow period must be greater than zero.");
        }

        if (fastPeriod >= slowPeriod)
        {
            throw new ArgumentException("Fast period must be less than slow period.");
        }

        _fastPeriod = fastPeriod;
        _slowPeriod = slowPeriod;
    }

    public Signal Evaluate(StrategyContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // The slow SMA first has a value at index slowPeriod - 1, so slowPeriod + 1 candles give
        // the two values a cross needs; slow 20 needs 21 candles.
        if (context.History.Count < _slowPeriod + 1)
        {
            return Signal.None();
        }

        var quotes = context.History.Select(ToQuote).ToList();
        var fastSeries = quotes.GetSma(_fastPeriod).ToList();
        var slowSeries = quotes.GetSma(_slowPeriod).ToList();

        if (fastSeries.Count < 2 || slowSeries.Count < 2)
        {
            return Signal.None();
        }

        var fastPrev = fastSeries[^2].Sma;
        var fastNow = fastSeries[^1].Sma;
        var slowPrev = slowSeries[^2].Sma;
        var slowNow = slowSeries[^1].Sma;

        if (fastPrev is null || fastNow is null || slowPrev is null || slowNow is null)
        {
            return Signal.None();
        }

        // Buy fires when not already long, whether flat or short; the fast average must be at or
        // below the slow one before and strictly above it now.
        if (context.CurrentPosition?.IsLong != true &&
            fastPrev.Value <= slowPrev.Value &&
            fastNow.Value > slowNow.Value)
        {
            return new Signal
            {
                Type = SignalType.Buy,
                Reason = DescribeCross("crossed above", fastPrev.Value, fastNow.Value, slowPrev.Value, slowNow.Value)
            };
        }

        // Only an open long is closed; a cross below while flat or short yields None.
        if (context.CurrentPosition?.IsLong == true &&
            fastPrev.Value >= slowPrev.Value &&
            fastNow.Value < slowNow.Value)
        {
            return new Signal
            {
                Type = SignalType.CloseLong,
                Reason = DescribeCross("crossed below", fastPrev.Value, fastNow.Value, slowPrev.Value, slowNow.Value)
            };
        }

        return Signal.None();
    }

    private string DescribeCross(string action, double fastPrev, double fastNow, double slowPrev, double slowNow)
    {
        return $"SMA({_fastPeriod}) {action} SMA({_slowPeriod}) " +
               $"(prev {FormatDecimal(fastPrev)} vs {FormatDecimal(slowPrev)}, " +
               $"now {FormatDecimal(fastNow)} vs {FormatDecimal(slowNow)})";
    }

    /// <summary>
    /// Shows up to four decimals with no trailing zeros in the invariant culture: 101.23456 becomes
    /// "101.2346".
    /// </summary>
    private static string FormatDecimal(double value)
    {
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The candle's open time becomes the quote date, converted to UTC.
    /// </summary>
    private static Quote ToQuote(Dalnono.Domain.Market.Entities.Candle candle)
    {
        return new Quote
        {
            Date = candle.OpenTime.UtcDateTime,
            Open = candle.Open,
            High = candle.High,
            Low = candle.Low,
            Close = candle.Close,
            Volume = candle.Volume
        };
    }
}
