// Stand-in for the Binance WebSocket servers: market streams (stream.binance.com, data-stream.binance.vision,
// fstream.binance.com /public and /market) and user-data streams by listenKey (spot /ws/<key>,
// USD-M /private/ws/<key>).
using System.Text.Json;

namespace ExchangeStandIn;

/// <summary>
/// Any path whose last segment is a stream name (&lt;sym&gt;@kline_&lt;iv&gt;, &lt;sym&gt;@miniTicker) is a raw
/// stream; a path ending in /stream takes ?streams=a/b and wraps frames as {"stream":..,"data":..}; a last
/// segment that is a live listenKey is that account's user-data stream, which sends an account snapshot
/// at once (outboundAccountPosition / ACCOUNT_UPDATE) and then executionReport / ORDER_TRADE_UPDATE and
/// balance events as orders change. SUBSCRIBE / UNSUBSCRIBE / LIST_SUBSCRIPTIONS messages work too.
/// </summary>
internal static class BinanceSockets
{
    public static void Attach(AccountBook book)
    {
        book.OrderUpdated += o =>
        {
            if (o.Venue == "okx") return;
            var text = Json.Text(o.Venue == "spot" ? ExecutionReport(o) : OrderTradeUpdate(o));
            foreach (var s in Owners(o.Venue, o.ApiKey)) s.Send(text);
        };
        book.AccountUpdated += (venue, key) =>
        {
            if (venue == "okx") return;
            var owners = Owners(venue, key).ToList();
            if (owners.Count == 0) return;
            var text = Json.Text(AccountEvent(book, venue, key, "ORDER"));
            foreach (var s in owners) s.Send(text);
        };
    }

    public static async Task HandleAsync(HttpContext c, AccountBook book)
    {
        var path = c.Request.Path.Value!.TrimEnd('/');
        var last = path[(path.LastIndexOf('/') + 1)..];
        var combined = last == "stream";
        var session = new SocketSession();
        var names = combined ? c.Request.Query["streams"].ToString().Split('/', StringSplitOptions.RemoveEmptyEntries)
            : last.Contains('@') ? [last] : [];
        if (!combined && !last.Contains('@') && last != "ws")
        {
            if (!BinanceRoutes.ListenKeys.TryGetValue(last, out var owner))
            {
                c.Response.StatusCode = 400;
                await c.Response.WriteAsync("{\"code\":-1125,\"msg\":\"This listenKey does not exist.\"}");
                return;
            }
            (session.Venue, session.ApiKey) = owner;
        }
        using var ws = await c.WebSockets.AcceptWebSocketAsync();
        foreach (var n in names) Subscribe(session, n, combined);
        // A user-data socket gets an account snapshot as soon as it opens. Binance sends nothing
        // on a user-data stream until an account or order event occurs.
        if (session.Venue.Length > 0)
            session.Send(Json.Text(AccountEvent(book, session.Venue, session.ApiKey, "SNAPSHOT")));
        await session.RunAsync(ws, text => OnMessage(session, text, combined), c.RequestAborted);
    }

    private static IEnumerable<SocketSession> Owners(string venue, string key) =>
        SocketSession.All.Keys.Where(s => s.Venue == venue && s.ApiKey == key);

