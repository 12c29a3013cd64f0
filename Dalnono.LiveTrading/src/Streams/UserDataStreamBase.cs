/*
 * Keeps a set of account WebSocket channels alive for one credential. ConnectAsync opens each
 * channel in turn, stores its socket in a dictionary shared with IsConnected, and starts one
 * background loop per channel under a single lifetime token. Each loop reads whole text messages,
 * stamps the heartbeat and passes each message to the subclass, while a periodic keep-alive runs
 * beside it; when a read ends or fails, the loop waits with growing backoff and swaps in a fresh
 * socket. Throwing subscribers are only logged. DisposeAsync cancels the lifetime, aborts the
 * sockets and waits for the loops before disposing the token source.
 */
using System.Net.WebSockets;
using System.Text;
using Dalnono.LiveTrading.Abstractions;
using Microsoft.Extensions.Logging;

namespace Dalnono.LiveTrading.Streams;

/// <summary>
/// What the Binance and OKX account streams share: one WebSocket per channel (a Binance market
/// type, or OKX's single private socket), opened once by ConnectAsync so a refused key surfaces
/// to the caller, then kept alive and reopened with backoff; every reopen raises OnReconnected so
/// bots re-query their open orders. Subclasses only open a channel and read its messages.
/// </summary>
internal abstract class UserDataStreamBase : ILiveUserDataStream
{
    /// <summary>
    /// Caps the backoff: the delay is 2^(attempt-1) seconds, so attempts 1 to 5 wait 1, 2, 4, 8 and
    /// 16 s, and every later attempt computes 32 s and is cut to 30.
    /// </summary>
    private static readonly TimeSpan MaxReconnectDelay = TimeSpan.FromSeconds(30);

    private readonly ILogger _logger;

    protected ILogger Logger => _logger;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly List<Task> _loops = [];
    /// <summary>
    /// Holds the current socket per channel, keyed case-insensitively. The channel loops replace
    /// entries on reopen while IsConnected reads them from other threads, so every access takes the
    /// lock.
    /// </summary>
    private readonly Dictionary<string, ClientWebSocket> _sockets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// UTC ticks of the last message received on any channel, with 0 meaning none yet. It is
    /// written with Interlocked.Exchange and read with Interlocked.Read so the 64-bit value is
    /// never read half-written.
    /// </summary>
    private long _lastHeartbeatTicks;

    protected UserDataStreamBase(ILogger logger)
    {
        _logger = logger;
    }

    public abstract string Exchange { get; }

    public string CredentialId { get; private set; } = string.Empty;

    public bool IsConnected
    {
        get
        {
            lock (_sockets)
            {
                // False before ConnectAsync and after DisposeAsync has cleared the dictionary;
                // otherwise true only while every channel's socket reports Open.
                return _sockets.Count > 0 && _sockets.Values.All(s => s.State == WebSocketState.Open);
            }
        }
    }

    public DateTimeOffset? LastHeartbeat
    {
        get
        {
            var ticks = Interlocked.Read(ref _lastHeartbeatTicks);
            // A time is reported only while connected, so a stale heartbeat is not shown during a
            // reconnect.
            return ticks == 0 || !IsConnected ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
        }
    }

    public event Action<LivePositionUpdate>? OnPositionChanged;
    public event Action<LiveBalanceUpdate>? OnBalanceChanged;
    public event Action<LiveOrderUpdate>? OnOrderUpdate;
    public event Action<LiveFundingUpdate>? OnFundingCost;
    public event Action? OnReconnected;

    /// <summary>Market types as the bots name them ("spot", "um", "swap"...), for the updates.</summary>
    protected IReadOnlyList<string> MarketTypes { get; private set; } = [];

