/*
 * Serves HTTP endpoints under api/live/candles that start and stop live candle subscriptions on
 * the injected feed and read cached candle snapshots. Subscribe and Unsubscribe bind a JSON body
 * into LiveCandleSubscriptionRequest, which checks and trims it into a LiveCandleSubscription
 * before the feed call, then echo the subscription's key fields back. GetLatest reads only from
 * the snapshot store and never calls the feed.
 */
using Dalnono.LiveTrading.Abstractions;
using Microsoft.AspNetCore.Mvc;

namespace Dalnono.Host.Controllers;

[ApiController]
[Route("api/live/candles")]
public sealed class LiveMarketController : ControllerBase
{
    private readonly ILiveCandleFeed _feed;
    private readonly Host.LiveTrading.LiveCandleSnapshotStore _snapshotStore;

    public LiveMarketController(
        ILiveCandleFeed feed,
        Host.LiveTrading.LiveCandleSnapshotStore snapshotStore)
    {
        _feed = feed;
        _snapshotStore = snapshotStore;
    }

    [HttpPost("subscribe")]
    public async Task<IActionResult> Subscribe(
        [FromBody] LiveCandleSubscriptionRequest request,
        CancellationToken cancellationToken)
    {
        // Any blank field makes this throw ArgumentException before the feed call, so a request
        // with a blank field never reaches SubscribeAsync.
        var subscription = request.ToSubscription();
        await _feed.SubscribeAsync(subscription, cancellationToken);
        // The anonymous object takes its property names from the subscription members, so the
        // response echoes the trimmed values; for example, " BTCUSDT " comes back as "BTCUSDT".
        return Ok(new
        {
            status = "subscribed",
            subscription.Exchange,
            subscription.MarketType,
            subscription.Symbol,
            subscription.Timeframe
        });
    }

    [HttpPost("unsubscribe")]
    public async Task<IActionResult> Unsubscribe(
        [FromBody] LiveCandleSubscriptionRequest request,
        CancellationToken cancellationToken)
    {
        var subscription = request.ToSubscription();
        await _feed.UnsubscribeAsync(subscription, cancellationToken);
        return Ok(new
        {
            status = "unsubscribed",
            subscription.Exchange,
            subscription.MarketType,
            subscription.Symbol,
            subscription.Timeframe
        });
    }

    [HttpGet("latest")]
    public IActionResult GetLatest(
        [FromQuery] string? exchange,
        [FromQuery] string? marketType,
        [FromQuery] string? symbol,
        [FromQuery] string? timeframe)
    {
        // A single blank parameter is enough to return the full list. For example, giving exchange
        // and symbol but leaving timeframe empty still returns every snapshot.
        if (string.IsNullOrWhiteSpace(exchange) ||
            string.IsNullOrWhiteSpace(marketType) ||
            string.IsNullOrWhiteSpace(symbol) ||
            string.IsNullOrWhiteSpace(timeframe))
        {
            return Ok(_snapshotStore.GetAll());
        }

        var snapshot = _snapshotStore.Get(exchange, marketType, symbol, timeframe);
        return snapshot is null ? NotFound() : Ok(snapshot);
    }
}

public sealed record LiveCandleSubscriptionRequest(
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

        // Trimming here gives the feed one subscription key for values that differ only by
        // surrounding whitespace.
        return new LiveCandleSubscription(
            Exchange.Trim(),
            MarketType.Trim(),
            Symbol.Trim(),
            Timeframe.Trim());
    }
}
