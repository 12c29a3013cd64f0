// Stand-in for the OKX v5 WebSocket servers (ws.okx.com:8443): /ws/v5/public (tickers),
// /ws/v5/business (candle channels) and /ws/v5/private (login, then account / orders / positions).
using System.Globalization;
using System.Text.Json;

namespace ExchangeStandIn;

/// <summary>
/// Clients send {"op":"subscribe","args":[{"channel":..,"instId":..}]}; the reply is
/// {"event":"subscribe","arg":..,"code":"0","msg":"","connId":..} and then pushes {"arg":..,"data":[..]}.
/// Private login signs timestamp(s) + "GET/users/self/verify" like REST. The text "ping" gets "pong".
/// </summary>
internal static class OkxSockets
{
    public static void Attach(AccountBook book)
    {
        book.OrderUpdated += o =>
        {
            if (o.Venue != "okx") return;
            foreach (var s in Owners(o.ApiKey))
                if (s.PrivateChannels.TryGetValue("orders", out var arg))
                    s.Send(Json.Text(new { arg, data = new[] { OkxRoutes.OrderJson(o) } }));
        };
        book.AccountUpdated += (venue, key) =>
        {
            if (venue != "okx") return;
            foreach (var s in Owners(key)) Push(book, s, key);
        };
    }

    public static async Task HandleAsync(HttpContext c, AccountBook book, string kind)
    {
        using var ws = await c.WebSockets.AcceptWebSocketAsync();
        var session = new SocketSession();
        await session.RunAsync(ws, text => OnMessage(book, session, kind, text), c.RequestAborted);
    }

    private static IEnumerable<SocketSession> Owners(string key) => SocketSession.All.Keys.Where(s => s.Venue == "okx" && s.ApiKey == key);

    private static void Push(AccountBook book, SocketSession s, string key, string? only = null)
    {
        if ((only ?? "account") == "account" && s.PrivateChannels.TryGetValue("account", out var a))
            s.Send(Json.Text(new { arg = a, data = new[] { OkxRoutes.Balance(book, key, null) } }));
        if ((only ?? "positions") == "positions" && s.PrivateChannels.TryGetValue("positions", out var p))
            s.Send(Json.Text(new { arg = p, data = OkxRoutes.Positions(book, key, "") }));
    }

    private static void OnMessage(AccountBook book, SocketSession s, string kind, string text)
    {
        if (text == "ping") { s.Send("pong"); return; }
        JsonElement root;
        try { root = JsonDocument.Parse(text).RootElement; }
        catch (JsonException) { s.Send(Error("60012", $"Invalid request: {text}", s)); return; }
        var op = root.TryGetProperty("op", out var o) ? o.GetString() : null;
        var args = root.TryGetProperty("args", out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().ToArray() : [];
        if (op == "login")
        {
            if (kind != "private" || args.Length == 0) { s.Send(Error("60018", "Wrong URL or channel", s)); return; }
            string Arg(string n) => args[0].TryGetProperty(n, out var v) ? v.GetString() ?? "" : "";
            var key = Arg("apiKey");
            var ts = Arg("timestamp");
            if (Arg("passphrase") != KeyRule.PassphraseFor(key)) { s.Send(Error("60024", "Wrong passphrase", s)); return; }
            if (!long.TryParse(ts, NumberStyles.Integer, CultureInfo.InvariantCulture, out var secs) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - secs) > 30)
            { s.Send(Error("60006", "Timestamp request expired", s)); return; }
            if (!KeyRule.Same(KeyRule.Base64(key, ts + "GET/users/self/verify"), Arg("sign"))) { s.Send(Error("60007", "Invalid sign", s)); return; }
            (s.Venue, s.ApiKey) = ("okx", key);
            s.Send(Json.Text(new { @event = "login", code = "0", msg = "", connId = s.ConnId }));
            return;
        }
        if (op is not ("subscribe" or "unsubscribe")) { s.Send(Error("60012", $"Invalid request: {text}", s)); return; }
        foreach (var arg in args)
        {
            var channel = arg.TryGetProperty("channel", out var ch) ? ch.GetString() ?? "" : "";
            var instId = arg.TryGetProperty("instId", out var id) ? id.GetString() ?? "" : "";
            var argObj = JsonSerializer.Deserialize<Dictionary<string, object>>(arg.GetRawText()) ?? new();
            var feedName = channel + ":" + instId;
            if (op == "unsubscribe")
            {
                s.Remove(feedName);
                s.PrivateChannels.TryRemove(channel, out _);
                s.Send(Json.Text(new { @event = "unsubscribe", arg = argObj, connId = s.ConnId }));
                continue;
            }
            var spec = OkxRoutes.Spec(instId);
            var bad = Error("60018", $"Wrong URL or channel:{channel},instId:{instId} doesn't exist. Please use the correct URL, channel and parameters referring to API document.", s);
            if (kind == "private")
            {
                if (s.ApiKey.Length == 0) { s.Send(Error("60011", "Please log in", s)); continue; }
                // Only the account, orders and positions channels exist in this stub; OKX's
                // private endpoint also serves other channels, such as balance_and_position, which
                // get the 60018 error here.
                if (channel is not ("account" or "orders" or "positions")) { s.Send(bad); continue; }
                if (channel == "account") argObj.TryAdd("uid", OkxRoutes.Uid(s.ApiKey));
                s.PrivateChannels[channel] = argObj;
                s.Send(Json.Text(new { @event = "subscribe", arg = argObj, code = "0", msg = "", connId = s.ConnId }));
                if (channel != "orders") Push(book, s, s.ApiKey, channel);
                continue;
            }
            // In this stub, public serves only tickers and business serves only candle channels;
            // OKX offers more on both, such as books and trades on public, which this stub answers
            // with the 60018 error.
            if (kind == "public" && channel == "tickers" && spec is not null)
                s.Add(new SocketSession.Feed { Name = feedName, Spec = spec, Format = _ => Json.Text(new { arg = argObj, data = new[] { OkxRoutes.Ticker(spec, instId) } }) });
            else if (kind == "business" && channel.StartsWith("candle", StringComparison.Ordinal) && spec is not null && KlineInterval.ParseOkx(channel[6..]) is { } iv)
                s.Add(new SocketSession.Feed
                {
                    Name = feedName, Spec = spec, Interval = iv,
                    Format = k => Json.Text(new { arg = argObj, data = new[] { OkxRoutes.Row(spec, instId.EndsWith("-SWAP"), k!) } })
                });
            else { s.Send(bad); continue; }
            s.Send(Json.Text(new { @event = "subscribe", arg = argObj, code = "0", msg = "", connId = s.ConnId }));
        }
    }

    private static string Error(string code, string msg, SocketSession s) => Json.Text(new { @event = "error", code, msg, connId = s.ConnId });
}
