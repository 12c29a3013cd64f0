/*
 * Streams live Binance candles. SubscribeAsync starts one background loop per subscription key.
 * The loop builds the stream URL, connects a fresh ClientWebSocket, reads whole messages and hands
 * each parsed kline to the caller's onUpdate callback. Two dictionaries are shared across threads:
 * _subscriptions holds the socket, cancellation, task and generation of each running key, and
 * _generations counts the sockets opened per key, so every update is stamped with the socket that
 * produced it. Failures and server closes lead to a delayed reconnect, and removing the entry is
 * what stops the loop from swapping in another socket.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;
using Dalnono.LiveTrading.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dalnono.LiveTrading.Streams;

/// <summary>
/// Binance candles over the public kline stream (&lt;symbol&gt;@kline_&lt;interval&gt;), one raw
/// WebSocket per subscription, for spot, USD-M ("market" traffic) and COIN-M ("cm"). Works as
/// OkxLiveKlineStream does: reconnects with backoff, bumps the subscription's generation on every
/// new socket, and reports connection changes for the market-health tracker.
/// </summary>
internal sealed class BinanceLiveKlineStream : ILiveExchangeKlineStream
{
    /// <summary>
    /// Ceiling on the wait between attempts; with the exponent capped at 5 the raw backoff would
    /// reach 32 s, so this cap is what limits the sixth and later failures.
    /// </summary>
    private static readonly TimeSpan MaxReconnectDelay = TimeSpan.FromSeconds(30);

    private readonly ILogger<BinanceLiveKlineStream> _logger;
    private readonly ISymbolMapper _symbolMapper;
    private readonly IOptionsMonitor<LiveTradingExecutionOptions> _options;
    /// <summary>
    /// An entry lives from SubscribeAsync until UnsubscribeAsync or DisposeAsync removes it, and
    /// the loop replaces its Socket and Generation on each reconnect.
    /// </summary>
    private readonly ConcurrentDictionary<string, ExchangeSubscriptionState> _subscriptions = new();
    /// <summary>
    /// UnsubscribeAsync leaves these counters in place, so a key subscribed again keeps counting
    /// upwards instead of restarting at 1.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _generations = new(StringComparer.OrdinalIgnoreCase);

    public BinanceLiveKlineStream(
        ILogger<BinanceLiveKlineStream> logger,
        IEnumerable<ISymbolMapper> symbolMappers,
        IOptionsMonitor<LiveTradingExecutionOptions> options)
    {
        _logger = logger;
        // First throws when no mapper reports "binance", so the stream cannot be built without
        // one.
        _symbolMapper = symbolMappers.First(m => string.Equals(m.Exchange, "binance", StringComparison.OrdinalIgnoreCase));
        _options = options;
    }

    public string Exchange => "binance";

    public event Action<LiveKlineStreamConnectionEvent>? ConnectionStateChanged;

    /// <summary>
    /// Zero means no socket was ever opened for the key; ReceiveLoopAsync then leaves the update's
    /// own generation untouched.
    /// </summary>
    public long GetCurrentGeneration(string subscriptionKey) =>
        _generations.TryGetValue(subscriptionKey, out var g) ? g : 0;

    /// <summary>
    /// The first call for a key yields 1, then 2, 3 and so on; unchecked lets the counter wrap
    /// instead of throwing at long.MaxValue.
    /// </summary>
    private long NextGeneration(string subscriptionKey) =>
        _generations.AddOrUpdate(subscriptionKey, 1, (_, current) => unchecked(current + 1));

    public ValueTask SubscribeAsync(
        LiveCandleSubscription subscription,
        Func<LiveCandleUpdate, ValueTask> onUpdate,
        CancellationToken cancellationToken)
    {
        // A key already running is left alone, and the first subscriber's onUpdate stays the only
        // callback for it.
        if (_subscriptions.ContainsKey(subscription.Key))
        {
            return ValueTask.CompletedTask;
        }

        // Linked so that either the caller's token or this source, cancelled by unsubscribe or
        // dispose, ends the loop.
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var socket = new ClientWebSocket();
        var generation = NextGeneration(subscription.Key);
        // The loop starts before the entry is stored, so it may already be connecting when TryAdd
        // runs.
        var runTask = Task.Run(() => RunSubscriptionLoopAsync(subscription, socket, onUpdate, linkedCts.Token));
        var added = _subscriptions.TryAdd(subscription.Key, new ExchangeSubscriptionState
        {
            Socket = socket,
            Cancellation = linkedCts,
            RunTask = runTask,
            Generation = generation,
        });
        // Another caller stored the same key in between, so this loop is cancelled and its socket
        // disposed, leaving the other subscription in charge.
        if (!added)
        {
            linkedCts.Cancel();
            socket.Dispose();
        }

        return ValueTask.CompletedTask;
    }

    public async ValueTask UnsubscribeAsync(LiveCandleSubscription subscription, CancellationToken cancellationToken)
    {
        // Removing first matters: after a failure the loop's TryUpdate then finds no entry and
        // stops instead of installing a new socket. An unknown key does nothing.
        if (!_subscriptions.TryRemove(subscription.Key, out var state))
        {
            return;
        }

        // Cancelling before the close handshake makes the loop, whichever wait it is in, see the
        // token and leave instead of reconnecting.
        state.Cancellation.Cancel();
        try
        {
            // Only an open socket gets a close frame; one that is still connecting, closed or
            // aborted is just disposed.
            if (state.Socket.State == WebSocketState.Open)
            {
                await state.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "unsubscribe", cancellationToken);
            }
        }
        catch
        {
            // The socket is disposed below whether or not the close handshake went through.
        }
        finally
        {
            state.Socket.Dispose();
            state.Cancellation.Dispose();
        }
    }

    public ValueTask DisposeAsync()
    {
        // Keys are copied first so removal during iteration is allowed; TryRemove lets only one of
        // a concurrent unsubscribe and this loop dispose a given entry.
        foreach (var key in _subscriptions.Keys.ToArray())
        {
            if (_subscriptions.TryRemove(key, out var state))
            {
                state.Cancellation.Cancel();
                state.Socket.Dispose();
                state.Cancellation.Dispose();
            }
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The stream URL for one subscription, from BinanceWebSocketUrlBuilder on the configured hosts.
    /// A subscription without an environment follows the options (UseTestnet or Live).
    /// </summary>
    internal Uri BuildStreamUri(LiveCandleSubscription subscription)
    {
        // Options are read on every call, so each reconnect picks up changed hosts or testnet
        // settings.
        var options = _options.CurrentValue.Binance;
        var environment = subscription.Environment ?? BinanceEndpointResolver.ResolveEnvironment(options);
        // For example, a mapped symbol "BTCUSDT" with timeframe "1m" gives "btcusdt@kline_1m"; the
        // timeframe is used as given.
        var stream = $"{_symbolMapper.ToExchangeSymbol(subscription.Symbol, subscription.MarketType).ToLowerInvariant()}@kline_{subscription.Timeframe}";
        // A null or blank market type means spot and "cm" means COIN-M. Any other value, such as
        // "um" or "swap", selects USD-M, whose traffic kind BinanceUmStreamClassifier picks from
        // the stream name.
        return (subscription.MarketType ?? "spot").Trim().ToLowerInvariant() switch
        {
            "spot" or "" => BinanceWebSocketUrlBuilder.Build(options, environment, ExchangeMarketType.Spot, BinanceWebSocketTraffic.Public, false, stream),
            "cm" => BinanceWebSocketUrlBuilder.Build(options, environment, ExchangeMarketType.CoinmFutures, BinanceWebSocketTraffic.Public, false, stream),
            _ => BinanceWebSocketUrlBuilder.Build(options, environment, ExchangeMarketType.UsdmFutures, BinanceUmStreamClassifier.Classify(stream), false, stream),
        };
    }

    private void RaiseConnectionEvent(LiveCandleSubscription subscription, LiveKlineStreamConnectionState state, string? reason)
    {
        // The handler is copied once, so a subscriber leaving between the null check and the call
        // cannot cause a NullReferenceException.
        var handler = ConnectionStateChanged;
        if (handler is null) return;
        try
        {
            handler(new LiveKlineStreamConnectionEvent(subscription.Key, subscription.Exchange, state, reason, DateTimeOffset.UtcNow));
        }
        catch
        {
            // Connection events are observational; never break the stream loop.
        }
    }

    private async Task RunSubscriptionLoopAsync(
        LiveCandleSubscription subscription,
        ClientWebSocket socket,
        Func<LiveCandleUpdate, ValueTask> onUpdate,
        CancellationToken cancellationToken)
    {
        // Counts failures since the last successful connect; it drives the backoff and resets to
        // zero on each connect.
        var consecutiveFailures = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var uri = BuildStreamUri(subscription);
                _logger.LogInformation(
                    "Connecting Binance kline websocket. Symbol={Symbol}, MarketType={MarketType}, Timeframe={Timeframe}, Host={Host}",
                    subscription.Symbol, subscription.MarketType, subscription.Timeframe, uri.Host);
                await socket.ConnectAsync(uri, cancellationToken);
                consecutiveFailures = 0;
                RaiseConnectionEvent(subscription, LiveKlineStreamConnectionState.Connected, reason: null);
                await ReceiveLoopAsync(subscription, socket, onUpdate, cancellationToken);
                // A normal return means the server closed, the socket left Open or the token
                // fired, so it is handled as a failure; the catch below still stops on
                // cancellation.
                throw new WebSocketException("Binance closed the kline stream.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation from unsubscribe, dispose or the caller ends the loop without
                // raising a Disconnected event.
                break;
            }
            catch (Exception ex)
            {
                consecutiveFailures++;
                _logger.LogWarning(ex,
                    "Binance kline websocket disconnected. Symbol={Symbol}, Timeframe={Timeframe}, ConsecutiveFailures={ConsecutiveFailures}",
                    subscription.Symbol, subscription.Timeframe, consecutiveFailures);
                // Cancellation can also arrive as another exception, including the
                // WebSocketException thrown above after a cancelled receive; this check exits
                // without reconnecting.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                RaiseConnectionEvent(subscription, LiveKlineStreamConnectionState.Disconnected, ex.GetType().Name);
                // 1 s, 2 s, 4 s ... up to 30 s between attempts.
                var delay = TimeSpan.FromSeconds(Math.Min(MaxReconnectDelay.TotalSeconds, Math.Pow(2, Math.Min(consecutiveFailures - 1, 5))));
                // With three failures the wait is 2^2 = 4 s; from the sixth on the exponent stays
                // at 5, giving 32 s, which the cap cuts to 30 s.
                try
                {
                    RaiseConnectionEvent(subscription, LiveKlineStreamConnectionState.Reconnecting, reason: null);
                    await Task.Delay(delay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // A used ClientWebSocket cannot connect again, so each attempt needs a new
                // instance, and the bumped generation marks updates from it as newer than the old
                // socket's.
                socket.Dispose();
                socket = new ClientWebSocket();
                var reconnectGeneration = NextGeneration(subscription.Key);
                // Stops instead of resurrecting a subscription that was removed meanwhile.
                if (_subscriptions.TryGetValue(subscription.Key, out var state) &&
                    _subscriptions.TryUpdate(subscription.Key, state with { Socket = socket, Generation = reconnectGeneration }, state))
                {
                    continue;
                }

                // The entry was removed or replaced meanwhile, so the fresh socket is discarded
                // and the loop ends; the generation bumped above stays used up.
                socket.Dispose();
                break;
            }
        }
    }

    private async Task ReceiveLoopAsync(
        LiveCandleSubscription subscription,
        ClientWebSocket socket,
        Func<LiveCandleUpdate, ValueTask> onUpdate,
        CancellationToken cancellationToken)
    {
        // A message larger than 8192 bytes takes several ReceiveAsync calls, gathered in the
        // MemoryStream until EndOfMessage.
        var buffer = new byte[8192];
        while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
        {
            using var stream = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }

                stream.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            // Invalid JSON, or a kline lacking "t" or "T", throws here; the error leaves through
            // the loop's failure path and causes a reconnect.
            var update = TryParse(subscription, Encoding.UTF8.GetString(stream.ToArray()));
            if (update is not null)
            {
                var generation = GetCurrentGeneration(subscription.Key);
                // The callback is awaited before the next receive, so updates for this
                // subscription reach it one at a time and in order, and a slow handler delays
                // reading.
                await onUpdate(generation > 0 ? update with { Generation = generation } : update);
            }
        }
    }

    /// <summary>
    /// A kline event is {"e":"kline","k":{"t":open ms,"T":close ms,"o","h","l","c","v":strings,
    /// "x":closed}}; a combined stream wraps it as {"stream","data"}. Anything else yields null.
    /// </summary>
    internal static LiveCandleUpdate? TryParse(LiveCandleSubscription subscription, string payload)
    {
        // Exchange, market type, symbol and timeframe come from the subscription, not from the
        // payload.
        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data))
        {
            root = data;
        }

        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("k", out var k))
        {
            return null;
        }

        var openTime = DateTimeOffset.FromUnixTimeMilliseconds(k.GetProperty("t").GetInt64()).UtcDateTime;
        // Binance's close time is the last millisecond of the candle (open + interval - 1 ms).
        var closeTime = DateTimeOffset.FromUnixTimeMilliseconds(k.GetProperty("T").GetInt64()).UtcDateTime;
        // The candle counts as closed only when "x" is the JSON literal true. Received time is the
        // local clock, and Generation starts at 0 for ReceiveLoopAsync to fill in.
        return new LiveCandleUpdate(
            subscription.Exchange,
            subscription.MarketType,
            subscription.Symbol,
            subscription.Timeframe,
            openTime,
            closeTime,
            ReadDecimal(k, "o"),
            ReadDecimal(k, "h"),
            ReadDecimal(k, "l"),
            ReadDecimal(k, "c"),
            ReadDecimal(k, "v"),
            k.TryGetProperty("x", out var closed) && closed.ValueKind == JsonValueKind.True,
            DateTime.UtcNow,
            Generation: 0);
    }

    /// <summary>
    /// A missing field reads as 0. A JSON number is taken directly, and a string such as "0.00123"
    /// is parsed with invariant culture, so an unparseable string also becomes 0 instead of
    /// failing.
    /// </summary>
    private static decimal ReadDecimal(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
        {
            return 0m;
        }

        return value.ValueKind == JsonValueKind.Number
            ? value.GetDecimal()
            : decimal.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;
    }
}
