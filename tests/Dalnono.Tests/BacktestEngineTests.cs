/*
 * Runs the backtest engine directly, with no host, on sixty made one-minute candles and checks the
 * single trade the built-in AlwaysBuyOnce template produces. It also checks the candle-count
 * estimate for a minute interval and for a monthly one.
 */
using Dalnono.Application.Backtest;
using Dalnono.Domain.Backtest;
using Dalnono.Domain.Backtest.Enums;
using Dalnono.Domain.Market.Entities;
using Dalnono.Infrastructure.Backtest;
using Dalnono.Infrastructure.Backtest.CapitalManager;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Dalnono.Tests;

/// <summary>The registered backtest engine, run on made candles with a built-in template.</summary>
public class BacktestEngineTests
{
    [Fact]
    public async Task AlwaysBuyOnce_on_a_rising_series_gives_one_winning_trade()
    {
        var start = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // Closes climb by one each minute, from 100 at minute 0 to 159 at minute 59, so a long
        // opened early and closed later gains. Each candle closes one millisecond before the next
        // opens.
        var candles = Enumerable.Range(0, 60).Select(i =>
        {
            var price = 100m + i;
            return new Candle
            {
                Market = "spot",
                Symbol = "BTCUSDT",
                Interval = "1m",
                OpenTime = start.AddMinutes(i),
                CloseTime = start.AddMinutes(i + 1).AddMilliseconds(-1),
                Open = price,
                High = price + 0.5m,
                Low = price - 0.5m,
                Close = price,
                Volume = 10m
            };
        }).ToList();
        // Each trade uses a fixed 1000 of the 10000 starting capital at leverage 1. The cap of 10
        // trades sits well above the one trade expected.
        var settings = new BacktestStrategySettings
        {
            CapitalManagementType = TradeAmountManagerType.FixedAmount,
            FixedAmount = 1000m,
            InitialCapital = 10000m,
            Leverage = 1,
            MaxTradeCount = 10
        };
        var engine = new BacktestEngine(
            new BackTestTradeAmountManagerFactory(NullLoggerFactory.Instance),
            NullLogger<BacktestEngine>.Instance,
            NullLoggerFactory.Instance);

        // The template gets an empty parameter dictionary, and every optional input after the
        // settings is left null.
        var result = await engine.RunAsync(
            "BTCUSDT",
            candles,
            "AlwaysBuyOnce",
            new Dictionary<string, object?>(),
            settings,
            null,
            null,
            null,
            null,
            null,
            CancellationToken.None);

        var trade = Assert.Single(result.Trades);
        Assert.Equal("BTCUSDT", result.Symbol);
        Assert.True(trade.CloseRate > trade.OpenRate);
        Assert.True(trade.Profit > 0m);
        Assert.True(result.FinalEquity > settings.InitialCapital);
    }

    [Fact]
    public void A_monthly_interval_gives_no_minute_based_candle_estimate()
    {
        var start = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);

        // Sixty days at 1M give an estimate of 0. Sixty minutes at 15m give 5, which is one more
        // than the 4 whole intervals that 60 / 15 yields.
        Assert.Equal(0, BacktestIntervalHelper.EstimateExpectedCandles(start, start.AddDays(60), "1M"));
        Assert.Equal(5, BacktestIntervalHelper.EstimateExpectedCandles(start, start.AddMinutes(60), "15m"));
    }
}
