/*
 * Drives the whole Program over HTTP through the shared HostFixture to check paper strategy bots:
 * saved definitions, preflight, single and batch launch, interventions, emergency stops, unknown
 * ids and state kept across a host restart. Tests build bodies with SavedBot or DirectBot and send
 * them through JsonAsync, which checks the status code and returns a detached JsonElement.
 * WaitForBotAsync then polls the runtime snapshot until the AlwaysBuyOnce entry shows as an open
 * position. All tests share one host, so each test that creates a bot ends in CleanUpAsync inside
 * finally, keeping the unpaid quotas free for the next test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Dalnono.Tests;

/// <summary>
/// Saved bot definitions and paper strategy bots through the real Program, on the candles the
/// exchange stand-in streams (an AlwaysBuyOnce bot opens a long on its first closed candle; Binance
/// spot streams 1s candles). The stand-in's accounts are unpaid: one saved paper bot, one running
/// bot, one symbol a bot. Each test stops its bots and deletes its definition.
/// </summary>
public sealed class PaperBotTests : IClassFixture<HostFixture>
{
    /// <summary>
    /// Sent as X-Device-Fingerprint by SignedInClientAsync and bound on sign-up. Because the host
    /// is shared, later calls find the account already authenticated and skip signing up again.
    /// </summary>
    private const string Device = "paper-bot-device";
    /// <summary>
    /// Route prefix for running bots. Saved definitions live under /api/live/bots instead, so one
    /// botId can exist as a definition, as a runtime registration, or as both.
    /// </summary>
    private const string Runtime = "/api/live/runtime/strategy-bots";
    /// <summary>
    /// A single Program instance shared by every test in the class, which is why each test must
    /// release the running-bot and saved-bot quotas it takes.
    /// </summary>
    private readonly HostFixture _host;

    public PaperBotTests(HostFixture host)
    {
        _host = host;
    }

    [Fact]
    public async Task A_saved_paper_bot_is_kept_launched_trades_on_streamed_candles_and_stops()
    {
        // A plain client with no sign-in. Every call this test makes succeeds without a bound
        // device, unlike the intervention routes used later.
        using var client = _host.CreateClient();
        const string botId = "saved-binance";
        try
        {
            // One symbol only. A second symbol would make a multi-symbol bot, which the unpaid
            // plan refuses.
            var created = await JsonAsync(await client.PostAsJsonAsync("/api/live/bots", SavedBot(botId, "binance", "1s", "BTCUSDT")), HttpStatusCode.OK);
            Assert.Equal(botId, created.GetProperty("botId").GetString());
            // The unpaid plan keeps one saved paper bot.
            var another = await JsonAsync(await client.PostAsJsonAsync("/api/live/bots", SavedBot("another-binance", "binance", "1s", "ETHUSDT")), HttpStatusCode.Forbidden);
            Assert.Equal("membership_required_multi_sim_bots", another.GetProperty("code").GetString());
            // The with expression copies the whole body and changes only the name. The GET on the
            // next line shows the rename was stored, not just echoed back.
            var renamed = await JsonAsync(await client.PutAsJsonAsync($"/api/live/bots/{botId}", SavedBot(botId, "binance", "1s", "BTCUSDT") with { name = "renamed" }), HttpStatusCode.OK);
            Assert.Equal("renamed", renamed.GetProperty("name").GetString());
            Assert.Equal("renamed", (await JsonAsync(await client.GetAsync($"/api/live/bots/{botId}"), HttpStatusCode.OK)).GetProperty("name").GetString());
            var list = await JsonAsync(await client.GetAsync("/api/live/bots"), HttpStatusCode.OK);
            Assert.Contains(list.EnumerateArray(), item => item.GetProperty("botId").GetString() == botId);
            // Preflight may report lesser issues. Only an issue of severity "block" would fail the
            // test.
            var preflight = await JsonAsync(await client.GetAsync($"/api/live/bots/{botId}/preflight"), HttpStatusCode.OK);
            Assert.DoesNotContain(preflight.GetProperty("issues").EnumerateArray(), issue => issue.GetProperty("severity").GetString() == "block");

            // The launch passes the connectivity preflight against the stand-in.
            var launched = await JsonAsync(await client.PostAsJsonAsync($"/api/live/bots/{botId}/launch", new { }), HttpStatusCode.OK);
            Assert.Equal("bot-launched", launched.GetProperty("message").GetString());

            // AlwaysBuyOnce buys on its first closed candle. On 1s candles that arrives well
            // inside the default 20 s wait.
            var bot = await WaitForBotAsync(client, botId, item => item.GetProperty("positionQuantity").GetDecimal() > 0m);
            // initialCash 1000 minus the 100 quote-amount entry leaves 900. Math.Round absorbs any
            // fractional remainder from the fill.
            Assert.Equal(900m, Math.Round(bot.GetProperty("cash").GetDecimal()));
            Assert.Contains((await JsonAsync(await client.GetAsync(Runtime), HttpStatusCode.OK)).EnumerateArray(), item => item.GetProperty("botId").GetString() == botId);
            var orders = await JsonAsync(await client.GetAsync($"{Runtime}/{botId}/orders"), HttpStatusCode.OK);
            // Only one order exists, because AlwaysBuyOnce never buys a second time.
            var order = Assert.Single(orders.EnumerateArray());
            Assert.Equal("filled", order.GetProperty("status").GetString());
            Assert.Equal("buy", order.GetProperty("side").GetString());
            // With no timeframe given, the candles come from the bot's own 1s series. limit=5 caps
            // the reply, and the test asks for exactly that many.
            var candles = await JsonAsync(await client.GetAsync($"{Runtime}/{botId}/candles?limit=5"), HttpStatusCode.OK);
            Assert.Equal(5, candles.GetArrayLength());
            Assert.All(candles.EnumerateArray(), candle => Assert.True(candle.GetProperty("close").GetDecimal() > 0m));
            // Another timeframe than the bot's comes from the exchange's REST klines (the candle store is empty).
            var minutes = await JsonAsync(await client.GetAsync($"{Runtime}/{botId}/candles?limit=20&timeframe=1m"), HttpStatusCode.OK);
            Assert.Equal(20, minutes.GetArrayLength());
            // An open-time gap of one minute between the first two candles shows these are 1m
            // bars, not the bot's 1s bars.
            Assert.Equal(TimeSpan.FromMinutes(1), minutes[1].GetProperty("openTime").GetDateTimeOffset() - minutes[0].GetProperty("openTime").GetDateTimeOffset());

            // Emergency stop sells the position at the market; the round trip is a trade.
            var stop = await JsonAsync(await client.PostAsync($"{Runtime}/{botId}/emergency-stop", null), HttpStatusCode.OK);
            // The whole reply is the assertion message, so a failure shows why the stop was
            // partial.
            Assert.True(stop.GetProperty("fullyStopped").GetBoolean(), stop.ToString());
            Assert.True(stop.GetProperty("positionClosed").GetBoolean(), stop.ToString());
            // The buy and the emergency sell together count as one closed trade.
            var trade = Assert.Single((await JsonAsync(await client.GetAsync($"{Runtime}/{botId}/trades"), HttpStatusCode.OK)).EnumerateArray());
            Assert.Equal("EmergencyStop", trade.GetProperty("closeReason").GetString());

            // Unregistering removes only the runtime entry. The GET on the next line returns 404
            // while the saved definition stays.
            var unregistered = await JsonAsync(await client.DeleteAsync($"{Runtime}/{botId}"), HttpStatusCode.OK);
            Assert.True(unregistered.GetProperty("fullyStopped").GetBoolean());
            await JsonAsync(await client.GetAsync($"{Runtime}/{botId}"), HttpStatusCode.NotFound);
            // Records keep history after unregistering. Single throws if the bot has no record or
            // more than one.
            var record = (await JsonAsync(await client.GetAsync("/api/live/bots/records"), HttpStatusCode.OK)).EnumerateArray().Single(item => item.GetProperty("botId").GetString() == botId);
            Assert.False(record.GetProperty("isRunning").GetBoolean());
            Assert.Single(record.GetProperty("recentTrades").EnumerateArray());
            Assert.NotEqual(0, record.GetProperty("recentRuns").GetArrayLength());
        }
        finally
        {
            // Runs even when an assertion fails, so a leftover bot cannot hold the one-running-bot
            // quota for later tests.
            await CleanUpAsync(client, botId);
        }

        // This check sits outside try, so it runs only when the body passed. It shows that
        // CleanUpAsync deleted the definition.
        await JsonAsync(await client.GetAsync($"/api/live/bots/{botId}"), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Batch_connectivity_check_and_batch_launch_start_a_saved_bot_and_a_second_running_bot_is_refused()
    {
        // Signed in, with the device bound, for the batch routes and the direct registrations in
        // this test.
        using var client = await SignedInClientAsync();
        const string botId = "batch-binance";
        try
        {
            await JsonAsync(await client.PostAsJsonAsync("/api/live/bots", SavedBot(botId, "binance", "1s", "BTCUSDT")), HttpStatusCode.OK);

            // forceRefresh makes the check run again instead of returning an earlier result. An
            // empty botFailures object means the bot passed.
            var check = await JsonAsync(await client.PostAsJsonAsync("/api/live/bots/batch-connectivity-check", new { botIds = new[] { botId }, forceRefresh = true }), HttpStatusCode.OK);
            Assert.Empty(check.GetProperty("botFailures").EnumerateObject());
            Assert.NotEqual(0, check.GetProperty("checkResults").GetArrayLength());

            // With another bot running, the unpaid plan's running-bot quota refuses the batch's bot as it refuses a single launch.
            await JsonAsync(await client.PostAsJsonAsync(Runtime, DirectBot("running-binance", "binance", "1s", "ETHUSDT")), HttpStatusCode.OK);
            // Batch launch answers 200 even when every bot is refused. Each refusal is reported
            // per bot in results, with launchedCount counting only successes. An empty
            // confirmationText suffices for a paper bot.
            var refused = await JsonAsync(await client.PostAsJsonAsync("/api/live/bots/batch-launch", new { botIds = new[] { botId }, confirmationText = "", languageCode = "en" }), HttpStatusCode.OK);
            Assert.Equal(0, refused.GetProperty("launchedCount").GetInt32());
            Assert.Equal("membership_required_max_running_bots", refused.GetProperty("results")[0].GetProperty("code").GetString());
            // Frees the slot, so the identical batch on the next lines launches the saved bot.
            await JsonAsync(await client.DeleteAsync($"{Runtime}/running-binance"), HttpStatusCode.OK);

            var batch = await JsonAsync(await client.PostAsJsonAsync("/api/live/bots/batch-launch", new { botIds = new[] { botId }, confirmationText = "", languageCode = "en" }), HttpStatusCode.OK);
            Assert.Equal(1, batch.GetProperty("launchedCount").GetInt32());
            await WaitForBotAsync(client, botId, item => item.GetProperty("positionQuantity").GetDecimal() > 0m);

            // The unpaid plan runs one bot at a time.
            var second = await JsonAsync(await client.PostAsJsonAsync(Runtime, DirectBot("second-binance", "binance", "1s", "ETHUSDT")), HttpStatusCode.Forbidden);
            Assert.Equal("membership_required_max_running_bots", second.GetProperty("code").GetString());

            // The reply lists each stopped bot with its own fullyStopped flag.
            var all = await JsonAsync(await client.PostAsync($"{Runtime}/emergency-stop-all", null), HttpStatusCode.OK);
            Assert.Contains(all.GetProperty("results").EnumerateArray(), result => result.GetProperty("botId").GetString() == botId && result.GetProperty("fullyStopped").GetBoolean());
        }
        finally
        {
            await CleanUpAsync(client, botId);
        }
    }

    [Fact]
    public async Task A_saved_okx_paper_bot_passes_the_okx_preflight_and_trades_on_okx_candles()
    {
        // Unsigned, like the Binance paper test.
        using var client = _host.CreateClient();
        const string botId = "saved-okx";
        try
        {
            // OKX uses a 1m timeframe, because its shortest bar is a minute.
            await JsonAsync(await client.PostAsJsonAsync("/api/live/bots", SavedBot(botId, "okx", "1m", "BTCUSDT")), HttpStatusCode.OK);
            await JsonAsync(await client.PostAsJsonAsync($"/api/live/bots/{botId}/launch", new { }), HttpStatusCode.OK);
            // Asked right after launch, before waiting for the entry, and 30 candles are expected
            // at once.
            var candles = await JsonAsync(await client.GetAsync($"{Runtime}/{botId}/candles?limit=30"), HttpStatusCode.OK);
            Assert.Equal(30, candles.GetArrayLength());
            // Other timeframes come from OKX's REST candles, whose bar names are case-sensitive (1h is asked as 1H).
            var hours = await JsonAsync(await client.GetAsync($"{Runtime}/{botId}/candles?limit=12&timeframe=1h"), HttpStatusCode.OK);
            Assert.Equal(12, hours.GetArrayLength());
            // A one-hour gap between consecutive open times shows the bar name was translated
            // correctly.
            Assert.Equal(TimeSpan.FromHours(1), hours[1].GetProperty("openTime").GetDateTimeOffset() - hours[0].GetProperty("openTime").GetDateTimeOffset());

            // OKX's shortest bar is a minute: the first closed candle comes within one.
            var bot = await WaitForBotAsync(client, botId, item => item.GetProperty("positionQuantity").GetDecimal() > 0m, seconds: 75);
            // The same 1000 − 100 = 900 cash as the Binance paper bot, since both use the same
            // SavedBot sizing.
            Assert.Equal(900m, Math.Round(bot.GetProperty("cash").GetDecimal()));
            Assert.Equal("filled", Assert.Single((await JsonAsync(await client.GetAsync($"{Runtime}/{botId}/orders"), HttpStatusCode.OK)).EnumerateArray()).GetProperty("status").GetString());
        }
        finally
        {
            await CleanUpAsync(client, botId);
        }
    }

    [Fact]
    public async Task Interventions_need_a_bound_device_and_then_act_on_the_running_bot()
    {
        const string botId = "intervened-binance";
        // Signed in because the intervention routes refuse an unbound client.
        using var client = await SignedInClientAsync();
        try
        {
            // Registered directly, without a saved definition.
            var registered = await JsonAsync(await client.PostAsJsonAsync(Runtime, DirectBot(botId, "binance", "1s", "BTCUSDT")), HttpStatusCode.OK);
            Assert.Equal("strategy-bot-registered", registered.GetProperty("status").GetString());
            await WaitForBotAsync(client, botId, item => item.GetProperty("positionQuantity").GetDecimal() > 0m);

            // A paper order fills at once: cancelling it sends nothing and answers the filled order.
            var filled = (await JsonAsync(await client.GetAsync($"{Runtime}/{botId}/orders"), HttpStatusCode.OK))[0].GetProperty("localOrderId").GetString();
            // Cancelling a filled paper order answers 200 and returns the order unchanged.
            var cancel = await JsonAsync(await client.PostAsync($"{Runtime}/{botId}/orders/{filled}/cancel", null), HttpStatusCode.OK);
            Assert.Equal("filled", cancel.GetProperty("status").GetString());
            // The bot exists, so the 404 comes from the unknown order id.
            await JsonAsync(await client.PostAsync($"{Runtime}/{botId}/orders/no-such-order/cancel", null), HttpStatusCode.NotFound);
            // Reconcile on a paper bot reports its mode rather than comparing against exchange
            // balances.
            var reconcile = await JsonAsync(await client.PostAsync($"{Runtime}/{botId}/reconcile", null), HttpStatusCode.OK);
            Assert.Equal("paper", reconcile.GetProperty("executionMode").GetString());
            // Resuming protection leaves isTradeProtected false.
            var resumed = await JsonAsync(await client.PostAsync($"{Runtime}/{botId}/resume-protection", null), HttpStatusCode.OK);
            Assert.False(resumed.GetProperty("isTradeProtected").GetBoolean());
            var recovered = await JsonAsync(await client.PostAsync($"{Runtime}/{botId}/market-recovery", null), HttpStatusCode.OK);
            Assert.True(recovered.GetProperty("succeeded").GetBoolean(), recovered.ToString());
            // For a signed-in client, an unknown bot on an intervention route is 404 rather than
            // the 403 an unbound client gets.
            await JsonAsync(await client.PostAsync($"{Runtime}/missing/market-recovery", null), HttpStatusCode.NotFound);
        }
        finally
        {
            await CleanUpAsync(client, botId);
        }
    }

    [Fact]
    public async Task A_multi_symbol_bot_is_refused_on_the_unpaid_plan()
    {
        using var client = _host.CreateClient();

        // Two symbols make a multi-symbol bot. Both the saved route and the direct runtime route
        // refuse it with the same code.
        var saved = await JsonAsync(await client.PostAsJsonAsync("/api/live/bots", SavedBot("multi-saved", "binance", "1s", "BTCUSDT", "ETHUSDT")), HttpStatusCode.Forbidden);
        var direct = await JsonAsync(await client.PostAsJsonAsync(Runtime, DirectBot("multi-direct", "okx", "1m", "BTCUSDT", "ETHUSDT")), HttpStatusCode.Forbidden);

        Assert.Equal("membership_required_multi_symbol_bot", saved.GetProperty("code").GetString());
        Assert.Equal("membership_required_multi_symbol_bot", direct.GetProperty("code").GetString());
        // These 404s show that a refused request stores and registers nothing.
        await JsonAsync(await client.GetAsync("/api/live/bots/multi-saved"), HttpStatusCode.NotFound);
        await JsonAsync(await client.GetAsync($"{Runtime}/multi-direct"), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task An_unknown_bot_id_answers_404()
    {
        using var client = _host.CreateClient();

        // Covers both route families. The candles route is asked without limit or timeframe.
        foreach (var path in new[] { "/api/live/bots/nobody", "/api/live/bots/nobody/preflight", $"{Runtime}/nobody", $"{Runtime}/nobody/orders", $"{Runtime}/nobody/trades", $"{Runtime}/nobody/candles" })
        {
            await JsonAsync(await client.GetAsync(path), HttpStatusCode.NotFound);
        }

        // Write routes answer 404 for an unknown id as well, including PUT with a complete, valid
        // body.
        await JsonAsync(await client.PostAsJsonAsync("/api/live/bots/nobody/launch", new { }), HttpStatusCode.NotFound);
        await JsonAsync(await client.PutAsJsonAsync("/api/live/bots/nobody", SavedBot("nobody", "binance", "1s", "BTCUSDT")), HttpStatusCode.NotFound);
        await JsonAsync(await client.DeleteAsync("/api/live/bots/nobody"), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task State_journal_and_run_history_survive_a_restart_of_the_host()
    {
        const string botId = "restarted-binance";
        // Not a using variable, because the client is replaced after the restart. It is disposed
        // by hand in finally.
        var client = _host.CreateClient();
        try
        {
            await JsonAsync(await client.PostAsJsonAsync("/api/live/bots", SavedBot(botId, "binance", "1s", "BTCUSDT")), HttpStatusCode.OK);
            await JsonAsync(await client.PostAsJsonAsync($"/api/live/bots/{botId}/launch", new { }), HttpStatusCode.OK);
            var before = await WaitForBotAsync(client, botId, item => item.GetProperty("positionQuantity").GetDecimal() > 0m);

            // The host stops with the bot running: it saves the bot's state and closes its position.
            client.Dispose();
            _host.Restart();
            client = _host.CreateClient();

            // After the restart, the record holds one trade whose entry quantity equals the
            // position held before. The shutdown closed the position and booked the round trip.
            var record = (await JsonAsync(await client.GetAsync("/api/live/bots/records"), HttpStatusCode.OK)).EnumerateArray().Single(item => item.GetProperty("botId").GetString() == botId);
            var trade = Assert.Single(record.GetProperty("recentTrades").EnumerateArray());
            Assert.Equal(before.GetProperty("positionQuantity").GetDecimal(), trade.GetProperty("entryQuantity").GetDecimal());
            // The interrupted run is kept as one run with status "Stopped".
            Assert.Equal("Stopped", Assert.Single(record.GetProperty("recentRuns").EnumerateArray()).GetProperty("status").GetString());

            // Launched again, the bot starts from its saved state and its journal, not from scratch.
            await JsonAsync(await client.PostAsJsonAsync($"/api/live/bots/{botId}/launch", new { }), HttpStatusCode.OK);
            // Read right after relaunch, without waiting for a candle. A fill event and a trade
            // count of 1 can only come from the state saved before the restart.
            var after = await JsonAsync(await client.GetAsync($"{Runtime}/{botId}"), HttpStatusCode.OK);
            Assert.Contains(after.GetProperty("recentEvents").EnumerateArray(), item => item.GetProperty("kind").GetString() == "fill");
            Assert.Equal(1, after.GetProperty("statistics").GetProperty("tradeCount").GetInt32());
        }
        finally
        {
            // The client here is the one created after the restart, or the original if the restart
            // was never reached.
            await CleanUpAsync(client, botId);
            client.Dispose();
        }
    }

    /// <summary>
    /// Maps to SavedBotBody in order: name equals botId, with initialCash 1000 and QuoteAmount
    /// sizing of 100, so the entry spends 100. symbols[0] becomes the primary symbol, and a call
    /// must pass at least one symbol or the indexer throws.
    /// </summary>
    private static SavedBotBody SavedBot(string botId, string exchange, string timeframe, params string[] symbols) => new SavedBotBody(
        botId, botId, "", [], exchange, "spot", symbols[0], symbols, timeframe, "AlwaysBuyOnce", "",
        new Dictionary<string, object>(), new Dictionary<string, object>(), new Dictionary<string, object>(),
        "paper", 1000m, 100m, "QuoteAmount", 100m);

    /// <summary>
    /// An anonymous body for direct runtime registration, serialised with the property names as
    /// written. It sizes the entry with capitalConfig.fixedAmount = 100 and carries no initialCash.
    /// </summary>
    private static object DirectBot(string botId, string exchange, string timeframe, params string[] symbols) => new
    {
        botId,
        exchange,
        marketType = "spot",
        symbol = symbols[0],
        symbols,
        timeframe,
        strategyTemplateId = "AlwaysBuyOnce",
        capitalConfig = new Dictionary<string, object> { ["fixedAmount"] = 100 },
        executionMode = "paper",
    };

    /// <summary>The body of a saved bot definition (UpsertBotDefinitionRequest).</summary>
    private sealed record SavedBotBody(
        string botId, string name, string notes, string[] tags, string exchange, string marketType, string symbol, string[] symbols,
        string timeframe, string strategyTemplateId, string strategyDefinitionId, Dictionary<string, object> strategyConfig,
        Dictionary<string, object> riskConfig, Dictionary<string, object> capitalConfig, string executionMode,
        decimal initialCash, decimal orderQuantity, string capitalMode, decimal orderSizingValue);

    /// <summary>Stops every running bot and deletes the saved definition, so the next test starts clean.</summary>
    private static async Task CleanUpAsync(HttpClient client, string botId)
    {
        (await client.PostAsync($"{Runtime}/emergency-stop-all", null)).Dispose();
        (await client.DeleteAsync($"{Runtime}/{botId}")).Dispose();
        (await client.DeleteAsync($"/api/live/bots/{botId}")).Dispose();
    }

    /// <summary>A host client signed in to a new free account, with this device bound.</summary>
    private async Task<HttpClient> SignedInClientAsync()
    {
        var client = _host.CreateClient();
        // Added before the status check, so the status query and sign-up are both tied to this
        // device.
        client.DefaultRequestHeaders.Add("X-Device-Fingerprint", Device);
        // Skips signing up when an earlier test already signed this device in on the shared host.
        if ((await JsonAsync(await client.GetAsync("/api/cloud-auth/status"), HttpStatusCode.OK)).GetProperty("authenticated").GetBoolean())
        {
            return client;
        }

        // Before sign-in and binding, an intervention is refused.
        await JsonAsync(await client.PostAsync($"{Runtime}/missing/reconcile", null), HttpStatusCode.Forbidden);
        await _host.SignUpAndBindAsync(client, Device);
        return client;
    }

    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response, HttpStatusCode expected)
    {
        // Disposes the response once its body has been read, so callers can pass the awaited call
        // straight in.
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync();
            // On failure, the message names the method, URI, status and body of the offending
            // request.
            Assert.True(expected == response.StatusCode, $"{response.RequestMessage?.Method} {response.RequestMessage?.RequestUri} gave {(int)response.StatusCode}: {text}");
            // An empty body returns default (Undefined kind). Clone copies the root out of the
            // parsed document so the element stands on its own.
            return string.IsNullOrWhiteSpace(text) ? default : JsonDocument.Parse(text).RootElement.Clone();
        }
    }

    /// <summary>Polls the running bot's snapshot until the condition holds.</summary>
    private static async Task<JsonElement> WaitForBotAsync(HttpClient client, string botId, Func<JsonElement, bool> condition, int seconds = 20)
    {
        // A wall-clock deadline. At the default of 20 s, with a 300 ms pause, that allows roughly
        // 60 polls.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // Holds the last snapshot for the timeout message. It stays default only if no poll ran.
        var bot = default(JsonElement);
        while (DateTime.UtcNow < until)
        {
            // JsonAsync asserts 200 on every poll, so a bot that is not registered fails the test
            // at once rather than waiting out the deadline.
            bot = await JsonAsync(await client.GetAsync($"{Runtime}/{botId}"), HttpStatusCode.OK);
            if (condition(bot))
            {
                return bot;
            }

            await Task.Delay(300);
        }

        // Includes the last snapshot, so the failure shows how far the bot got.
        throw new TimeoutException($"Bot {botId} never got there: {bot}");
    }
}
