using System.Net.Http.Json;
using System.Text.Json;
using Dalnono.Domain.Trading;
using Dalnono.LiveTrading;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;
using Dalnono.LiveTrading.Execution;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalnono.Tests;

/// <summary>
/// The Binance and OKX connectors, composed by AddDalnonoLiveTrading, against the exchange
/// stand-in on loopback (every host set through LiveTrading:Execution options).
/// </summary>
public sealed class ExchangeConnectorTests : IClassFixture<ExchangeConnectorTests.StandIn>
{
    private readonly StandIn _standIn;

    public ExchangeConnectorTests(StandIn standIn) => _standIn = standIn;

    [Theory]
    [InlineData("binance", "spot")]
    [InlineData("okx", "swap")]
    public async Task MarketBuyFillsAndShowsInTheAccount(string exchange, string marketType)
    {
        await using var services = _standIn.Compose(out var credentials);
        var executor = Executor(services, exchange);
        var credentialId = credentials.Add(exchange, "fill-" + exchange);
        var price = await _standIn.PriceAsync();

        var execution = await executor.ExecuteAsync(Order(credentialId, exchange, marketType, OrderType.Market, price, limitPrice: null));
        var reconciliation = await executor.ReconcileAsync(new LiveExecutionReconciliationRequest(
            "bot", credentialId, exchange, marketType, "BTCUSDT", 10000m, execution.FilledQuantity, execution.Fill.Price));

        Assert.Equal(OrderLifecycleStatuses.Filled, execution.Status);
        // Spot books 0.01 × (1 − 0.001) = 0.00999 after the fee. The swap fills the full 0.01.
        Assert.Equal(marketType == "spot" ? 0.00999m : 0.01m, execution.FilledQuantity); // spot books 0.01 less the fee taken in BTC
        Assert.InRange(execution.Fill.Price, price * 0.9m, price * 1.1m);
        // Spot keeps the bought coin less the 0.1% fee; a swap position holds the whole size.
        Assert.InRange(reconciliation.ExchangePositionQuantity!.Value, 0.0099m, 0.01m);
        Assert.True(reconciliation.ExchangeCash < 10000m);
    }

    [Theory]
    [InlineData("binance", "spot")]
    [InlineData("okx", "swap")]
    public async Task OpenLimitOrderIsCancelled(string exchange, string marketType)
    {
        await using var services = _standIn.Compose(out var credentials);
        var executor = Executor(services, exchange);
        var credentialId = credentials.Add(exchange, "limit-" + exchange);
        var price = await _standIn.PriceAsync();
        // Half the ticker price, rounded to one decimal, so the order rests unfilled, stays
        // Submitted, and can be cancelled.
        var request = Order(credentialId, exchange, marketType, OrderType.Limit, price, limitPrice: Math.Round(price * 0.5m, 1));

        var placed = await executor.ExecuteAsync(request);
        var cancelled = await executor.CancelAsync(new LiveOrderCancelRequest(
            "bot", credentialId, request.ClientOrderId, placed.BrokerOrderId, request.ClientOrderId, exchange, marketType, "BTCUSDT"));

        Assert.Equal(OrderLifecycleStatuses.Submitted, placed.Status);
        Assert.Equal(OrderLifecycleStatuses.Cancelled, cancelled.Status);
    }

    [Theory]
    [InlineData("binance", "spot", "-1022")]
    [InlineData("okx", "swap", "50113")]
    public async Task WrongSecretIsAnAuthenticationError(string exchange, string marketType, string code)
    {
        await using var services = _standIn.Compose(out var credentials);
        var executor = Executor(services, exchange);
        var credentialId = credentials.Add(exchange, "wrong-" + exchange, secret: "not-the-secret");

        var error = await Assert.ThrowsAsync<ExchangeFatalException>(async () => await executor.ReconcileAsync(
            new LiveExecutionReconciliationRequest("bot", credentialId, exchange, marketType, "BTCUSDT", 0m, 0m, 0m)));

        Assert.Equal(code, error.ExchangeErrorCode);
        Assert.Contains("refused the API key", error.Message);
    }

    [Fact]
    public async Task BinanceKlineStreamDeliversAClosedCandle()
    {
        await using var services = _standIn.Compose(out _);
        var feed = services.GetRequiredService<ILiveCandleFeed>();
        var subscription = new LiveCandleSubscription("binance", "spot", "BTCUSDT", "1s");
        // Bounds the wait at 20 s. If no closed candle arrives, the loop ends by cancellation or
        // with closed still null, and the test fails.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        var updates = feed.ListenAsync(timeout.Token).GetAsyncEnumerator(timeout.Token);
        await feed.SubscribeAsync(subscription, timeout.Token);
        LiveCandleUpdate? closed = null;
        // Only a closed update ends the loop. In-progress updates for the open 1s candle are
        // skipped.
        while (closed is null && await updates.MoveNextAsync())
        {
            closed = updates.Current.IsClosed ? updates.Current : null;
        }

        await feed.UnsubscribeAsync(subscription);
        Assert.NotNull(closed);
        Assert.Equal("BTCUSDT", closed.Symbol);
        Assert.True(closed.High >= closed.Low && closed.Close > 0m);
        Assert.True(closed.CloseTime > closed.OpenTime);
    }

