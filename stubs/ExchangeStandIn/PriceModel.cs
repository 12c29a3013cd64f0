// Stand-in for the market itself behind Binance and OKX: one deterministic price series per pair, so
// REST klines, WebSocket klines and archive zips all serve the same candles.
using System.Collections.Concurrent;

namespace ExchangeStandIn;

/// <summary>
/// The price is a smooth function of time: a few slow sine waves (week, day, 3 h, 40 min) plus two layers
/// of hashed "value noise" with knots every 10 minutes and every minute, all phased by a hash of the pair.
/// A candle of any interval of a minute or more is built from 1-minute candles (open = price at the
/// minute, close = price at the next minute, a hashed wick and volume), so the same instant always
/// gives the same candle whichever route serves it. 1-second candles are sampled from the same price.
/// </summary>
internal static class PriceModel
{
    private const long Minute = 60_000, Hour = 3_600_000, Day = 86_400_000;
    private static readonly ConcurrentDictionary<(ulong, long, long), Agg> BlockCache = new();

    /// <summary>No candles before 2017-01-01 UTC, as if every pair was listed then (the archive starts there too).</summary>
    public const long Listing = 1_483_228_800_000;

    /// <summary>Aggregate of a run of minutes.</summary>
    private readonly record struct Agg(double O, double H, double L, double C, double V, double Q, long N, double Tb, double Tbq)
    {
        public Agg Then(Agg b) => new(O, Math.Max(H, b.H), Math.Min(L, b.L), b.C, V + b.V, Q + b.Q, N + b.N, Tb + b.Tb, Tbq + b.Tbq);
    }

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Price of the pair at <paramref name="ms"/>.</summary>
    public static double Price(SymbolSpec spec, long ms)
    {
        var s = spec.Seed;
        var t = ms / 1000.0;
        double Wave(double period, double amp, int salt) => amp * Math.Sin(2 * Math.PI * t / period + 2 * Math.PI * Unit(s, 0, salt));
        var x = Wave(604_800, 0.06, 1) + Wave(86_400, 0.02, 2) + Wave(10_800, 0.008, 3) + Wave(2_400, 0.003, 4)
                + 0.004 * Noise(s, t, 600, 5) + 0.0015 * Noise(s, t, 60, 6);
        return spec.BasePrice * Math.Exp(x);
    }

    /// <summary>The current price rounded to the pair's tick, the price orders fill at.</summary>
    public static decimal Last(SymbolSpec spec) => spec.RoundPx(Price(spec, Now));

    /// <summary>The candle opening at <paramref name="open"/>; if it has not ended by <paramref name="now"/> it is the open candle so far.</summary>
    public static KlineCandle Candle(SymbolSpec spec, KlineInterval iv, long open, long now)
    {
        var end = iv.Next(open);
        var a = iv.Ms is > 0 and < Minute ? Seconds(spec, open, Math.Min(end, now)) : Range(spec, open, end, now);
        return new KlineCandle(open, end - 1, a.O, a.H, a.L, a.C, a.V, a.Q, a.N, a.Tb, a.Tbq, end <= now);
    }

    /// <summary>Candles in time order: opens from <paramref name="from"/> to <paramref name="to"/> (inclusive), never past the open candle.</summary>
    public static List<KlineCandle> Series(SymbolSpec spec, KlineInterval iv, long? from, long? to, int limit, long now)
    {
        var last = iv.Floor(Math.Min(to ?? now, now));
        var opens = new List<long>();
        if (from is { } f)
        {
            for (var o = iv.Floor(f) < f ? iv.Next(iv.Floor(f)) : iv.Floor(f); o <= last && opens.Count < limit; o = iv.Next(o))
                if (o >= Listing) opens.Add(o);
        }
        else
        {
            for (var o = last; opens.Count < limit && o >= Listing; o = iv.Prev(o)) opens.Add(o);
            opens.Reverse();
        }
        return opens.Select(o => Candle(spec, iv, o, now)).ToList();
    }

    private static Agg Seconds(SymbolSpec spec, long a, long b)
    {
        var s = spec.Seed;
        var o = Price(spec, a);
        var c = Price(spec, Math.Max(b, a));
        var full = b - a >= 1000;
        var minuteVol = Minute1(spec, a - a % Minute).V;
        var v = minuteVol / 60 * (0.2 + 1.6 * Unit(s, a / 1000, 12)) * Math.Clamp((b - a) / 1000.0, 0, 1);
        var h = Math.Max(o, c) * (1 + (full ? 0.00005 * Unit(s, a / 1000, 13) : 0));
        var l = Math.Min(o, c) * (1 - (full ? 0.00005 * Unit(s, a / 1000, 14) : 0));
        var tb = v * (0.3 + 0.4 * Unit(s, a / 1000, 15));
        return new Agg(o, h, l, c, v, v * (o + c) / 2, (long)Math.Round(v / minuteVol * 150) + 1, tb, tb * (o + c) / 2);
    }

