using Dalnono.Application.Backtest;

namespace Dalnono.Application.MarketData;

/// <summary>
/// Tells where closed candles end, so coverage checks and REST tail fetches never ask for a
/// candle that is still open.
/// </summary>
public static class CoverageIntervalHelper
{
    /// <summary>Mondays start Binance's weekly candles; 1970-01-05 is the first Monday after the Unix epoch.</summary>
    private static readonly DateTimeOffset WeekAnchor = new(1970, 1, 5, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Returns the close time of the latest fully closed candle: the open of the current candle
    /// minus one millisecond, matching a candle's close_time (open + interval - 1 ms). An interval
    /// that cannot be parsed gives <paramref name="now"/> unchanged.
    /// </summary>
    public static DateTimeOffset GetLatestClosedCandleEnd(DateTimeOffset now, string interval)
    {
        var step = BacktestIntervalHelper.TryParseIntervalDuration(interval);
        if (step is null)
        {
            return now;
        }

        var utcNow = now.ToUniversalTime();
        var anchor = step.Value.Ticks % TimeSpan.TicksPerDay == 0 && step.Value.Days % 7 == 0
            ? WeekAnchor
            : DateTimeOffset.UnixEpoch;
        var elapsed = utcNow.UtcTicks - anchor.UtcTicks;
        var currentOpen = anchor.AddTicks(elapsed - (elapsed % step.Value.Ticks));
        return currentOpen.AddMilliseconds(-1);
    }
}
