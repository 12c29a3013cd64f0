// Stand-in for the exchanges Dalnono talks to: Binance (spot REST/WS, USD-M futures REST/WS, a little
// COIN-M, and the public kline archive data.binance.vision) and OKX (v5 REST and WebSocket), all on one
// loopback port, for tests and local runs. Nothing here reaches a real exchange.
//
// Start: dotnet run --project stubs/ExchangeStandIn --urls http://127.0.0.1:5101
//
// API keys: every API key exists. Its secret must be "secret-" + apiKey, and its OKX passphrase
// "pass-" + apiKey (e.g. key "k1", secret "secret-k1", passphrase "pass-k1"). A key that starts with
// "readonly-" may read but not trade. Accounts are made on first use with 10000 USDT (separately for
// Binance spot, Binance USD-M and OKX) and live in memory until the process ends.
//
// Prices: one deterministic series per pair (PriceModel), shared by all venues, REST, WebSocket and
// archive, so the same candle is served everywhere. Orders fill against it (AccountBook).
using ExchangeStandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });

var book = new AccountBook();
BinanceSockets.Attach(book);
OkxSockets.Attach(book);

// WebSocket upgrades on any path: /ws/v5/{public|business|private} is OKX, every other path Binance.
app.Use(async (context, next) =>
{
    if (!context.WebSockets.IsWebSocketRequest) { await next(); return; }
    var path = context.Request.Path.Value ?? "";
    if (path.StartsWith("/ws/v5/", StringComparison.Ordinal))
    {
        var kind = path["/ws/v5/".Length..].TrimEnd('/');
        if (kind is "public" or "business" or "private") await OkxSockets.HandleAsync(context, book, kind);
        else context.Response.StatusCode = 404;
        return;
    }
    await BinanceSockets.HandleAsync(context, book);
});

BinanceRoutes.Map(app, book);
OkxRoutes.Map(app, book);
ArchiveRoutes.Map(app);
app.MapGet("/", () => Results.Text("Exchange stand-in: Binance /api/v3 /fapi /sapi /data, OKX /api/v5, WebSockets /ws /stream /ws/v5/*\n"));

// Resting orders fill when the model price crosses them.
_ = Task.Run(async () =>
{
    using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
    while (await timer.WaitForNextTickAsync(app.Lifetime.ApplicationStopping))
        book.Match();
});

app.Run();
