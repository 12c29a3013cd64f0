using System.Globalization;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Trading;
using Dalnono.LiveTrading;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Execution;
using Dalnono.LiveTrading.Money;
using Dalnono.LiveTrading.Portfolio;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Dalnono.Tests;

/// <summary>
/// LiveStrategyBot built as LiveStrategyBotManager builds a one-symbol paper bot, fed made closed
/// candles (binance spot BTCUSDT 1m, 100 USDT per entry, 1000 USDT cash).
/// </summary>
public sealed class LiveStrategyBotTests : IDisposable
{
    private static readonly DateTime Start = new(2026, 3, 2, 10, 0, 0, DateTimeKind.Utc);
    private static readonly LiveCandleSubscription Subscription = new("binance", "spot", "BTCUSDT", "1m");
    private readonly string _folder = Directory.CreateTempSubdirectory("dalnono-livebot-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private static LiveStrategyBotDefinition Definition(string botId, RiskProfile? riskProfile = null) => new(
        botId,
        Subscription,
        "alwaysbuyonce",
        new Dictionary<string, object>(),
        null!,
        new Dictionary<string, object>(),
        riskProfile!,
        null!,
        null!,
        new Dictionary<string, object>(),
        null!,
        null!,
        "paper",
        InitialCash: 1000m,
        OrderQuantity: 1m,
        CapitalMode: CapitalMode.QuoteAmount,
        OrderSizingValue: 100m,
        EnableUserDataStream: false);

    private static LiveCandleUpdate Closed(int minute, decimal close) => new(
        "binance", "spot", "BTCUSDT", "1m",
        Start.AddMinutes(minute), Start.AddMinutes(minute + 1).AddMilliseconds(-1),
        close, close + 1m, close - 1m, close, 10m, true, Start.AddMinutes(minute + 1));

    private PendingOrderStore Store() =>
        new(NullLogger<PendingOrderStore>.Instance, Path.Combine(_folder, "pending_orders.json"));

    private static LiveStrategyBot Bot(LiveStrategyBotDefinition definition, ILiveOrderExecutor executor, PendingOrderStore store, IEnumerable<LiveTradeJournalEntry>? history = null) =>
        new(definition, executor, history ?? [], _ => { }, null, 0, store);

    [Fact]
    public async Task AlwaysBuyOnceOpensALongAndEmergencyStopClosesIt()
    {
        var bot = Bot(Definition("bot-long"), new PaperLiveOrderExecutor(), Store());

        await bot.OnCandleAsync(Closed(0, 100m));
        var open = bot.GetSnapshot();
        Assert.Equal(1m, open.PositionQuantity);
        Assert.Equal(100m, open.PositionAveragePrice);
        Assert.Equal(900m, open.Cash);
        var order = Assert.Single(open.RecentOrders);
        Assert.Equal("filled", order.Status);
        Assert.Equal(LiveOrderIntent.Open, order.Intent);
        Assert.Contains(open.RecentEvents, e => e.Kind == "fill");

        await bot.OnCandleAsync(Closed(1, 110m));
        var result = await bot.EmergencyStopAsync();

        Assert.True(result.PositionClosed);
        Assert.True(result.FullyStopped);
        var stopped = bot.GetSnapshot();
        Assert.Equal(LiveBotState.Stopped, stopped.State);
        Assert.Equal(0m, stopped.PositionQuantity);
        Assert.Equal(1010m, stopped.Cash);
        Assert.Equal(1, stopped.Statistics.TradeCount);
    }

    [Fact]
    public void PortfolioExposureUnderItsLimitAllowsTheTrade()
    {
        // A 200% limit is kept as the ratio 2; the portfolio holds 500 of notional on 1000 equity.
        var profile = PortfolioRiskProfile.FromDictionary(new Dictionary<string, object?> { ["maxPortfolioExposureRatio"] = 200m });
        var context = new PortfolioRiskContext(Start, 1000m, 1000m, 0m, 500m, 0m, 500m, 0m, 1, 1);

        Assert.True(new PortfolioRiskManager().Check(context, profile).IsAllowed);
    }

