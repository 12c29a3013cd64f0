// Stand-in for the candle intervals of Binance (1s..1M, UTC) and OKX (1m..3M; bars of 6H and up
// without the "utc" suffix open at Hong Kong midnight, UTC+8).
namespace ExchangeStandIn;

/// <summary>A candle interval: a fixed length aligned at an offset from the epoch, or whole calendar months.</summary>
internal sealed record KlineInterval(string Name, long Ms, long OffsetMs, int Months)
{
    private const long Minute = 60_000, Hour = 3_600_000, Day = 86_400_000;

    /// <summary>Open time of the candle that holds <paramref name="t"/> (ms).</summary>
    public long Floor(long t)
    {
        if (Months == 0)
        {
            var x = t - OffsetMs;
            return (x >= 0 ? x / Ms : -((-x + Ms - 1) / Ms)) * Ms + OffsetMs;
        }
        var d = DateTimeOffset.FromUnixTimeMilliseconds(t - OffsetMs);
        var idx = d.Year * 12 + d.Month - 1;
        idx -= idx % Months;
        return new DateTimeOffset(idx / 12, idx % 12 + 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds() + OffsetMs;
    }

    /// <summary>Open time of the next candle.</summary>
    public long Next(long open) => Months == 0
        ? open + Ms
        : DateTimeOffset.FromUnixTimeMilliseconds(open - OffsetMs).AddMonths(Months).ToUnixTimeMilliseconds() + OffsetMs;

    /// <summary>Open time of the previous candle.</summary>
    public long Prev(long open) => Floor(open - 1);

    /// <summary>Binance interval names: 1s 1m 3m 5m 15m 30m 1h 2h 4h 6h 8h 12h 1d 3d 1w 1M.</summary>
    public static KlineInterval? ParseBinance(string? s) => s switch
    {
        "1s" => new(s, 1000, 0, 0),
        "1m" or "3m" or "5m" or "15m" or "30m" => new(s, int.Parse(s[..^1]) * Minute, 0, 0),
        "1h" or "2h" or "4h" or "6h" or "8h" or "12h" => new(s, int.Parse(s[..^1]) * Hour, 0, 0),
        "1d" or "3d" => new(s, int.Parse(s[..^1]) * Day, 0, 0),
        "1w" => new(s, 7 * Day, 4 * Day, 0), // weeks open on Monday; 1970-01-05 was a Monday
        "1M" => new(s, 0, 0, 1),
        _ => null
    };

    /// <summary>OKX bar names (case-sensitive, as OKX documents them), e.g. 1m 1H 4H 1D 1Dutc 1W 1M.</summary>
    public static KlineInterval? ParseOkx(string? bar)
    {
        if (string.IsNullOrEmpty(bar)) return null;
        var utc = bar.EndsWith("utc", StringComparison.Ordinal);
        var core = utc ? bar[..^3] : bar;
        var hk = utc ? 0 : -8 * Hour; // Hong Kong midnight is 16:00 UTC
        var iv = core switch
        {
            "1s" when !utc => new KlineInterval(bar, 1000, 0, 0),
            "1m" or "3m" or "5m" or "15m" or "30m" when !utc => new KlineInterval(bar, int.Parse(core[..^1]) * Minute, 0, 0),
            "1H" or "2H" or "4H" when !utc => new KlineInterval(bar, int.Parse(core[..^1]) * Hour, 0, 0),
            "6H" or "12H" => new KlineInterval(bar, int.Parse(core[..^1]) * Hour, hk, 0),
            "1D" or "2D" or "3D" => new KlineInterval(bar, int.Parse(core[..^1]) * Day, hk, 0),
            "1W" => new KlineInterval(bar, 7 * Day, 4 * Day + hk, 0),
            "1M" or "3M" => new KlineInterval(bar, 0, hk, int.Parse(core[..^1])),
            _ => null
        };
        return iv;
    }
}