    /// <summary>
    /// Aggregates the minutes of [a, b) up to <paramref name="now"/>. Whole past UTC days and hours come
    /// from a cache (blocks no longer than <paramref name="maxBlock"/>), so long candles stay cheap.
    /// </summary>
    private static Agg Range(SymbolSpec spec, long a, long b, long now, long maxBlock = Day)
    {
        Agg? acc = null;
        for (var m = a; m < b && m < now;)
        {
            Agg part;
            var block = maxBlock >= Day && m % Day == 0 && m + Day <= b && m + Day <= now ? Day
                      : maxBlock >= Hour && m % Hour == 0 && m + Hour <= b && m + Hour <= now ? Hour : 0;
            if (block > 0)
            {
                var start = m;
                part = BlockCache.GetOrAdd((spec.Seed, block, m), _ => Range(spec, start, start + block, start + block, block == Day ? Hour : 0));
                m += block;
            }
            else if (m + Minute <= now)
            {
                part = Minute1(spec, m);
                m += Minute;
            }
            else
            {
                // The minute in progress: price so far, volume in proportion to the time gone.
                var full = Minute1(spec, m);
                var frac = (now - m) / (double)Minute;
                var o = Price(spec, m);
                var c = Price(spec, now);
                part = new Agg(o, Math.Max(o, c), Math.Min(o, c), c, full.V * frac, full.Q * frac, (long)(full.N * frac), full.Tb * frac, full.Tbq * frac);
                m = b;
            }
            acc = acc is { } x ? x.Then(part) : part;
        }
        if (acc is { } r) return r;
        var p = Price(spec, a);
        return new Agg(p, p, p, p, 0, 0, 0, 0, 0);
    }

    private static Agg Minute1(SymbolSpec spec, long m)
    {
        var s = spec.Seed;
        var i = m / Minute;
        var o = Price(spec, m);
        var c = Price(spec, m + Minute);
        var h = Math.Max(o, c) * (1 + 0.0003 + 0.0005 * Unit(s, i, 7));
        var l = Math.Min(o, c) * (1 - 0.0003 - 0.0005 * Unit(s, i, 8));
        var v = 200_000 / (spec.BasePrice * UsdPerQuote(spec)) * (0.4 + 1.2 * Unit(s, i, 9));
        var tb = v * (0.3 + 0.4 * Unit(s, i, 11));
        var mid = (o + c) / 2;
        return new Agg(o, h, l, c, v, v * mid, 20 + (long)(200 * Unit(s, i, 10)), tb, tb * mid);
    }

    private static double UsdPerQuote(SymbolSpec spec) => spec.Quote switch { "BTC" => 60000, "ETH" => 3000, "BNB" => 600, _ => 1 };

    /// <summary>Cosine-interpolated value noise in [-1, 1] with knots every <paramref name="period"/> seconds.</summary>
    private static double Noise(ulong seed, double t, double period, int salt)
    {
        var k = (long)Math.Floor(t / period);
        var f = t / period - k;
        var a = Unit(seed, k, salt) * 2 - 1;
        var b = Unit(seed, k + 1, salt) * 2 - 1;
        return a + (b - a) * (1 - Math.Cos(Math.PI * f)) / 2;
    }

    /// <summary>Stable hash of a text (FNV-1a), unlike string.GetHashCode which changes per process.</summary>
    public static ulong Seed(string text)
    {
        var h = 14695981039346656037UL;
        foreach (var ch in text) h = (h ^ ch) * 1099511628211UL;
        return h;
    }

    /// <summary>A uniform number in [0, 1) from a seed, an index and a salt.</summary>
    public static double Unit(ulong seed, long index, int salt)
        => (Mix(seed ^ Mix((ulong)index * 0x9E3779B97F4A7C15UL + (ulong)salt)) >> 11) * (1.0 / (1UL << 53));

    private static ulong Mix(ulong x)
    {
        x += 0x9E3779B97F4A7C15UL;
        x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
        x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
        return x ^ (x >> 31);
    }
}