    [Fact]
    public async Task DailyLossLimitBlocksTheEntry()
    {
        var lossToday = new LiveTradeJournalEntry("t1", "long", 1m, 200m, new DateTimeOffset(Start.AddHours(-2)), new DateTimeOffset(Start.AddHours(-1)), 60m, 100m, -100m, -0.5m, 0m, "entry", "exit");
        var risk = new RiskProfile("custom", null, 3, MaxDailyLossPercent: 5m, MaxDrawdownPercent: 90m, null, null);
        var bot = Bot(Definition("bot-risk", risk), new PaperLiveOrderExecutor(), Store(), [lossToday]);

        await bot.OnCandleAsync(Closed(0, 100m));

        var snapshot = bot.GetSnapshot();
        Assert.Equal(0m, snapshot.PositionQuantity);
        Assert.Empty(snapshot.RecentOrders);
        Assert.Contains(snapshot.RecentEvents, e => e.Kind == "risk_blocked");
    }

    [Fact]
    public async Task PendingOrderSurvivesAStoreRestart()
    {
        var bot = Bot(Definition("bot-pending"), new LostAnswerExecutor(), Store());
        await bot.OnCandleAsync(Closed(0, 100m));
        Assert.Equal(0m, bot.GetSnapshot().PositionQuantity);

        var record = Assert.Single(Store().GetPending("bot-pending"));
        Assert.True(record.IsUncertain);
        Assert.Equal("Buy", record.Side);
        Assert.Equal(1m, record.Quantity);
        Assert.Equal(LiveOrderIntent.Open, record.Intent);

        // A bot started on the reopened store stays protected until the order's fate is known.
        var restarted = Bot(Definition("bot-pending"), new PaperLiveOrderExecutor(), Store());
        await restarted.TryReconcileOnStartupAsync();
        var snapshot = restarted.GetSnapshot();
        Assert.True(snapshot.IsTradeProtected);
        Assert.Equal("order_uncertain", snapshot.ProtectionKind);
    }

    [Fact]
    public async Task PortfolioBooksAFillWhoseCallerCancelledAfterTheFill()
    {
        using var cancel = new CancellationTokenSource();
        var portfolio = new Dalnono.LiveTrading.Portfolio.SharedPortfolioOrderExecutor(new CancelAfterFillExecutor(cancel), 1000m);
        var request = new LiveOrderRequest("bot-portfolio", "", "o-1", "binance", "spot", "BTCUSDT", "1m", OrderSide.Buy, 1m, 100m,
            new DateTimeOffset(Start), false, 0m, 0m, 0, false, "entry");

        var execution = await portfolio.ExecuteAsync(request, cancel.Token);

        Assert.Equal(1m, execution.FilledQuantity);
        Assert.Equal(1m, portfolio.GetPosition("BTCUSDT").Quantity);
        Assert.Equal(900m, portfolio.Cash);
    }

    /// <summary>Paper execution whose caller gives up (its token is cancelled) just after the fill.</summary>
    private sealed class CancelAfterFillExecutor(CancellationTokenSource caller) : PaperBackedExecutor
    {
        public override async ValueTask<LiveOrderExecution> ExecuteAsync(LiveOrderRequest request, CancellationToken cancellationToken = default)
        {
            var execution = await Paper.ExecuteAsync(request, cancellationToken);
            caller.Cancel();
            return execution;
        }
    }

    [Fact]
    public async Task ACandleAfterAFeedGapIsSkippedAsStale()
    {
        var bot = Bot(Definition("bot-gap"), new PaperLiveOrderExecutor(), Store());
        await bot.OnCandleAsync(Closed(0, 100m));

        // Four 1m candles are missing: 10:05 closes 5 minutes after 10:00, over the 3-interval limit.
        await bot.OnCandleAsync(Closed(5, 100m));

        Assert.Contains(bot.GetSnapshot().RecentEvents, e => e.Kind == "stale_skip");
    }

    [Fact]
    public async Task AnUnanswerablePendingOrderIsNotResumableAfterAFailedStartupReconcile()
    {
        var store = Store();
        await store.TryInsertAsync("stray-1", "bot-unanswered", "BTCUSDT", OrderSide.Buy, 1m, LiveOrderIntent.Open);
        // The bot's clock runs two minutes past the record's creation, so its queries have gone unanswered for over 60 seconds.
        var bot = new LiveStrategyBot(Definition("bot-unanswered"), new UnreachableExecutor(), [], _ => { }, null, 0, store, timeProvider: new LaterClock(TimeSpan.FromMinutes(2)));

        await bot.TryReconcileOnStartupAsync();
        Assert.True(bot.GetSnapshot().ProtectionCanResume);
        await bot.RefreshOrdersAsync();

        Assert.Equal("order_uncertain", bot.GetSnapshot().ProtectionKind);
        Assert.False(await bot.ResumeAfterProtectionAsync());
    }

