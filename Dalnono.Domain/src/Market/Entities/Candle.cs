/*
 * One candle bar for a market, symbol and interval: its open and close times, OHLC prices, base
 * and quote volume, trade count and taker-buy volumes. Every property is init-only, so a candle
 * cannot change after it is created. Market, Symbol and Interval are declared with default!, so
 * they stay null unless the initializer sets them.
 */
namespace Dalnono.Domain.Market.Entities;

public sealed class Candle
{
    public string Market { get; init; } = default!; // spot/um/cm
    public string Symbol { get; init; } = default!;
    public string Interval { get; init; } = default!; // e.g., 1m, 5m, 1h
    public DateTimeOffset OpenTime { get; init; }
    public decimal Open { get; init; }
    public decimal High { get; init; }
    public decimal Low { get; init; }
    public decimal Close { get; init; }
    public decimal Volume { get; init; }
    public DateTimeOffset CloseTime { get; init; }
    public decimal QuoteAssetVolume { get; init; }
    public long TradeCount { get; init; }
    public decimal TakerBuyBaseAssetVolume { get; init; }
    public decimal TakerBuyQuoteAssetVolume { get; init; }
}
