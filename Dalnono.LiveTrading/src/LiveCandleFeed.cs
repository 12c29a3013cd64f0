using System.Collections.Concurrent;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Internal;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;

namespace Dalnono.LiveTrading;

/// <summary>
/// Fans each accepted candle update out to every active listener. Exchange streams are shared per
/// subscription key under a reference count, so only the first subscribe and the last unsubscribe
/// reach the exchange.
/// </summary>
internal sealed class LiveCandleFeed : ILiveCandleFeed, IAsyncDisposable
{
    private readonly IReadOnlyDictionary<string, ILiveExchangeKlineStream> _streams;
    private readonly ILogger<LiveCandleFeed> _logger;
    /// <summary>
    /// Holds only positive counts: an entry is removed when its count falls to zero, so a missing
    /// key means no exchange subscription is held.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _subscriptionRefCounts = new();
    private readonly ConcurrentDictionary<Guid, Channel<LiveCandleUpdate>> _listeners = new();
    /// <summary>
    /// Per-subscription minimum-acceptable WebSocket generation. Populated on the
    /// first SubscribeAsync and refreshed after every resubscribe. PublishAsync
    /// drops a kline whose Generation is below the recorded minimum, so a late
    /// WebSocket message from a torn-down socket cannot leak into the strategy
    /// evaluator after recovery.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _minAcceptableGenerations
        = new(StringComparer.OrdinalIgnoreCase);

    public LiveCandleFeed(IEnumerable<ILiveExchangeKlineStream> streams, ILogger<LiveCandleFeed> logger)
    {
        // Throws if two streams report the same exchange, since ToDictionary rejects duplicate
        // keys; exchange names match case-insensitively.
        _streams = streams.ToDictionary(stream => stream.Exchange, StringComparer.OrdinalIgnoreCase);
        _logger = logger;
        foreach (var stream in _streams.Values)
        {
            stream.ConnectionStateChanged += OnStreamConnectionStateChanged;
        }
    }

    /// <summary>
    /// Bubbles a per-exchange WebSocket connection-state-changed event out of the
    /// feed. Registered with every underlying <see cref="ILiveExchangeKlineStream"/>
    /// at construction time.
    /// </summary>
    public event Action<LiveKlineStreamConnectionEvent>? ConnectionStateChanged;

    private void OnStreamConnectionStateChanged(LiveKlineStreamConnectionEvent connectionEvent)
    {
        var handlers = ConnectionStateChanged;
        if (handlers is null)
        {
            return;
        }

        // Isolate a handler's exception from poisoning the per-exchange stream's
        // receive loop: a throwing consumer must not be able to break the
        // WebSocket pump for an unrelated exchange.
        try
        {
            handlers(connectionEvent);
        }
        catch
        {
            // Consumers own their fault handling; we don't propagate or log here.
        }
    }

    internal long GetTrackedGeneration(string subscriptionKey)
        => _minAcceptableGenerations.TryGetValue(subscriptionKey, out var generation) ? generation : 0L;

    // Forced teardown of a stream subscription, bypassing the reference count.
    internal async ValueTask ForceTeardownAsync(
        LiveCandleSubscription subscription,
        CancellationToken cancellationToken = default)
    {
        var stream = ResolveStream(subscription.Exchange);
        await stream.UnsubscribeAsync(subscription, cancellationToken);
    }

    // Forced resubscribe of the kline stream. Refreshes _minAcceptableGenerations
    // after the new WebSocket is up so the genuine fresh-socket messages are no
    // longer dropped as stale-generation events.
    internal async ValueTask ForceResubscribeAsync(
        LiveCandleSubscription subscription,
        CancellationToken cancellationToken = default)
    {
        var stream = ResolveStream(subscription.Exchange);
        await stream.SubscribeAsync(
            subscription,
            PublishAsync,
            cancellationToken);

        var generation = stream.GetCurrentGeneration(subscription.Key);
        _minAcceptableGenerations[subscription.Key] = generation;
    }

    public IAsyncEnumerable<LiveCandleUpdate> ListenAsync(CancellationToken cancellationToken = default)
    {
        var listenerId = Guid.NewGuid();
        // Each listener gets its own 64-slot buffer. When a slow reader falls behind, the oldest
        // update is discarded so the publisher never blocks on this listener.
        var channel = Channel.CreateBounded<LiveCandleUpdate>(new BoundedChannelOptions(64)
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.DropOldest
        });
        // The listener is registered before enumeration begins, so updates published before the
        // first MoveNext are buffered rather than missed.
        _listeners[listenerId] = channel;

