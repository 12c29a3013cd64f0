/*
 * Produces entry and exit signals for the latest candle by combining a fast/slow EMA crossover, an
 * RSI level and a volume surge. The constructor reads tuning values from a loosely typed config
 * map, falling back to defaults, and validates them once. Evaluate then rebuilds every indicator
 * from the start of the history on each call through stateless private helpers. Entry checks run
 * before exit checks, and the first matching branch decides the signal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Dalnono.Backtest.Backtest;
using Dalnono.Domain.Signals;
using Dalnono.Strategies.Abstractions;

namespace Dalnono.Strategies.BuiltIn;

public sealed class FiveMinMomentumStrategy : IStrategy
{
    private readonly int _fastPeriod;
    private readonly int _slowPeriod;
    private readonly int _rsiPeriod;
    private readonly int _volPeriod;
    private readonly decimal _volMultiplier;
    private readonly decimal _longRsiThreshold;
    private readonly decimal _shortRsiThreshold;
    private readonly decimal _exitRsiOversold;
    private readonly decimal _exitRsiOverbought;
    /// <summary>
    /// Holds long, short or both after normalization; it gates only the entry branches, while the
    /// exit branches ignore it.
    /// </summary>
    private readonly string _direction;

    public string Name => $"5-Min Momentum (EMA{_fastPeriod}/{_slowPeriod}, RSI{_rsiPeriod})";

    /// <summary>
    /// Missing keys, a null map or values of unsupported type take the defaults shown; every value
    /// is read before validation, and the first failing rule throws.
    /// </summary>
    public FiveMinMomentumStrategy(IReadOnlyDictionary<string, object> config)
    {
        _fastPeriod = GetInt(config, "fastPeriod", 9);
        _slowPeriod = GetInt(config, "slowPeriod", 21);
        _rsiPeriod = GetInt(config, "rsiPeriod", 14);
        _volPeriod = GetInt(config, "volPeriod", 20);
        _volMultiplier = GetDecimal(config, "volMultiplier", 1.0m);
        _longRsiThreshold = GetDecimal(config, "longRsiThreshold", 50m);
        _shortRsiThreshold = GetDecimal(config, "shortRsiThreshold", 50m);
        _exitRsiOversold = GetDecimal(config, "exitRsiOversold", 35m);
        _exitRsiOverbought = GetDecimal(config, "exitRsiOverbought", 65m);
        // The aliases longOnly and shortOnly are mapped before validation, ignoring case; any
        // other value must then be exactly long, short or both, because the later check is
        // case-sensitive.
        _direction = NormalizeDirection(GetString(config, "direction", "both"));

        if (_fastPeriod < 1)
            throw new ArgumentOutOfRangeException(nameof(config), $"fastPeriod={_fastPeriod} must be >= 1.");
        if (_slowPeriod < 1)
            throw new ArgumentOutOfRangeException(nameof(config), $"slowPeriod={_slowPeriod} must be >= 1.");
        if (_fastPeriod >= _slowPeriod)
            throw new ArgumentException($"fastPeriod={_fastPeriod} must be < slowPeriod={_slowPeriod}.", nameof(config));
        if (_rsiPeriod < 2)
            throw new ArgumentOutOfRangeException(nameof(config), $"rsiPeriod={_rsiPeriod} must be >= 2.");
        if (_volPeriod < 1)
            throw new ArgumentOutOfRangeException(nameof(config), $"volPeriod={_volPeriod} must be >= 1.");
        if (_volMultiplier <= 0m)
            throw new ArgumentOutOfRangeException(nameof(config), $"volMultiplier={_volMultiplier} must be > 0.");
        if (_longRsiThreshold < 0 || _longRsiThreshold > 100)
            throw new ArgumentOutOfRangeException(nameof(config), $"longRsiThreshold={_longRsiThreshold} must be in [0, 100].");
        if (_shortRsiThreshold < 0 || _shortRsiThreshold > 100)
            throw new ArgumentOutOfRangeException(nameof(config), $"shortRsiThreshold={_shortRsiThreshold} must be in [0, 100].");
        if (_exitRsiOversold < 0 || _exitRsiOversold > 100)
            throw new ArgumentOutOfRangeException(nameof(config), $"exitRsiOversold={_exitRsiOversold} must be in [0, 100].");
        if (_exitRsiOverbought < 0 || _exitRsiOverbought > 100)
            throw new ArgumentOutOfRangeException(nameof(config), $"exitRsiOverbought={_exitRsiOverbought} must be in [0, 100].");
        // The exit bands must not overlap: a long exits below the oversold level and a short exits
        // above the overbought level.
        if (_exitRsiOversold >= _exitRsiOverbought)
            throw new ArgumentException($"exitRsiOversold={_exitRsiOversold} must be < exitRsiOverbought={_exitRsiOverbought}.", nameof(config));
        if (_direction is not ("long" or "short" or "both"))
            throw new ArgumentException($"direction='{_direction}' must be 'long', 'short', or 'both'.", nameof(config));
    }

    private static string NormalizeDirection(string direction)
    {
        if (string.Equals(direction, "longOnly", StringComparison.OrdinalIgnoreCase))
            return "long";
        if (string.Equals(direction, "shortOnly", StringComparison.OrdinalIgnoreCase))
            return "short";
        return direction;
    }

    public Signal Evaluate(StrategyContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        IReadOnlyList<Dalnono.Domain.Market.Entities.Candle> history = context.History;
        // With the defaults this is max(21, max(15, 21)) + 1 = 22 candles, so every helper below
        // has a full window at both the current and the previous index.
        int minCandles = Math.Max(_slowPeriod, Math.Max(_rsiPeriod + 1, _volPeriod + 1)) + 1;

        if (history.Count < minCandles)
            return Signal.None();

        int curIdx = history.Count - 1;
        int prevIdx = curIdx - 1;

        // EMA(fast) and EMA(slow) at current and previous candle
        decimal? fastNow = ComputeEma(history, _fastPeriod, curIdx);
        // Each EMA is rebuilt from index 0, so the previous-candle value is a separate full pass
        // that ends one candle earlier.
        decimal? fastPrev = ComputeEma(history, _fastPeriod, prevIdx);
        decimal? slowNow = ComputeEma(history, _slowPeriod, curIdx);
        decimal? slowPrev = ComputeEma(history, _slowPeriod, prevIdx);

        // RSI at current candle
        decimal? rsi = ComputeRsi(history, _rsiPeriod, curIdx);

        // Volume: current candle volume vs SMA of volume
        decimal currentVolume = history[curIdx].Volume;
        // The average includes the current candle's own volume.
        decimal? volSma = ComputeSmaVolume(history, _volPeriod, curIdx);

        // A null from any helper means its window does not fit, so no partial decision is made.
        if (fastNow is null || fastPrev is null || slowNow is null || slowPrev is null || rsi is null || volSma is null)
            return Signal.None();

        // A zero average gives no confirmation. Example: an SMA of 1000 with multiplier 1.5 needs
        // current volume above 1500.
        bool hasVolume = volSma.Value > 0 && currentVolume > volSma.Value * _volMultiplier;

        // EMA crossover conditions
        bool crossOver = fastNow > slowNow && fastPrev <= slowPrev;      // fast crossed above slow
        // A cross needs strict separation now and equality or the opposite side before; two EMAs
        // that are equal now count as neither cross.
        bool crossUnder = fastNow < slowNow && fastPrev >= slowPrev;      // fast crossed below slow

        // Filled by at most one branch, since every branch that adds to it returns.
        var reasons = new List<string>();

        // --- Long entry: EMA cross above + RSI > threshold + volume confirm ---
        if (crossOver && rsi > _longRsiThreshold && hasVolume &&
            (_direction == "both" || _direction == "long"))
        {
            // Entries ignore the current position, so Buy can be returned while already long.
            // Because this block runs first, it wins over any exit.
            reasons.Add($"EMA{_fastPeriod}↑EMA{_slowPeriod}");
            reasons.Add($"RSI{_rsiPeriod}={rsi:F1}>{_longRsiThreshold}");
            reasons.Add($"Vol>{_volMultiplier}xSMA{_volPeriod}");

            return new Signal
            {
                Type = SignalType.Buy,
                Reason = string.Join("; ", reasons)
            };
        }

        // --- Short entry: EMA cross under + RSI < threshold + volume confirm ---
        if (crossUnder && rsi < _shortRsiThreshold && hasVolume &&
            (_direction == "both" || _direction == "short"))
        {
            // Checked before the exits, so a long position with shorts allowed gets Sell rather
            // than CloseLong when the cross-under also meets the RSI and volume rules.
            reasons.Add($"EMA{_fastPeriod}↓EMA{_slowPeriod}");
            reasons.Add($"RSI{_rsiPeriod}={rsi:F1}<{_shortRsiThreshold}");
            reasons.Add($"Vol>{_volMultiplier}xSMA{_volPeriod}");

            return new Signal
            {
                Type = SignalType.Sell,
                Reason = string.Join("; ", reasons)
            };
        }

        // --- Long exit: opposite cross under OR RSI oversold ---
        if (context.CurrentPosition?.IsLong == true && (crossUnder || rsi < _exitRsiOversold))
        {
            // Either condition alone triggers the exit, and the reason lists whichever held; a
            // null position skips this block.
            if (crossUnder) reasons.Add($"EMA{_fastPeriod}↓EMA{_slowPeriod} exit");
            if (rsi < _exitRsiOversold) reasons.Add($"RSI{_rsiPeriod}={rsi:F1}<{_exitRsiOversold}");

            return new Signal
            {
                Type = SignalType.CloseLong,
                Reason = string.Join("; ", reasons)
            };
        }

        // --- Short exit: opposite cross over OR RSI overbought ---
        if (context.CurrentPosition?.IsShort == true && (crossOver || rsi > _exitRsiOverbought))
        {
            // Mirrors the long exit for shorts, using the overbought level and the opposite cross.
            if (crossOver) reasons.Add($"EMA{_fastPeriod}↑EMA{_slowPeriod} exit");
            if (rsi > _exitRsiOverbought) reasons.Add($"RSI{_rsiPeriod}={rsi:F1}>{_exitRsiOverbought}");

            return new Signal
            {
                Type = SignalType.CloseShort,
                Reason = string.Join("; ", reasons)
            };
        }

        return Signal.None();
    }

    // ------------------------------------------------------------------
    // Internal indicator computation
    // ------------------------------------------------------------------

    private static decimal? ComputeEma(
        IReadOnlyList<Dalnono.Domain.Market.Entities.Candle> history,
        int period,
        int index)
    {
        // The seed window covers indices 0 to period - 1, so index must reach at least its end; a
        // period below 2 returns null.
        if (period < 2 || index < period - 1)
            return null;

        const int warmup = 1;
        // Smoothing factor: period 9 gives 0.2, so from an EMA of 100 a close of 105 moves it to
        // (105 - 100) * 0.2 + 100 = 101.
        decimal k = 2m / (period + 1);
        // Seeds with the simple average of the first period closes, the window ending at index
        // period - 1.
        decimal? ema = ComputeSmaClose(history, period, period - warmup);
        if (ema is null) return null;

        // Walks forward from the first candle after the seed to the requested index, so the result
        // depends on the whole history, not only the last period candles.
        for (int i = period - warmup + 1; i <= index; i++)
            ema = (history[i].Close - ema.Value) * k + ema.Value;

        return ema;
    }

    private static decimal? ComputeRsi(
        IReadOnlyList<Dalnono.Domain.Market.Entities.Candle> history,
        int period,
        int index)
    {
        // Needs period price changes, which take period + 1 closes.
        if (period < 1 || index < period)
            return null;

        decimal gains = 0, losses = 0;
        // The seed averages use the first period changes of the history, not the window ending at
        // index; a zero change adds to neither sum.
        for (int i = 1; i <= period; i++)
        {
            decimal delta = history[i].Close - history[i - 1].Close;
            if (delta >= 0)
                gains += delta;
            else
                losses -= delta;
        }

        decimal avgGain = gains / period;
        decimal avgLoss = losses / period;

        // Wilder smoothing gives each later change a weight of 1/period. With period 14, an
        // avgGain of 1 and a new gain of 2 give (1 * 13 + 2) / 14 ≈ 1.071.
        for (int i = period + 1; i <= index; i++)
        {
            decimal delta = history[i].Close - history[i - 1].Close;
            decimal gain = delta > 0 ? delta : 0;
            decimal loss = delta < 0 ? -delta : 0;

            avgGain = (avgGain * (period - 1) + gain) / period;
            avgLoss = (avgLoss * (period - 1) + loss) / period;
        }

        // No losses, including a fully flat series, reads as 100 and avoids a division by zero.
        if (avgLoss == 0)
            return 100m;

        // Example: avgGain 1 and avgLoss 0.5 give rs 2 and an RSI of 100 - 100 / 3 ≈ 66.7.
        decimal rs = avgGain / avgLoss;
        return 100m - 100m / (1m + rs);
    }

    private static decimal? ComputeSmaClose(
        IReadOnlyList<Dalnono.Domain.Market.Entities.Candle> history,
        int period,
        int index)
    {
        // Averages the closes in the period-long window that ends at index, inclusive; returns
        // null when that window would start before index 0.
        if (period < 1 || index - period + 1 < 0)
            return null;

        decimal sum = 0;
        for (int i = index - period + 1; i <= index; i++)
            sum += history[i].Close;

        return sum / period;
    }

    private static decimal? ComputeSmaVolume(
        IReadOnlyList<Dalnono.Domain.Market.Entities.Candle> history,
        int period,
        int index)
    {
        // Same window rule as ComputeSmaClose, applied to volume.
        if (period < 1 || index - period + 1 < 0)
            return null;

        decimal sum = 0;
        for (int i = index - period + 1; i <= index; i++)
            sum += history[i].Volume;

        return sum / period;
    }

    private static int GetInt(IReadOnlyDictionary<string, object> config, string key, int fallback)
    {
        object? val = TryGetConfigValue(config, key);
        // Fractional numbers are truncated toward zero, so 9.7 becomes 9; strings go through
        // int.TryParse, and unparsable ones use the fallback.
        return val switch
        {
            int i => i,
            long l => (int)l,
            double d => (int)d,
            decimal dec => (int)dec,
            string s when int.TryParse(s, out int p) => p,
            _ => fallback
        };
    }

    private static decimal GetDecimal(IReadOnlyDictionary<string, object> config, string key, decimal fallback)
    {
        object? val = TryGetConfigValue(config, key);
        // Strings are parsed with the invariant culture, so "1.5" reads as 1.5 on any machine
        // locale; other types use the fallback.
        return val switch
        {
            decimal d => d,
            int i => i,
            long l => l,
            double dbl => (decimal)dbl,
            string s when decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal p) => p,
            _ => fallback
        };
    }

    private static string GetString(IReadOnlyDictionary<string, object> config, string key, string fallback)
    {
        // Blank or whitespace strings and non-string values use the fallback.
        return TryGetConfigValue(config, key) is string s && !string.IsNullOrWhiteSpace(s)
            ? s
            : fallback;
    }

    private static object? TryGetConfigValue(IReadOnlyDictionary<string, object> config, string key)
    {
        if (config is null)
            return null;

        // A linear scan makes key matching ignore case whatever comparer the map uses; the first
        // match in enumeration order wins.
        foreach (KeyValuePair<string, object> pair in config)
        {
            if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                return pair.Value;
        }

        return null;
    }
}