    /// <summary>Internal symbols of interest; order and position updates for others are dropped.</summary>
    protected HashSet<string> Symbols { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How often <see cref="KeepAliveAsync"/> runs on an open channel.</summary>
    protected abstract TimeSpan KeepAliveInterval { get; }

    public async ValueTask ConnectAsync(
        string credentialId,
        IEnumerable<string> marketTypes,
        IEnumerable<string> symbols,
        CancellationToken ct = default)
    {
        CredentialId = credentialId;
        // Blank market types and case-insensitive duplicates are dropped before the channels are
        // chosen.
        MarketTypes = marketTypes.Where(m => !string.IsNullOrWhiteSpace(m)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // An empty set here makes IsWanted accept every symbol.
        Symbols = new HashSet<string>(symbols.Where(s => !string.IsNullOrWhiteSpace(s)), StringComparer.OrdinalIgnoreCase);
        // Channels open one after another. An exception from OpenChannelAsync leaves ConnectAsync,
        // while channels opened before it keep their running loops until DisposeAsync.
        foreach (var channel in GetChannels(MarketTypes))
        {
            var socket = await OpenChannelAsync(channel, ct);
            lock (_sockets)
            {
                _sockets[channel] = socket;
            }

            lock (_loops)
            {
                // The loop runs on the lifetime token rather than ct, so the caller's token only
                // limits the opening and not how long the channel stays up.
                _loops.Add(Task.Run(() => RunChannelAsync(channel, socket, _lifetime.Token)));
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the loops from reopening. Aborting the sockets then ends any
        // ReceiveAsync that is still waiting.
        _lifetime.Cancel();
        ClientWebSocket[] sockets;
        lock (_sockets)
        {
            sockets = _sockets.Values.ToArray();
            _sockets.Clear();
        }

        foreach (var socket in sockets)
        {
            socket.Abort();
            socket.Dispose();
        }

        Task[] loops;
        lock (_loops)
        {
            loops = _loops.ToArray();
        }

        // ContinueWith swallows each loop's fault or cancellation, so WhenAll does not throw. The
        // token source is disposed only after every loop has finished using its token.
        await Task.WhenAll(loops.Select(l => l.ContinueWith(_ => { }, TaskScheduler.Default)));
        _lifetime.Dispose();
    }

    /// <summary>The channels to keep open for these market types.</summary>
    protected abstract IEnumerable<string> GetChannels(IReadOnlyList<string> marketTypes);

    /// <summary>Connects, authenticates and subscribes one channel; throws when refused.</summary>
    protected abstract Task<ClientWebSocket> OpenChannelAsync(string channel, CancellationToken ct);

    /// <summary>Keeps the channel (or its listen key) alive.</summary>
    protected abstract Task KeepAliveAsync(string channel, ClientWebSocket socket, CancellationToken ct);

    /// <summary>Reads one text message of a channel and raises the matching events.</summary>
    protected abstract ValueTask HandleMessageAsync(string channel, string message, CancellationToken ct);

    /// <summary>The market type string a bot subscribed with, for a kind such as "spot".</summary>
    protected string MarketTypeFor(string kind, Func<string, bool> matches)
        => MarketTypes.FirstOrDefault(matches) ?? kind;

    protected bool IsWanted(string internalSymbol) => Symbols.Count == 0 || Symbols.Contains(internalSymbol);

    protected void RaiseOrder(LiveOrderUpdate update) => Raise(OnOrderUpdate, update);

    protected void RaiseBalance(LiveBalanceUpdate update) => Raise(OnBalanceChanged, update);

    protected void RaisePosition(LivePositionUpdate update) => Raise(OnPositionChanged, update);

    protected void RaiseFunding(LiveFundingUpdate update) => Raise(OnFundingCost, update);

    protected static async Task SendTextAsync(ClientWebSocket socket, string text, CancellationToken ct)
        => await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct);

    /// <summary>Reads one whole text message; null when the peer closed.</summary>
    protected static async Task<string?> ReceiveTextAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // Frames are read in 8 KB chunks and gathered until EndOfMessage. Decoding the whole
        // message at once keeps a multi-byte UTF-8 character that spans two frames intact.
        var buffer = new byte[8192];
        using var stream = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            stream.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private void Raise<T>(Action<T>? handlers, T update)
    {
        try
        {
            handlers?.Invoke(update);
        }
        catch (Exception ex)
        {
            // A failing subscriber must not stop the stream for the other bots on this account.
            _logger.LogWarning(ex, "{Exchange} user data subscriber failed. CredentialId={CredentialId}", Exchange, CredentialId);
        }
    }

    private async Task RunChannelAsync(string channel, ClientWebSocket socket, CancellationToken ct)
    {
        // Counts reopen attempts since the last message that arrived. Each received message resets
        // it, so the first reopen after a healthy period waits 1 s.
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Linked to the lifetime, so the keep-alive stops on dispose or as soon as reading
                // this socket ends.
                using var keepAliveCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var keepAlive = KeepAliveLoopAsync(channel, socket, keepAliveCts.Token);
                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        var message = await ReceiveTextAsync(socket, ct);
                        if (message is null)
                        {
                            // A close frame from the peer ends the read loop normally and leads to
                            // a reopen.
                            break;
                        }

                        // Any message counts as a heartbeat, and it is stamped before the handler
                        // runs.
                        Interlocked.Exchange(ref _lastHeartbeatTicks, DateTimeOffset.UtcNow.UtcTicks);
                        failures = 0;
                        await HandleMessageAsync(channel, message, ct);
                    }
                }
                finally
                {
                    // The keep-alive is stopped and awaited before the socket is disposed and
                    // replaced, so it cannot call into a disposed socket. Its own faults are
                    // swallowed here.
                    keepAliveCts.Cancel();
                    await keepAlive.ContinueWith(_ => { }, TaskScheduler.Default);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the lifetime's cancellation ends the loop. Any other
                // OperationCanceledException falls through to the general catch and is handled as
                // a dropped channel.
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "{Exchange} user data channel {Channel} dropped. CredentialId={CredentialId}", Exchange, channel, CredentialId);
            }

            // Reopen until it works, waiting 1 s, 2 s, 4 s ... up to 30 s between attempts.
            while (!ct.IsCancellationRequested)
            {
                failures++;
                try
                {
                    // For example, failures = 3 gives Math.Pow(2, 2) = 4 s, and failures = 8 gives
                    // Pow(2, 5) = 32, capped to 30 s. The count is not reset by a successful
                    // reopen, only by a received message.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(MaxReconnectDelay.TotalSeconds, Math.Pow(2, Math.Min(failures - 1, 5)))), ct);
                    // The old socket stays in the dictionary until the new one replaces it, so
                    // IsConnected reflects the old socket's state during the wait.
                    socket.Dispose();
                    socket = await OpenChannelAsync(channel, ct);
                    lock (_sockets)
                    {
                        _sockets[channel] = socket;
                    }

                    _logger.LogInformation("{Exchange} user data channel {Channel} reconnected. CredentialId={CredentialId}", Exchange, channel, CredentialId);
                    // The event is copied to a local so that a subscriber leaving between the null
                    // check and the call cannot cause a null invocation.
                    var reconnected = OnReconnected;
                    try
                    {
                        reconnected?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "{Exchange} reconnect subscriber failed.", Exchange);
                    }

                    // Returns to the outer loop to read from the new socket.
                    break;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "{Exchange} user data channel {Channel} could not reopen (attempt {Attempt}).", Exchange, channel, failures);
                }
            }
        }
    }

    private async Task KeepAliveLoopAsync(string channel, ClientWebSocket socket, CancellationToken ct)
    {
        // PeriodicTimer fires first after one full interval, so no keep-alive is sent right after
        // opening. Cancellation makes WaitForNextTickAsync throw, which ends this loop.
        using var timer = new PeriodicTimer(KeepAliveInterval);
        while (await timer.WaitForNextTickAsync(ct))
        {
            try
            {
                await KeepAliveAsync(channel, socket, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "{Exchange} keep-alive for {Channel} failed.", Exchange, channel);
            }
        }
    }
}