    private static void OnMessage(SocketSession s, string text, bool combined)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var method = root.GetProperty("method").GetString();
            var id = root.TryGetProperty("id", out var i) ? i.Clone() : default;
            var names = root.TryGetProperty("params", out var p) ? p.EnumerateArray().Select(x => x.GetString()!).ToArray() : [];
            object? result = null;
            switch (method)
            {
                case "SUBSCRIBE": foreach (var n in names) Subscribe(s, n, combined); break;
                case "UNSUBSCRIBE": foreach (var n in names) s.Remove(n); break;
                case "LIST_SUBSCRIPTIONS": result = s.FeedNames(); break;
                default: s.Send(Json.Text(new { code = 2, msg = "Invalid request: unknown variant", id })); return;
            }
            s.Send(Json.Text(new { result, id }));
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Every parse or shape failure gets this same fixed message. Binance reports where the
            // request actually failed.
            s.Send(Json.Text(new { code = 3, msg = "Invalid JSON: expected value at line 1 column 1" }));
        }
    }

    /// <summary>Adds &lt;sym&gt;@kline_&lt;iv&gt; or &lt;sym&gt;@miniTicker; unknown names are ignored, as Binance sends nothing for them.</summary>
    private static void Subscribe(SocketSession s, string name, bool combined)
    {
        var at = name.IndexOf('@');
        if (at <= 0) return;
        var symbol = name[..at].ToUpperInvariant();
        var spec = SymbolSpec.Find(symbol);
        var kind = name[(at + 1)..];
        if (spec is null) return;
        string Wrap(object data) => Json.Text(combined ? new { stream = name, data } : data);
        if (kind.StartsWith("kline_", StringComparison.Ordinal) && KlineInterval.ParseBinance(kind[6..]) is { } iv)
            s.Add(new SocketSession.Feed { Name = name, Spec = spec, Interval = iv, Format = k => Wrap(KlineEvent(spec, symbol, iv.Name, k!)) });
        else if (kind == "miniTicker")
            s.Add(new SocketSession.Feed
            {
                Name = name, Spec = spec, Format = _ =>
                {
                    var now = PriceModel.Now;
                    var day = PriceModel.Candle(spec, new KlineInterval("24h", 86_400_000, 0, 0), now - now % 60_000 - 86_340_000, now);
                    return Wrap(new Dictionary<string, object>
                    {
                        ["e"] = "24hrMiniTicker", ["E"] = now, ["s"] = symbol, ["c"] = spec.Px(day.Close), ["o"] = spec.Px(day.Open), ["h"] = spec.Px(day.High),
                        ["l"] = spec.Px(day.Low), ["v"] = spec.Qty(day.Volume), ["q"] = spec.Qty(day.QuoteVolume)
                    });
                }
            });
    }

    private static object KlineEvent(SymbolSpec spec, string symbol, string interval, KlineCandle k)
    {
        var firstTrade = k.OpenTime / 100;
        return new Dictionary<string, object>
        {
            ["e"] = "kline", ["E"] = PriceModel.Now, ["s"] = symbol,
            ["k"] = new Dictionary<string, object>
            {
                ["t"] = k.OpenTime, ["T"] = k.CloseTime, ["s"] = symbol, ["i"] = interval, ["f"] = firstTrade, ["L"] = firstTrade + Math.Max(0, k.Trades - 1),
                ["o"] = spec.Px(k.Open), ["c"] = spec.Px(k.Close), ["h"] = spec.Px(k.High), ["l"] = spec.Px(k.Low), ["v"] = spec.Qty(k.Volume),
                ["n"] = k.Trades, ["x"] = k.IsClosed, ["q"] = spec.Qty(k.QuoteVolume), ["V"] = spec.Qty(k.TakerBuyVolume),
                ["Q"] = spec.Qty(k.TakerBuyQuoteVolume), ["B"] = "0"
            }
        };
    }

    private static object ExecutionReport(BookOrder o)
    {
        var trade = o.ExecType == "TRADE";
        return new Dictionary<string, object?>
        {
            ["e"] = "executionReport", ["E"] = PriceModel.Now, ["s"] = o.Symbol, ["c"] = o.ExecType == "CANCELED" ? "cancel" + o.Id : o.ClientId,
            ["S"] = o.Side, ["o"] = o.Type, ["f"] = o.TimeInForce, ["q"] = Json.D8(o.QuoteSized ? o.ExecutedBase : o.Quantity), ["p"] = Json.D8(o.Price),
            ["P"] = Json.D8(0), ["F"] = Json.D8(0), ["g"] = -1, ["C"] = o.ExecType == "CANCELED" ? o.ClientId : "", ["x"] = o.ExecType, ["X"] = o.Status,
            ["r"] = "NONE", ["i"] = o.Id, ["l"] = Json.D8(trade ? o.ExecutedBase : 0), ["z"] = Json.D8(o.ExecutedBase), ["L"] = Json.D8(trade ? o.AvgPrice : 0),
            ["n"] = Json.D8(trade ? o.Fee : 0), ["N"] = trade ? o.FeeAsset : null, ["T"] = o.Updated, ["t"] = trade ? o.TradeId : -1, ["I"] = o.Id * 2,
            ["w"] = o.IsOpen, ["m"] = trade && o.Type != "MARKET", ["M"] = trade, ["O"] = o.Created, ["Z"] = Json.D8(o.ExecutedQuote),
            ["Y"] = Json.D8(trade ? o.ExecutedQuote : 0), ["Q"] = Json.D8(o.QuoteSized ? o.Quantity : 0), ["W"] = o.Created, ["V"] = "EXPIRE_MAKER",
        };
    }

    private static object OrderTradeUpdate(BookOrder o)
    {
        var trade = o.ExecType == "TRADE";
        var now = PriceModel.Now;
        return new Dictionary<string, object?>
        {
            ["e"] = "ORDER_TRADE_UPDATE", ["E"] = now, ["T"] = now,
            ["o"] = new Dictionary<string, object?>
            {
                ["s"] = o.Symbol, ["c"] = o.ClientId, ["S"] = o.Side, ["o"] = o.Type, ["f"] = o.TimeInForce, ["q"] = Json.D(o.Quantity), ["p"] = Json.D(o.Price),
                ["ap"] = Json.D(o.AvgPrice), ["sp"] = Json.D(o.StopPrice), ["x"] = o.ExecType, ["X"] = o.Status, ["i"] = o.Id,
                ["l"] = Json.D(trade ? o.ExecutedBase : 0), ["z"] = Json.D(o.ExecutedBase), ["L"] = Json.D(trade ? o.AvgPrice : 0), ["N"] = "USDT",
                ["n"] = Json.D(trade ? o.Fee : 0), ["T"] = o.Updated, ["t"] = trade ? o.TradeId : 0, ["b"] = "0", ["a"] = "0", ["m"] = trade && o.Type == "LIMIT",
                ["R"] = o.ReduceOnly, ["wt"] = "CONTRACT_PRICE", ["ot"] = o.Type, ["ps"] = "BOTH", ["cp"] = o.ClosePosition, ["rp"] = Json.D(o.RealizedPnl),
                ["pP"] = false, ["si"] = 0, ["ss"] = 0, ["V"] = "EXPIRE_MAKER", ["pm"] = "NONE", ["gtd"] = 0,
            }
        };
    }

    /// <summary>Spot outboundAccountPosition, or USD-M ACCOUNT_UPDATE with reason <paramref name="reason"/>.</summary>
    private static object AccountEvent(AccountBook book, string venue, string key, string reason)
    {
        lock (book.Gate)
        {
            var acc = book.Get(venue, key);
            var now = PriceModel.Now;
            if (venue == "spot")
                return new Dictionary<string, object>
                {
                    ["e"] = "outboundAccountPosition", ["E"] = now, ["u"] = acc.Updated,
                    ["B"] = acc.Balances.Select(b => new { a = b.Key, f = Json.D8(b.Value.Free), l = Json.D8(b.Value.Locked) }).ToArray()
                };
            var wallet = Json.D(acc.Bal("USDT").Free);
            return new Dictionary<string, object>
            {
                ["e"] = "ACCOUNT_UPDATE", ["E"] = now, ["T"] = now,
                ["a"] = new
                {
                    m = reason,
                    B = new[] { new { a = "USDT", wb = wallet, cw = wallet, bc = "0" } },
                    P = acc.Positions.Select(p =>
                    {
                        var mark = SymbolSpec.Find(p.Key) is { } s ? PriceModel.Last(s) : 0;
                        return new
                        {
                            s = p.Key, pa = Json.D(p.Value.Amount), ep = Json.D(p.Value.Entry), bep = Json.D(p.Value.Entry), cr = "0",
                            up = Json.D((mark - p.Value.Entry) * p.Value.Amount), mt = "cross", iw = "0", ps = "BOTH"
                        };
                    }).ToArray()
                }
            };
        }
    }
}