    private sealed class LaterClock(TimeSpan ahead) : ITimeProvider
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow + ahead;
        public ValueTask DelayAsync(TimeSpan duration, CancellationToken ct = default) => new(Task.Delay(duration, ct));
    }

    /// <summary>Execution that cannot reach the exchange: reconcile and order queries fail.</summary>
    private sealed class UnreachableExecutor : PaperBackedExecutor
    {
        public override string ExecutionMode => "live";
        public override ValueTask<LiveOrderStatusResult> QueryOrderAsync(LiveOrderStatusRequest request, CancellationToken cancellationToken = default) =>
            throw new HttpRequestException("Connection refused.");
        public override ValueTask<LiveExecutionReconciliation> ReconcileAsync(LiveExecutionReconciliationRequest request, CancellationToken cancellationToken = default) =>
            throw new HttpRequestException("Connection refused.");
    }

    [Fact]
    public void BinanceCoinMarginedLongLiquidatesBelowEntry()
    {
        var liquidation = new BinanceMarginCalculator().CalculateLiquidationPrice("binance", "cm", "BTCUSD_PERP", 0.4m, 50_000m, 10);
        Assert.Equal(45_636.36m, Math.Round(liquidation!.Value, 2));
    }

    [Fact]
    public void OkxCoinMarginedLongLiquidatesBelowEntry()
    {
        var liquidation = new OkxMarginCalculator().CalculateLiquidationPrice("okx", "cm", "BTC-USD-SWAP", 0.4m, 50_000m, 10);
        Assert.InRange(liquidation!.Value, 45_000m, 46_000m);
    }

    [Fact]
    public void StoredSizingTextReadsTheSameUnderACommaDecimalCulture()
    {
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var definition = Definition("bot-culture") with { OrderSizingValue = null, CapitalConfig = new() { ["orderSizingValue"] = "2.5" } };
            Assert.Equal(2.5m, RobotMoneyResolver.Resolve(definition).Config!.BaseOrderSize);
            var risk = RiskProfile.FromDictionary(new Dictionary<string, object?> { ["maxDailyLossPercent"] = "2.5" });
            Assert.Equal(2.5m, risk!.MaxDailyLossPercent);
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }

    /// <summary>Paper execution whose submit answer is lost on the way back (a timeout).</summary>
    private sealed class LostAnswerExecutor : PaperBackedExecutor
    {
        public override ValueTask<LiveOrderExecution> ExecuteAsync(LiveOrderRequest request, CancellationToken cancellationToken = default) =>
            throw new TimeoutException("No answer from the exchange.");
    }

    /// <summary>Paper execution that a test double changes in one or two of its calls.</summary>
    private abstract class PaperBackedExecutor : ILiveOrderExecutor
    {
        protected readonly PaperLiveOrderExecutor Paper = new();
        public virtual string ExecutionMode => Paper.ExecutionMode;
        public bool SupportsExchangeBracketOrders => false;
        public virtual ValueTask<LiveOrderExecution> ExecuteAsync(LiveOrderRequest request, CancellationToken cancellationToken = default) => Paper.ExecuteAsync(request, cancellationToken);
        public ValueTask<LiveOrderCancelResult> CancelAsync(LiveOrderCancelRequest request, CancellationToken cancellationToken = default) => Paper.CancelAsync(request, cancellationToken);
        public virtual ValueTask<LiveOrderStatusResult> QueryOrderAsync(LiveOrderStatusRequest request, CancellationToken cancellationToken = default) => Paper.QueryOrderAsync(request, cancellationToken);
        public virtual ValueTask<LiveExecutionReconciliation> ReconcileAsync(LiveExecutionReconciliationRequest request, CancellationToken cancellationToken = default) => Paper.ReconcileAsync(request, cancellationToken);
    }
}