        return ReadListenerAsync(listenerId, channel, cancellationToken);
    }

    public async ValueTask SubscribeAsync(
        LiveCandleSubscription subscription,
        CancellationToken cancellationToken = default)
    {
        // Only the caller that moves the count from zero to one opens the exchange stream. Later
        // callers return at once, even while that first subscribe is still in flight.
        var count = _subscriptionRefCounts.AddOrUpdate(subscription.Key, 1, (_, current) => current + 1);
        if (count > 1)
        {
            return;
        }

        ILiveExchangeKlineStream stream;
        try
        {
            stream = ResolveStream(subscription.Exchange);
            await stream.SubscribeAsync(
                subscription,
                PublishAsync,
                cancellationToken);
        }
        catch
        {
            ReleaseSubscription(subscription.Key);
            throw;
        }

        // Capture the stream's freshly-bumped generation so the recovery path
        // has a floor below which any stale in-flight message is dropped.
        var generation = stream.GetCurrentGeneration(subscription.Key);
        _minAcceptableGenerations[subscription.Key] = generation;

        _logger.LogInformation(
            "Live candle subscribed. Exchange={Exchange}, MarketType={MarketType}, Symbol={Symbol}, Timeframe={Timeframe}",
            subscription.Exchange,
            subscription.MarketType,
            subscription.Symbol,
            subscription.Timeframe);
    }

    public async ValueTask UnsubscribeAsync(
        LiveCandleSubscription subscription,
        CancellationToken cancellationToken = default)
    {
        // The entry is removed before the exchange call, so a failing unsubscribe still leaves the
        // count cleared.
        if (!ReleaseSubscription(subscription.Key))
        {
            return;
        }

        var stream = ResolveStream(subscription.Exchange);
        await stream.UnsubscribeAsync(subscription, cancellationToken);

        _logger.LogInformation(
            "Live candle unsubscribed. Exchange={Exchange}, MarketType={MarketType}, Symbol={Symbol}, Timeframe={Timeframe}",
            subscription.Exchange,
            subscription.MarketType,
            subscription.Symbol,
            subscription.Timeframe);
    }

    /// <summary>
    /// Takes one holder off the key's count and removes the entry once the count is zero, so the
    /// caller that gets true is the one to close the exchange stream. An unknown key stores zero and
    /// is removed at once; extra releases clamp at zero instead of going negative. The entry is
    /// removed only while still zero, so a subscribe that arrived in between keeps its count.
    /// </summary>
    private bool ReleaseSubscription(string key)
    {
        var count = _subscriptionRefCounts.AddOrUpdate(key, 0, (_, current) => Math.Max(0, current - 1));
        return count == 0 && _subscriptionRefCounts.TryRemove(new KeyValuePair<string, int>(key, 0));
    }

    public async ValueTask DisposeAsync()
    {
        // Streams are disposed before listener channels are completed, which stops new publishes
        // before readers see end of stream.
        foreach (var stream in _streams.Values)
        {
            await stream.DisposeAsync();
        }

        foreach (var listener in _listeners.Values)
        {
            listener.Writer.TryComplete();
        }

        _listeners.Clear();
    }

    private async ValueTask PublishAsync(LiveCandleUpdate update)
    {
        // Recovery-generation guard: drop any kline whose stream-instance
        // generation is below the floor we recorded after the most recent
        // subscribe/resubscribe for this subscription. A late message from a
        // torn-down WebSocket therefore cannot bleed into the freshly-recovered
        // pump and reach the strategy evaluator.
        if (update.Generation != 0
            && _minAcceptableGenerations.TryGetValue(BuildKey(update), out var minGeneration)
            && update.Generation < minGeneration)
        {
            _logger.LogDebug(
                "Dropped stale-generation candle update. Exchange={Exchange}, Symbol={Symbol}, Timeframe={Timeframe}, Generation={Generation}, MinGeneration={MinGeneration}",
                update.Exchange,
                update.Symbol,
                update.Timeframe,
                update.Generation,
                minGeneration);
            return;
        }

        // Updates are written to listeners one after another, so a listener removed mid-loop may
        // still receive this update or see its write skipped.
        foreach (var listener in _listeners.Values)
        {
            // With DropOldest on a bounded channel, this write completes without waiting for
            // space. It throws only if that listener's channel has already been completed.
            try
            {
                await listener.Writer.WriteAsync(update);
            }
            catch (ChannelClosedException)
            {
            }
        }
    }

    /// <summary>
    /// Must produce the same string as subscription.Key for the floor lookup to match, for example
    /// "exch:spot:btcusdt:1m". Only the case differs freely, because the dictionary ignores it.
    /// </summary>
    private static string BuildKey(LiveCandleUpdate update)
        => $"{update.Exchange}:{update.MarketType}:{update.Symbol}:{update.Timeframe}".ToLowerInvariant();

    private async IAsyncEnumerable<LiveCandleUpdate> ReadListenerAsync(
        Guid listenerId,
        Channel<LiveCandleUpdate> channel,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var update in channel.Reader.ReadAllAsync(cancellationToken))
            {
                yield return update;
            }
        }
        finally
        {
            // Runs when the consumer stops enumerating or cancels, so abandoned listeners stop
            // receiving writes.
            if (_listeners.TryRemove(listenerId, out var removed))
            {
                removed.Writer.TryComplete();
            }
        }
    }

    private ILiveExchangeKlineStream ResolveStream(string exchange)
    {
        if (_streams.TryGetValue(exchange, out var stream))
        {
            return stream;
        }

        // Reached for any exchange with no registered stream; subscribe callers release their
        // incremented count when this throws.
        throw new NotSupportedException($"Unsupported exchange '{exchange}'.");
    }
}
