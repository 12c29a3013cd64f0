/*
 * Validates a bot's live-candle subscription request and turns it into a LiveCandleSubscription,
 * throwing an ArgumentException for any blank field.
 */
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.Host.Controllers;

public sealed record LiveTradingBotSubscriptionRequest(
    string Exchange,
    string MarketType,
    string Symbol,
    string Timeframe)
{
    public LiveCandleSubscription ToSubscription()
    {
        if (string.IsNullOrWhiteSpace(Exchange))
        {
            throw new ArgumentException("Exchange is required.");
        }
        if (string.IsNullOrWhiteSpace(MarketType))
        {
            throw new ArgumentException("MarketType is required.");
        }
        if (string.IsNullOrWhiteSpace(Symbol))
        {
            throw new ArgumentException("Symbol is required.");
        }
        if (string.IsNullOrWhiteSpace(Timeframe))
        {
            throw new ArgumentException("Timeframe is required.");
        }
        // Fields are checked in order, so the first blank one names the error. Surviving values
        // are trimmed, e.g. " BTCUSDT " becomes "BTCUSDT".
        return new LiveCandleSubscription(Exchange.Trim(), MarketType.Trim(), Symbol.Trim(), Timeframe.Trim());
    }
}
