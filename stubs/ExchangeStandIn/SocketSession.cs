// Stand-in for one WebSocket connection to a Binance or OKX stream server: market feeds pushed on a
// timer, user-data events pushed when the account changes, and the client's own messages.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;

namespace ExchangeStandIn;

/// <summary>
/// A connection. All sends go through one queue so frames never interleave. Market feeds tick every
/// 250 ms: a kline feed pushes the open candle at most once a second and, as soon as an interval ends,
/// the closed candle(s) first (Binance x=true / OKX confirm "1").
/// </summary>
internal sealed class SocketSession
{
    /// <summary>A subscribed market stream: kline/candle (Interval set) or ticker (Interval null).</summary>
    public sealed class Feed
    {
        public required string Name { get; init; }
        public required SymbolSpec Spec { get; init; }
        public KlineInterval? Interval { get; init; }
        /// <summary>Frame text for a candle (or null for a ticker).</summary>
        public required Func<KlineCandle?, string> Format { get; init; }
        public long LastOpen = -1, LastPush;
    }

    public static readonly ConcurrentDictionary<SocketSession, byte> All = new();
    private readonly Channel<string> _outbox = Channel.CreateUnbounded<string>();
    private readonly List<Feed> _feeds = new();

    /// <summary>User-data owner: venue (spot|usdm|coinm|okx) and API key; empty for market-only sockets.</summary>
    public string Venue { get; set; } = "";
    public string ApiKey { get; set; } = "";
    /// <summary>OKX private channels subscribed, channel name -> the "arg" object as the client sent it.</summary>
    public ConcurrentDictionary<string, object> PrivateChannels { get; } = new();
    public string ConnId { get; } = Guid.NewGuid().ToString("N")[..8];

    public void Send(string text) => _outbox.Writer.TryWrite(text);

    public void Add(Feed feed)
    {
        lock (_feeds)
            if (_feeds.All(f => f.Name != feed.Name)) _feeds.Add(feed);
    }

    public bool Remove(string name)
    {
        lock (_feeds) return _feeds.RemoveAll(f => f.Name == name) > 0;
    }

    public string[] FeedNames()
    {
        lock (_feeds) return _feeds.Select(f => f.Name).ToArray();
    }

    /// <summary>Runs the socket until the client closes it; <paramref name="onText"/> gets each text message.</summary>
    public async Task RunAsync(WebSocket ws, Action<string>? onText, CancellationToken ct)
    {
        All[this] = 0;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var sender = Task.Run(async () =>
        {
            await foreach (var text in _outbox.Reader.ReadAllAsync(cts.Token))
                await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, cts.Token);
        });
        var ticker = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                try { Tick(); }
                catch (Exception ex) { Console.Error.WriteLine($"stream push failed: {ex}"); }
                await Task.Delay(250, cts.Token);
            }
        });
        try
        {
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            while (ws.State == WebSocketState.Open && !cts.IsCancellationRequested)
            {
                var r = await ws.ReceiveAsync(buffer, cts.Token);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.ToArray());
                message.SetLength(0);
                onText?.Invoke(text);
            }
            if (ws.State == WebSocketState.CloseReceived)
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        finally
        {
            All.TryRemove(this, out _);
            cts.Cancel();
            try { await Task.WhenAll(sender, ticker); } catch { /* cancelled or the socket went away */ }
        }
    }

    /// <summary>Pushes what is due on every feed.</summary>
    private void Tick()
    {
        var now = PriceModel.Now;
        Feed[] feeds;
        lock (_feeds) feeds = _feeds.ToArray();
        foreach (var f in feeds)
        {
            if (f.Interval is not { } iv)
            {
                if (now - f.LastPush >= 1000) { Send(f.Format(null)); f.LastPush = now; }
                continue;
            }
            var open = iv.Floor(now);
            var rolled = f.LastOpen >= 0 && open > f.LastOpen;
            if (rolled)
            {
                var closed = new List<long>();
                for (var o = f.LastOpen; o < open && closed.Count < 5; o = iv.Next(o)) closed.Add(o);
                foreach (var o in closed) Send(f.Format(PriceModel.Candle(f.Spec, iv, o, now)));
            }
            if (rolled || f.LastOpen < 0 || now - f.LastPush >= 1000)
            {
                Send(f.Format(PriceModel.Candle(f.Spec, iv, open, now)));
                f.LastPush = now;
            }
            f.LastOpen = open;
        }
    }
}
