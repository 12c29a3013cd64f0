/*
 * Keeps one OKX candle websocket per subscription key and turns the exchange's candle messages
 * into LiveCandleUpdate callbacks. SubscribeAsync records the socket, linked cancellation source,
 * background task and generation in _subscriptions, then returns without waiting for the
 * connection. RunSubscriptionLoopAsync connects, subscribes and receives. After a failure it
 * raises connection events, waits for the delay from OkxReconnectPolicy, and swaps in a fresh
 * socket and generation. UnsubscribeAsync and DisposeAsync remove entries and cancel their tokens,
 * and a running loop exits when its entry is gone. Every delivered update is stamped with the
 * key's latest generation, so consumers can compare it with GetCurrentGeneration.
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

internal sealed class OkxLiveKlineStream : ILiveExchangeKlineStream
{
    private readonly ILogger<OkxLiveKlineStream> _logger;
    private readonly ISymbolMapper _symbolMapper;
    private readonly IOptionsMonitor<LiveTradingExecutionOptions> _options;
    /// <summary>
    /// Holds the live state per subscription key and is shared by the subscribe, unsubscribe,
    /// dispose and reconnect paths; the reconnect loop treats a missing entry as a signal to stop.
    /// </summary>
    private readonly ConcurrentDictionary<string, ExchangeSubscriptionState> _subscriptions = new();
    /// <summary>
    /// Generation counters outlive subscriptions: they are never removed, so resubscribing a key
    /// continues from its last number instead of restarting at 1. Keys here compare ignoring case.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _generations = new(StringComparer.OrdinalIgnoreCase);

    public OkxLiveKlineStream(
        ILogger<OkxLiveKlineStream> logger,
        IEnumerable<ISymbolMapper> symbolMappers,
        IOptionsMonitor<LiveTradingExecutionOptions> options)
    {
        _logger = logger;
        // Enumerable.First throws InvalidOperationException when no registered mapper reports the
        // exchange "okx", so construction fails rather than running without a mapper.
        _symbolMapper = symbolMappers.First(m => string.Equals(m.Exchange, "okx", StringComparison.OrdinalIgnoreCase));
        _options = options;
    }

    public string Exchange => "okx";

    public event Action<LiveKlineStreamConnectionEvent>? ConnectionStateChanged;

    /// <summary>
    /// Returns 0 for a key that has never been subscribed; real generations start at 1.
    /// </summary>
    public long GetCurrentGeneration(string subscriptionKey) =>
        _generations.TryGetValue(subscriptionKey, out var g) ? g : 0;

    /// <summary>
    /// The first call for a key stores 1; later calls add one, so subscribe then two reconnects
    /// yield 1, 2, 3. The unchecked block lets the counter wrap instead of throwing at
    /// long.MaxValue.
    /// </summary>
    private long NextGeneration(string subscriptionKey) =>
        _generations.AddOrUpdate(subscriptionKey, 1, (_, current) => unchecked(current + 1));

    private void RaiseConnectionEvent(LiveCandleSubscription subscription, LiveKlineStreamConnectionState state, string? reason)
    {
        // Copying the delegate to a local means a handler removed between the null check and the
        // call cannot cause a NullReferenceException.
        var handler = ConnectionStateChanged;
        if (handler is null) return;
        try
        {
            handler(new LiveKlineStreamConnectionEvent(
                subscription.Key,
                subscription.Exchange,
                state,
                reason,
                DateTimeOffset.UtcNow));
        }
        catch
        {
            // Connection events are observational; never break stream IO loop.
        }
    }

    public async ValueTask SubscribeAsync(
        LiveCandleSubscription subscription,
        Func<LiveCandleUpdate, ValueTask> onUpdate,
        CancellationToken cancellationToken)
    {
        // A key that is already present is a no-op, so the first caller's callback stays in
        // effect.
        if (_subscriptions.ContainsKey(subscription.Key))
        {
            return;
        }

        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var socket = new ClientWebSocket();
        // The generation is bumped before the loop starts, so updates from this connection carry a
        // number above any earlier one for the key.
        var generation = NextGeneration(subscription.Key);

        // The loop runs in the background; a failed connection shows up only as connection events
        // and logs, never as an exception from this method.
        var runTask = Task.Run(() => RunSubscriptionLoopAsync(subscription, socket, onUpdate, linkedCts.Token));
        var added = _subscriptions.TryAdd(subscription.Key, new ExchangeSubscriptionState
        {
            Socket = socket,
            Cancellation = linkedCts,
            RunTask = runTask,
            Generation = generation,
        });
        // If another caller stored the key first, this attempt's token is cancelled and its socket
        // disposed, which stops the loop that was just started.
        if (!added)
        {
            linkedCts.Cancel();
            socket.Dispose();
        }
    }

    public async ValueTask UnsubscribeAsync(LiveCandleSubscription subscription, CancellationToken cancellationToken)
    {
        // Removing the entry first makes the loop's TryUpdate fail after its next failure, so it
        // stops instead of reconnecting.
        if (!_subscriptions.TryRemove(subscription.Key, out var state))
        {
            return;
        }

        // Cancelling before the close handshake also ends a pending ReceiveAsync or reconnect
        // delay in the loop.
        state.Cancellation.Cancel();
        try
        {
            // A close handshake is attempted only on an open socket; errors from it are swallowed
            // because the socket is disposed either way.
            if (state.Socket.State == WebSocketState.Open)
            {
                await state.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "unsubscribe", cancellationToken);
            }
        }
        catch
        {
        }
        finally
        {
            state.Socket.Dispose();
            state.Cancellation.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Iterates over a snapshot of the keys so entries can be removed during the loop; a key
        // already removed by a concurrent unsubscribe is skipped.
        foreach (var key in _subscriptions.Keys.ToArray())
        {
            if (!_subscriptions.TryGetValue(key, out var state))
            {
                continue;
            }

            state.Cancellation.Cancel();
            state.Socket.Dispose();
            state.Cancellation.Dispose();
            _subscriptions.TryRemove(key, out _);
        }

        await Task.CompletedTask;
    }

    private async Task RunSubscriptionLoopAsync(
        LiveCandleSubscription subscription,
        ClientWebSocket socket,
        Func<LiveCandleUpdate, ValueTask> onUpdate,
        CancellationToken cancellationToken)
    {
        // Counts failed attempts since the last successful subscribe and feeds the reconnect
        // policy and the third-failure hint.
        var consecutiveFailures = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                _logger.LogInformation(
                    "Connecting OKX websocket. Exchange={Exchange}, Symbol={Symbol}, Timeframe={Timeframe}",
                    subscription.Exchange,
                    subscription.Symbol,
                    subscription.Timeframe);
                // The endpoint is read from the current options on every attempt, so a
                // configuration change takes effect on the next reconnect.
                var endpoint = OkxEndpointResolver.ResolveBusinessWebSocketUrl(_options.CurrentValue.Okx);
                await socket.ConnectAsync(new Uri(endpoint), cancellationToken);
                try
                {
                    await SendSubscribeAsync(socket, subscription, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // Only non-cancellation errors from sending the subscribe message raise
                    // SubscribeFailed. For example, timeframe "2m" makes MapChannel throw
                    // NotSupportedException, which raises SubscribeFailed here, then Disconnected
                    // and a delayed retry.
                    RaiseConnectionEvent(subscription, LiveKlineStreamConnectionState.SubscribeFailed, reason: null);
                    throw;
                }

                // The counter resets only after the subscribe message is sent, not merely after
                // the socket connects.
                consecutiveFailures = 0;
                RaiseConnectionEvent(subscription, LiveKlineStreamConnectionState.Connected, reason: null);
                await ReceiveLoopAsync(subscription, socket, onUpdate, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the linked token, from either the caller or
                // unsubscribe/dispose, ends the loop without a reconnect.
                break;
            }
            catch (Exception ex)
            {
                consecutiveFailures++;
                _logger.LogWarning(
                    ex,
                    "OKX websocket disconnected. Exchange={Exchange}, Symbol={Symbol}, Timeframe={Timeframe}, ConsecutiveFailures={ConsecutiveFailures}",
                    subscription.Exchange,
                    subscription.Symbol,
                    subscription.Timeframe,
                    consecutiveFailures);

                // The user-facing network hint is logged once, on exactly the third consecutive
                // failure, and not on later ones.
                if (consecutiveFailures == 3)
                {
                    var hint = string.Join(
                        Environment.NewLine,
                        "无法连接 OKX",
                        "",
                        "当前网络环境无法访问 OKX 服务。",
                        "",
                        "请确认：",
                        "• 网络连接正常",
                        "• 当前网络支持访问 OKX",
                        "• 如网络环境发生变化，请重新连接后再试",
                        "",
                        "Error Code：NETWORK_UNREACHABLE");
                    _logger.LogWarning(
                        "{Hint}. Exchange={Exchange}, Symbol={Symbol}",
                        hint,
                        subscription.Exchange,
                        subscription.Symbol);
                }

                var delay = OkxReconnectPolicy.GetReconnectDelay(consecutiveFailures);
                var backoff = OkxReconnectPolicy.GetBackoffDelay(consecutiveFailures);
                // A positive pause from the policy marks a tripped circuit breaker; it selects the
                // warning log and the "circuitBreaker" reason instead of the exception type name.
                var breakerPause = OkxReconnectPolicy.GetCircuitBreakerPause(consecutiveFailures);

                // Checked before any Disconnected event, so a stream being torn down does not
                // report a reconnect.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                RaiseConnectionEvent(
                    subscription,
                    LiveKlineStreamConnectionState.Disconnected,
                    reason: breakerPause > TimeSpan.Zero ? "circuitBreaker" : ex.GetType().Name);

                try
                {
                    if (breakerPause > TimeSpan.Zero)
                    {
                        _logger.LogWarning(
                            "OKX circuit breaker tripped. Sleeping {BackoffSeconds}s backoff + {PauseSeconds}s pause before next attempt ({TotalSeconds}s total). Exchange={Exchange}, Symbol={Symbol}, ConsecutiveFailures={ConsecutiveFailures}",
                            (int)backoff.TotalSeconds,
                            (int)breakerPause.TotalSeconds,
                            (int)delay.TotalSeconds,
                            subscription.Exchange,
                            subscription.Symbol,
                            consecutiveFailures);
                    }
                    else
                    {
                        _logger.LogInformation(
                            "Reconnecting OKX websocket in {DelaySeconds}s. Exchange={Exchange}, Symbol={Symbol}, Timeframe={Timeframe}, ConsecutiveFailures={ConsecutiveFailures}",
                            (int)delay.TotalSeconds,
                            subscription.Exchange,
                            subscription.Symbol,
                            subscription.Timeframe,
                            consecutiveFailures);
                    }

                    RaiseConnectionEvent(subscription, LiveKlineStreamConnectionState.Reconnecting, reason: null);
                    // Only delay is awaited; backoff and breakerPause feed the event reason and
                    // logs.
                    await Task.Delay(delay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Replace the socket handle for the next attempt to avoid reusing a dirty socket.
                socket.Dispose();
                // The used socket is replaced before the next attempt because the loop reconnects
                // with whatever socket it holds.
                socket = new ClientWebSocket();
                var reconnectGeneration = NextGeneration(subscription.Key);
                // The stored state is swapped only if it still equals the state just read, which
                // publishes the new socket and generation. A removed or concurrently replaced
                // entry makes this fail and ends the loop.
                if (_subscriptions.TryGetValue(subscription.Key, out var state) &&
                    _subscriptions.TryUpdate(subscription.Key, state with { Socket = socket, Generation = reconnectGeneration }, state))
                {
                    continue;
                }

                // Without a matching entry nothing else owns the new socket, so it is disposed
                // here before exiting.
                socket.Dispose();
                break;
            }
        }
    }

    private async Task SendSubscribeAsync(ClientWebSocket socket, LiveCandleSubscription subscription, CancellationToken cancellationToken)
    {
        // Serialises to {"op":"subscribe","args":[{"channel":...,"instId":...}]} with one argument
        // for this subscription's channel and instrument.
        var payload = new
        {
            op = "subscribe",
            args = new[]
            {
                new
                {
                    // Both mappings can throw, and that surfaces as a subscribe failure in the run
                    // loop.
                    channel = MapChannel(subscription.Timeframe),
                    instId = _symbolMapper.ToExchangeSymbol(subscription.Symbol, subscription.MarketType),
                },
            },
        };
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
        await socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
    }

    private async Task ReceiveLoopAsync(
        LiveCandleSubscription subscription,
        ClientWebSocket socket,
        Func<LiveCandleUpdate, ValueTask> onUpdate,
        CancellationToken cancellationToken)
    {
        // Messages longer than 8192 bytes arrive in several receives and are joined in the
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
                    // A close frame ends this connection without an exception, so the failure
                    // counter is not increased here.
                    return;
                }

                stream.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            var payload = Encoding.UTF8.GetString(stream.ToArray());
            // A plain "pong" text frame is not JSON and would make JsonDocument.Parse throw, so it
            // is skipped.
            if (string.Equals(payload, "pong", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Malformed JSON throws here and leaves the receive loop, so the run loop counts it as
            // a connection failure and reconnects.
            var updates = TryParse(subscription, payload);
            foreach (var update in updates)
            {
                // Updates are delivered one at a time and each callback is awaited, so a slow
                // handler delays reading the next message.
                await onUpdate(StampGeneration(subscription, update));
            }
        }
    }

    /// <summary>
    /// Reads the generation at delivery time, not at parse time, so an update always carries the
    /// key's latest number.
    /// </summary>
    private LiveCandleUpdate StampGeneration(LiveCandleSubscription subscription, LiveCandleUpdate update)
    {
        var currentGeneration = GetCurrentGeneration(subscription.Key);
        // A value of 0 means no generation was ever recorded for the key, and the update keeps the
        // Generation 0 set by TryParse.
        if (currentGeneration <= 0)
        {
            return update;
        }

        return update with { Generation = currentGeneration };
    }

    private static IReadOnlyList<LiveCandleUpdate> TryParse(LiveCandleSubscription subscription, string payload)
    {
        using var doc = JsonDocument.Parse(payload);
        // Messages without a "data" array, such as subscribe acknowledgements and events, produce
        // an empty list and no callbacks.
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<LiveCandleUpdate>();
        }

        var updates = new List<LiveCandleUpdate>();
        foreach (var item in data.EnumerateArray())
        {
            // OKX 原始数组格式：
            // [ts, o, h, l, c, vol, volCcy, volCcyQuote, confirm]
            // 官方 0 = 未完结，1 = 已完结。
            var arr = item.ValueKind == JsonValueKind.Array
                ? item.EnumerateArray().Select(value => value.GetString()).ToArray()
                : null;

            // A positional array item is read by index, and an object item by property name; for
            // example ["…","10","12","9","11","5",…,"1"] gives open 10, high 12, low 9, close 11,
            // volume 5.
            var openTsRaw = arr?[0] ?? item.GetProperty("ts").GetString()!;
            var open = arr?[1] ?? item.GetProperty("o").GetString()!;
            var high = arr?[2] ?? item.GetProperty("h").GetString()!;
            var low = arr?[3] ?? item.GetProperty("l").GetString()!;
            var close = arr?[4] ?? item.GetProperty("c").GetString()!;
            var volume = arr?[5] ?? item.GetProperty("vol").GetString()!;
            // Index 8 exists only for array items; object items yield null here and fall through
            // to the "confirm" property check below.
            var confirm = arr?[8];
            // Only the exact string "1" marks a closed candle; any other value, or a missing field
            // on an object, leaves the candle open.
            var isClosed = string.Equals(confirm, "1", StringComparison.Ordinal)
                || (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("confirm", out var c) && c.GetString() == "1");

            // The timestamp is parsed as Unix milliseconds, and a non-numeric value throws, which
            // ends the receive loop.
            var openTimeUtc = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(openTsRaw)).UtcDateTime;
            // The close time is one tick before the next candle opens; a 1h candle opening at
            // 10:00:00 closes at 10:59:59.9999999.
            var closeTimeUtc = openTimeUtc.Add(TimeframeToDuration(subscription.Timeframe)).AddTicks(-1);
            updates.Add(new LiveCandleUpdate(
                subscription.Exchange,
                subscription.MarketType,
                subscription.Symbol,
                subscription.Timeframe,
                openTimeUtc,
                closeTimeUtc,
                ParseDecimal(open),
                ParseDecimal(high),
                ParseDecimal(low),
                ParseDecimal(close),
                ParseDecimal(volume),
                isClosed,
                DateTime.UtcNow,
                Generation: 0));
        }

        return updates;
    }

    private static string MapChannel(string timeframe)
    {
        // Input is matched ignoring case, while OKX channel names use uppercase H, D and W for
        // hour, day and week bars, so "1H" and "1h" both map to "candle1H".
        return timeframe.ToLowerInvariant() switch
        {
            "1m" => "candle1m",
            "3m" => "candle3m",
            "5m" => "candle5m",
            "15m" => "candle15m",
            "30m" => "candle30m",
            "1h" => "candle1H",
            "2h" => "candle2H",
            "4h" => "candle4H",
            "6h" => "candle6H",
            "8h" => "candle8H",
            "12h" => "candle12H",
            "1d" => "candle1D",
            "1w" => "candle1W",
            _ => throw new NotSupportedException($"Unsupported OKX timeframe '{timeframe}'."),
        };
    }

    /// <summary>
    /// Accepts the same set of timeframes as MapChannel, so any timeframe that subscribes can also
    /// compute a close time.
    /// </summary>
    private static TimeSpan TimeframeToDuration(string timeframe)
    {
        return timeframe.ToLowerInvariant() switch
        {
            "1m" => TimeSpan.FromMinutes(1),
            "3m" => TimeSpan.FromMinutes(3),
            "5m" => TimeSpan.FromMinutes(5),
            "15m" => TimeSpan.FromMinutes(15),
            "30m" => TimeSpan.FromMinutes(30),
            "1h" => TimeSpan.FromHours(1),
            "2h" => TimeSpan.FromHours(2),
            "4h" => TimeSpan.FromHours(4),
            "6h" => TimeSpan.FromHours(6),
            "8h" => TimeSpan.FromHours(8),
            "12h" => TimeSpan.FromHours(12),
            "1d" => TimeSpan.FromDays(1),
            "1w" => TimeSpan.FromDays(7),
            _ => throw new NotSupportedException($"Unsupported timeframe '{timeframe}'."),
        };
    }

    private static decimal ParseDecimal(string value)
    {
        // NumberStyles.Any with the invariant culture accepts a dot decimal point and exponent
        // notation; any text that still fails to parse becomes 0 instead of throwing.
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result)
            ? result
            : 0m;
    }
}