    [Fact]
    public void QuantityOnAQuarterLotStepFormatsWithoutAStepString()
    {
        // A 0.25 step is not a power of ten; 1.25 is five steps and must print as "1.25".
        var precision = new SymbolPrecision("XYZUSDT", 0.25m, 0.25m, 0.01m, 0.01m);

        Assert.Equal("1.25", precision.FormatQuantity(1.25m));
    }

    [Fact]
    public async Task SubscribeToAnExchangeWithNoStreamFailsEveryTime()
    {
        await using var services = _standIn.Compose(out _);
        var feed = services.GetRequiredService<ILiveCandleFeed>();
        var subscription = new LiveCandleSubscription("kraken", "spot", "BTCUSDT", "1m");

        await Assert.ThrowsAsync<NotSupportedException>(async () => await feed.SubscribeAsync(subscription));
        // Called twice so the refusal is shown to repeat, not just to happen on the first attempt.
        await Assert.ThrowsAsync<NotSupportedException>(async () => await feed.SubscribeAsync(subscription));
    }

    private static ILiveOrderExecutor Executor(ServiceProvider services, string mode)
        => services.GetRequiredService<ILiveOrderExecutorResolver>().Resolve(mode);

    private static LiveOrderRequest Order(string credentialId, string exchange, string marketType, OrderType type, decimal price, decimal? limitPrice)
        => new(
            BotId: "bot",
            CredentialId: credentialId,
            ClientOrderId: "t" + Guid.NewGuid().ToString("N")[..20],
            Exchange: exchange,
            MarketType: marketType,
            Symbol: "BTCUSDT",
            Timeframe: "1m",
            Side: OrderSide.Buy,
            Quantity: 0.01m,
            ReferencePrice: price,
            RequestedAt: DateTimeOffset.UtcNow,
            PaperRealismEnabled: false,
            PaperFeeRatePercent: 0m,
            PaperSlippageBps: 0m,
            UmLeverage: 0,
            UmReduceOnly: false,
            Reason: "test",
            OrderType: type,
            LimitPrice: limitPrice);

    /// <summary>Credentials as the stand-in accepts them: secret "secret-"+key, passphrase "pass-"+key.</summary>
    public sealed class Credentials : ILiveExecutionCredentialProvider
    {
        private readonly Dictionary<string, LiveExecutionCredential> _byId = new();

        public string Add(string exchange, string keyPrefix, string? secret = null)
        {
            var apiKey = keyPrefix + "-" + Guid.NewGuid().ToString("N")[..8];
            var id = "cred-" + apiKey;
            _byId[id] = new LiveExecutionCredential(id, exchange, apiKey, secret ?? "secret-" + apiKey, "pass-" + apiKey, false, false);
            return id;
        }

        /// <summary>
        /// An id never added throws KeyNotFoundException from the dictionary.
        /// </summary>
        public LiveExecutionCredential GetCredential(string credentialId, string executionMode) => _byId[credentialId];
    }

    /// <summary>One stand-in process for the class; each test composes its own services against it.</summary>
    public sealed class StandIn : IDisposable
    {
        private readonly StandInProcess _process = new("ExchangeStandIn");

        public ServiceProvider Compose(out Credentials credentials)
        {
            var rest = _process.BaseUrl;
            var ws = "ws" + rest["http".Length..];
            credentials = new Credentials();
            var services = new ServiceCollection();
            services.AddLogging();
            services.AddHttpClient();
            services.Configure<LiveTradingExecutionOptions>(o =>
            {
                o.Binance.SpotPublicRestBaseUrl = rest;
                o.Binance.SpotPrivateRestBaseUrl = rest;
                o.Binance.UsdmPublicRestBaseUrl = rest;
                o.Binance.UsdmPrivateRestBaseUrl = rest;
                o.Binance.SpotPublicWsBaseUrl = ws;
                o.Binance.SpotPrivateWsBaseUrl = ws;
                o.Binance.UsdmPublicWsBaseUrl = ws;
                o.Binance.UsdmPrivateWsBaseUrl = ws;
                o.Okx.BaseUrl = rest;
                o.Okx.BusinessWebSocketUrl = ws + "/ws/v5/business";
                o.Okx.PrivateWebSocketUrl = ws + "/ws/v5/private";
                o.Okx.PublicWebSocketUrl = ws + "/ws/v5/public";
            });
            services.AddSingleton<ILiveExecutionCredentialProvider>(credentials);
            services.AddSingleton<SymbolPrecisionCache>();
            services.AddDalnonoLiveTrading();
            return services.BuildServiceProvider();
        }

        public async Task<decimal> PriceAsync()
        {
            using var http = new HttpClient();
            var ticker = await http.GetFromJsonAsync<JsonElement>(_process.BaseUrl + "/api/v3/ticker/price?symbol=BTCUSDT");
            return decimal.Parse(ticker.GetProperty("price").GetString()!, System.Globalization.CultureInfo.InvariantCulture);
        }

        public void Dispose() => _process.Dispose();
    }
}
