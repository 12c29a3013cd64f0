/*
 * Exercises real-mode trading through the Program with a client signed in and device-bound,
 * against the exchange the HostFixture runs. It covers credential storage and validation, safety
 * settings, the gates on a real launch, Binance futures and spot bots, an OKX swap bot, and the
 * panic-flatten routes. Ok asserts a success status and returns a JsonDocument, while CodeOf reads
 * the error code of refused replies. WaitForAsync polls a bot's snapshot. BinanceSigned and
 * OkxSigned sign requests sent straight to the exchange, so tests can inspect or create positions
 * outside the Program. Each test uses its own ids and keys on the shared host.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Dalnono.Tests;

/// <summary>
/// Exchange credentials, live safety settings, real-mode launches and the panic flatten through the
/// real Program, signed in to the cloud stand-in with this device bound, against the exchange
/// stand-in (whose secret for a key is "secret-"+key and OKX passphrase "pass-"+key).
/// </summary>
public sealed class RealTradingTests : IClassFixture<HostFixture>
{
    /// <summary>
    /// Its own fingerprint, distinct from the paper tests', bound to this class's account.
    /// </summary>
    private const string Device = "fp-real-trading";
    /// <summary>
    /// The host is shared by the class, so safety settings and stored credentials carry over
    /// between tests.
    /// </summary>
    private readonly HostFixture _host;

    public RealTradingTests(HostFixture host)
    {
        _host = host;
    }

    [Fact]
    public async Task Credentials_save_validate_list_get_and_delete_with_secrets_protected_on_disk()
    {
        using var client = await SignedInClientAsync();

        // Saved through the /api/live route. The reply reports the permissions from the body.
        using var created = await Ok(await client.PostAsJsonAsync("/api/live/credentials", Credential("cred-bn", "binance", "bnkey1")));
        Assert.True(created.RootElement.GetProperty("canTrade").GetBoolean());
        // The same id is updated through the /api/exchange-credentials route, so both route
        // families address one store. The new key bnkey2 also changes the derived secret.
        using var updated = await Ok(await client.PutAsJsonAsync("/api/exchange-credentials/cred-bn", Credential("cred-bn", "binance", "bnkey2", label: "Main")));
        Assert.Equal("Main", updated.RootElement.GetProperty("label").GetString());
        await Ok(await client.PostAsJsonAsync("/api/exchange-credentials", Credential("cred-okx", "okx", "okkey1")));

        // Validates a body that is never saved. cred-new is still absent from the list checked
        // below.
        using var fresh = await Ok(await client.PostAsJsonAsync("/api/live/credentials/validate", Credential("cred-new", "okx", "okkey2")));
        Assert.Equal("credential-valid", fresh.RootElement.GetProperty("status").GetString());
        // Validates stored credentials by id through both route families. The OKX one is what sets
        // lastValidatedAt.
        await Ok(await client.PostAsync("/api/live/credentials/cred-bn/validate", null));
        await Ok(await client.PostAsync("/api/exchange-credentials/cred-okx/validate", null));

        using var list = await Ok(await client.GetAsync("/api/live/credentials"));
        var ids = list.RootElement.EnumerateArray().Select(c => c.GetProperty("credentialId").GetString()).ToList();
        Assert.Contains("cred-bn", ids);
        Assert.Contains("cred-okx", ids);
        Assert.DoesNotContain("cred-new", ids);
        using var one = await Ok(await client.GetAsync("/api/live/credentials/cred-okx"));
        Assert.Equal("okx", one.RootElement.GetProperty("exchange").GetString());
        Assert.NotNull(one.RootElement.GetProperty("lastValidatedAt").GetString());

        // Searches every folder below the log directory's parent for files named
        // live_credentials*.json.
        var file = Directory.GetFiles(Path.Combine(_host.LogDirectory, ".."), "live_credentials*.json", SearchOption.AllDirectories);
        Assert.NotEmpty(file);
        // The secrets of the current keys must not appear anywhere in the concatenated files.
        var text = string.Concat(file.Select(File.ReadAllText));
        Assert.DoesNotContain("secret-bnkey2", text);
        Assert.DoesNotContain("secret-okkey1", text);

        // Deleting disables the record (kept for history), so a second delete finds nothing to remove.
        await Ok(await client.DeleteAsync("/api/live/credentials/cred-okx"));
        // After deletion the record can still be read, now with isEnabled false.
        using var disabled = await Ok(await client.GetAsync("/api/live/credentials/cred-okx"));
        Assert.False(disabled.RootElement.GetProperty("isEnabled").GetBoolean());
        using var again = await client.DeleteAsync("/api/live/credentials/cred-okx");
        Assert.Equal(HttpStatusCode.NotFound, again.StatusCode);

        // The protection keys are kept with the data, so a restarted host still reads the saved secret.
        _host.Restart();
        using var restarted = await SignedInClientAsync();
        await Ok(await restarted.PostAsync("/api/live/credentials/cred-bn/validate", null));
    }

    [Fact]
    public async Task A_wrong_secret_fails_validation_with_its_reason_code()
    {
        using var client = await SignedInClientAsync();

        // The secret "wrong" overrides the secret the exchange expects for key bnbad.
        using var response = await client.PostAsJsonAsync("/api/live/credentials/validate", Credential("cred-bad", "binance", "bnbad", secret: "wrong"));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // The failure reason comes back as a machine-readable reasonCode next to the 400 status.
        Assert.Equal("invalidSecret", body.RootElement.GetProperty("reasonCode").GetString());
    }

    [Fact]
    public async Task Safety_settings_read_and_replace()
    {
        using var client = await SignedInClientAsync();

        await Ok(await client.GetAsync("/api/live/settings/safety"));
        // Sets a known starting value first, because earlier tests on the shared host may have
        // left real trading allowed.
        await Ok(await client.PutAsJsonAsync("/api/live/settings/safety", Safety(allowReal: false)));
        using var before = await Ok(await client.GetAsync("/api/live/settings/safety"));
        // The PUT reply already echoes the stored settings, and the GET after it confirms them.
        using var put = await Ok(await client.PutAsJsonAsync("/api/live/settings/safety", Safety(allowReal: true)));
        using var after = await Ok(await client.GetAsync("/api/live/settings/safety"));

        Assert.False(before.RootElement.GetProperty("allowRealTrading").GetBoolean());
        Assert.True(put.RootElement.GetProperty("allowRealTrading").GetBoolean());
        Assert.True(after.RootElement.GetProperty("allowRealTrading").GetBoolean());
        // Safety(allowReal: true) also keeps derivatives allowed and the default confirmation
        // text.
        Assert.True(after.RootElement.GetProperty("allowDerivativeTrading").GetBoolean());
        Assert.Equal("CONFIRM REAL", after.RootElement.GetProperty("confirmationText").GetString());
    }

    [Fact]
    public async Task Binance_bot_trades_on_the_exchange_and_emergency_stop_closes_its_position()
    {
        using var client = await SignedInClientAsync();
        // The credential is marked usdm while the bot uses "um". Both names refer to USD-M
        // futures.
        await Ok(await client.PostAsJsonAsync("/api/live/credentials", Credential("cred-bn-run", "binance", "bnrun", marketType: "usdm")));
        await Ok(await client.PutAsJsonAsync("/api/live/settings/safety", Safety(allowReal: true)));
        // A 5 % stop-loss makes Bot set enableStopLoss, so a stop order is placed after the entry.
        await Ok(await client.PostAsJsonAsync("/api/live/bots", Bot("bot-bn", "binance", "um", "BTCUSDT", "1s", "cred-bn-run", stopLossPercent: 5m)));

        // The text must equal the safety setting's confirmationText.
        await Ok(await client.PostAsJsonAsync("/api/live/bots/bot-bn/launch", new { confirmationText = "CONFIRM REAL" }));

        // The entry fills at market; its 5 % stop-loss leg then rests on the exchange until cancelled.
        var bot = await WaitForAsync(client, "bot-bn", b => b.GetProperty("recentOrders").EnumerateArray().Any(o => o.GetProperty("reason").GetString() == "StopLoss"));
        Assert.True(bot.GetProperty("positionQuantity").GetDecimal() > 0);
        // Single throws if the entry is missing or duplicated.
        var entry = bot.GetProperty("recentOrders").EnumerateArray().Single(o => o.GetProperty("reason").GetString() == "First entry");
        Assert.Equal("filled", entry.GetProperty("status").GetString());
        // The user-data stream's report of the fill reaches the bot with the next candle and stamps the order with the exchange's time.
        await WaitForAsync(client, "bot-bn", b => b.GetProperty("recentOrders").EnumerateArray()
            .Any(o => o.GetProperty("reason").GetString() == "First entry" && o.GetProperty("updatedAt").GetString() != o.GetProperty("requestedAt").GetString()));
        // Read from the earlier snapshot. The stop order's localOrderId is what the cancel route
        // needs.
        var stop = bot.GetProperty("recentOrders").EnumerateArray().Single(o => o.GetProperty("reason").GetString() == "StopLoss");
        using var cancelled = await Ok(await client.PostAsync($"/api/live/runtime/strategy-bots/bot-bn/orders/{stop.GetProperty("localOrderId").GetString()}/cancel", null));
        // Unlike a filled paper order, a resting exchange order really cancels.
        Assert.Equal("cancelled", cancelled.RootElement.GetProperty("status").GetString());
        // A free account runs one bot at a time, so a second real bot is refused by the quota.
        await Ok(await client.PostAsJsonAsync("/api/live/bots", Bot("bot-bn-second", "binance", "um", "ETHUSDT", "1s", "cred-bn-run")));
        using var second = await client.PostAsJsonAsync("/api/live/bots/bot-bn-second/launch", new { confirmationText = "CONFIRM REAL" });
        Assert.Equal(HttpStatusCode.Forbidden, second.StatusCode);
        // The refusal is matched by a substring of the raw body, not a parsed field.
        Assert.Contains("MaxRunningBots", await second.Content.ReadAsStringAsync());
        using var reconciled = await Ok(await client.PostAsync("/api/live/runtime/strategy-bots/bot-bn/reconcile", null));
        // After reconcile, the bot's local position and cash equal what the exchange reports.
        Assert.Equal(reconciled.RootElement.GetProperty("localPositionQuantity").GetDecimal(), reconciled.RootElement.GetProperty("exchangePositionQuantity").GetDecimal());
        Assert.Equal(reconciled.RootElement.GetProperty("localCash").GetDecimal(), reconciled.RootElement.GetProperty("exchangeCash").GetDecimal());
        using var stopped = await Ok(await client.PostAsync("/api/live/runtime/strategy-bots/bot-bn/emergency-stop", null));
        Assert.True(stopped.RootElement.GetProperty("positionClosed").GetBoolean());
        // Unregisters the bot so the one running slot is free for later tests.
        await Ok(await client.DeleteAsync("/api/live/runtime/strategy-bots/bot-bn"));
        // Talks to the exchange directly, bypassing the Program, to check the result
        // independently.
        using var exchange = new HttpClient { BaseAddress = new Uri(_host.Exchange.BaseUrl) };
        using var risk = await exchange.SendAsync(BinanceSigned(HttpMethod.Get, "bnrun", "/fapi/v2/positionRisk", "symbol=BTCUSDT"));
        using var onExchange = JsonDocument.Parse(await risk.Content.ReadAsStringAsync());
        // Every futures position for BTCUSDT must be zero. The amounts arrive as strings and are
        // parsed with the invariant culture.
        Assert.All(onExchange.RootElement.EnumerateArray(), p => Assert.Equal(0m, decimal.Parse(p.GetProperty("positionAmt").GetString()!, System.Globalization.CultureInfo.InvariantCulture)));
    }

    [Fact]
    public async Task Binance_spot_bot_books_the_bought_coins_less_the_fee_taken_in_them_and_emergency_stop_sells_them()
    {
        using var client = await SignedInClientAsync();
        // No marketType is given, so Credential defaults to "spot" for Binance.
        await Ok(await client.PostAsJsonAsync("/api/live/credentials", Credential("cred-bn-spot", "binance", "bnspot")));
        await Ok(await client.PutAsJsonAsync("/api/live/settings/safety", Safety(allowReal: true)));
        await Ok(await client.PostAsJsonAsync("/api/live/bots", Bot("bot-bn-spot", "binance", "spot", "BTCUSDT", "1s", "cred-bn-spot")));

        await Ok(await client.PostAsJsonAsync("/api/live/bots/bot-bn-spot/launch", new { confirmationText = "CONFIRM REAL" }));

        // Waits for the user-data stream's report of the entry (it stamps the order with the exchange's time); it must book nothing more than the order reply did.
        var bot = await WaitForAsync(client, "bot-bn-spot", b => b.GetProperty("recentOrders").EnumerateArray()
            .Any(o => o.GetProperty("status").GetString() == "filled" && o.GetProperty("updatedAt").GetString() != o.GetProperty("requestedAt").GetString()));
        using var exchange = new HttpClient { BaseAddress = new Uri(_host.Exchange.BaseUrl) };
        // Reads the lot step size from the symbol's LOT_SIZE filter, so the expectation below
        // matches the exchange's rounding.
        using var info = JsonDocument.Parse(await exchange.GetStringAsync("/api/v3/exchangeInfo?symbol=BTCUSDT"));
        var step = decimal.Parse(info.RootElement.GetProperty("symbols")[0].GetProperty("filters").EnumerateArray()
            .Single(f => f.GetProperty("filterType").GetString() == "LOT_SIZE").GetProperty("stepSize").GetString()!, System.Globalization.CultureInfo.InvariantCulture);
        // The 0.1 % fee is taken in BTC; the bot holds what the account holds, bar the dust below one lot step it could not sell.
        var held = await SpotBalanceAsync(exchange, "bnspot", "BTC");
        // The position is the held balance rounded down to whole lot steps. For example, held
        // 0.0015984 with step 0.00001 gives Floor(159.84) × 0.00001 = 0.00159.
        Assert.Equal(Math.Floor(held / step) * step, bot.GetProperty("positionQuantity").GetDecimal());
        // Strictly greater: the fee leaves dust below one step that the bot does not count.
        Assert.True(held > bot.GetProperty("positionQuantity").GetDecimal());
        using var reconciled = await Ok(await client.PostAsync("/api/live/runtime/strategy-bots/bot-bn-spot/reconcile", null));
        Assert.Equal(reconciled.RootElement.GetProperty("localPositionQuantity").GetDecimal(), reconciled.RootElement.GetProperty("exchangePositionQuantity").GetDecimal());
        // Cash is compared to 6 decimal places, not exactly.
        Assert.Equal(reconciled.RootElement.GetProperty("localCash").GetDecimal(), reconciled.RootElement.GetProperty("exchangeCash").GetDecimal(), 6);

        using var stopped = await Ok(await client.PostAsync("/api/live/runtime/strategy-bots/bot-bn-spot/emergency-stop", null));
        Assert.True(stopped.RootElement.GetProperty("positionClosed").GetBoolean(), stopped.RootElement.GetRawText());
        await Ok(await client.DeleteAsync("/api/live/runtime/strategy-bots/bot-bn-spot"));
        // After the sell only sub-step dust may remain. Subtracting 0.00000001 keeps a full step
        // out of range.
        Assert.InRange(await SpotBalanceAsync(exchange, "bnspot", "BTC"), 0m, step - 0.00000001m);
    }

    private static async Task<decimal> SpotBalanceAsync(HttpClient exchange, string apiKey, string asset)
    {
        // omitZeroBalances=false keeps a row for the asset even at zero, otherwise Single below
        // would throw.
        using var response = await exchange.SendAsync(BinanceSigned(HttpMethod.Get, apiKey, "/api/v3/account", "omitZeroBalances=false"));
        using var account = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var balance = account.RootElement.GetProperty("balances").EnumerateArray().Single(b => b.GetProperty("asset").GetString() == asset);
        // The balance counts both free and locked, so coins held by open orders are included.
        return decimal.Parse(balance.GetProperty("free").GetString()!, System.Globalization.CultureInfo.InvariantCulture)
            + decimal.Parse(balance.GetProperty("locked").GetString()!, System.Globalization.CultureInfo.InvariantCulture);
    }

    [Fact]
    public async Task Okx_bot_trades_on_the_exchange_and_emergency_stop_closes_its_position()
    {
        using var client = await SignedInClientAsync();
        // No marketType is given, so Credential defaults to "swap" for OKX and adds the derived
        // passphrase.
        await Ok(await client.PostAsJsonAsync("/api/live/credentials", Credential("cred-okx-run", "okx", "okrun")));
        await Ok(await client.PutAsJsonAsync("/api/live/settings/safety", Safety(allowReal: true)));
        // Bot symbol BTCUSDT with market type swap, which the flatten route lists as instrument
        // BTC-USDT-SWAP.
        await Ok(await client.PostAsJsonAsync("/api/live/bots", Bot("bot-okx", "okx", "swap", "BTCUSDT", "1m", "cred-okx-run")));

        await Ok(await client.PostAsJsonAsync("/api/live/bots/bot-okx/launch", new { confirmationText = "CONFIRM REAL" }));

        // OKX candles are a minute at the shortest, so the first entry waits for the next minute's close.
        var bot = await WaitForAsync(client, "bot-okx", b => b.GetProperty("positionQuantity").GetDecimal() > 0);
        // The first listed order must already be filled once the position shows.
        var order = bot.GetProperty("recentOrders").EnumerateArray().First();
        Assert.Equal("filled", order.GetProperty("status").GetString());
        // The flatten route returns OKX-shaped positions, with pos as a string.
        using var positions = await Ok(await client.GetAsync("/api/live/okx-flatten/positions"));
        Assert.Contains(positions.RootElement.GetProperty("data").EnumerateArray(), p => p.GetProperty("instId").GetString() == "BTC-USDT-SWAP" && p.GetProperty("pos").GetString() != "0");
        using var reconciled = await Ok(await client.PostAsync("/api/live/runtime/strategy-bots/bot-okx/reconcile", null));
        Assert.Equal(reconciled.RootElement.GetProperty("localPositionQuantity").GetDecimal(), reconciled.RootElement.GetProperty("exchangePositionQuantity").GetDecimal());
        Assert.Equal(reconciled.RootElement.GetProperty("localCash").GetDecimal(), reconciled.RootElement.GetProperty("exchangeCash").GetDecimal());
        using var stopped = await Ok(await client.PostAsync("/api/live/runtime/strategy-bots/bot-okx/emergency-stop", null));
        Assert.True(stopped.RootElement.GetProperty("positionClosed").GetBoolean());
        using var after = await Ok(await client.GetAsync("/api/live/okx-flatten/positions"));
        // Once the stop completes, no position with a non-zero size remains on the account.
        Assert.DoesNotContain(after.RootElement.GetProperty("data").EnumerateArray(), p => p.GetProperty("pos").GetString() != "0");
        await Ok(await client.DeleteAsync("/api/live/runtime/strategy-bots/bot-okx"));
    }

    [Fact]
    public async Task A_real_launch_needs_real_trading_allowed_and_the_exact_confirmation_text()
    {
        using var client = await SignedInClientAsync();
        await Ok(await client.PostAsJsonAsync("/api/live/credentials", Credential("cred-bn-gate", "binance", "bngate", marketType: "usdm")));
        await Ok(await client.PostAsJsonAsync("/api/live/bots", Bot("bot-gate", "binance", "um", "BTCUSDT", "1s", "cred-bn-gate")));

        // Each launch attempt is made between settings changes, and the assertions follow only
        // after the settings are restored. A failed assertion therefore never leaves real trading
        // disabled for later tests.
        await Ok(await client.PutAsJsonAsync("/api/live/settings/safety", Safety(allowReal: false)));
        using var notAllowed = await client.PostAsJsonAsync("/api/live/bots/bot-gate/launch", new { confirmationText = "CONFIRM REAL" });
        await Ok(await client.PutAsJsonAsync("/api/live/settings/safety", Safety(allowReal: true)));
        // Same words in a different case is refused, so the confirmation match is case-sensitive.
        using var wrongText = await client.PostAsJsonAsync("/api/live/bots/bot-gate/launch", new { confirmationText = "confirm real" });

        Assert.Equal(HttpStatusCode.BadRequest, notAllowed.StatusCode);
        Assert.Equal("real_trading_disabled", await CodeOf(notAllowed));
        Assert.Equal(HttpStatusCode.BadRequest, wrongText.StatusCode);
        Assert.Equal("confirmation_failed", await CodeOf(wrongText));

        // A USD-M bot saved under the alias "usdm" is a derivative bot too.
        await Ok(await client.PostAsJsonAsync("/api/live/bots", Bot("bot-gate-usdm", "binance", "usdm", "BTCUSDT", "1s", "cred-bn-gate")));
        // Real trading stays allowed and only derivatives are blocked, so the refusal below comes
        // from the derivative gate.
        await Ok(await client.PutAsJsonAsync("/api/live/settings/safety", Safety(allowReal: true, allowDerivative: false)));
        using var derivative = await client.PostAsJsonAsync("/api/live/bots/bot-gate-usdm/launch", new { confirmationText = "CONFIRM REAL" });
        // Restores derivative trading before asserting.
        await Ok(await client.PutAsJsonAsync("/api/live/settings/safety", Safety(allowReal: true)));
        Assert.Equal(HttpStatusCode.BadRequest, derivative.StatusCode);
        Assert.Equal("derivative_trading_disabled", await CodeOf(derivative));
    }

    [Fact]
    public async Task A_credential_that_another_bot_uses_stays_when_a_bot_moves_to_paper_or_to_another_credential()
    {
        using var client = await SignedInClientAsync();
        // Two credentials: bot-share-b keeps using cred-bn-shared throughout, while bot-share-a
        // moves away from it.
        await Ok(await client.PostAsJsonAsync("/api/live/credentials", Credential("cred-bn-shared", "binance", "bnshared", marketType: "usdm")));
        await Ok(await client.PostAsJsonAsync("/api/live/credentials", Credential("cred-bn-other", "binance", "bnother", marketType: "usdm")));
        await Ok(await client.PostAsJsonAsync("/api/live/bots", Bot("bot-share-a", "binance", "um", "BTCUSDT", "1s", "cred-bn-shared")));
        await Ok(await client.PostAsJsonAsync("/api/live/bots", Bot("bot-share-b", "binance", "um", "ETHUSDT", "1s", "cred-bn-shared")));

        // Moves bot-share-a to paper but still names the shared credential in its body.
        await Ok(await client.PutAsJsonAsync("/api/live/bots/bot-share-a", Bot("bot-share-a", "binance", "um", "BTCUSDT", "1s", "cred-bn-shared", executionMode: "paper")));
        using var afterPaper = await Ok(await client.GetAsync("/api/live/credentials/cred-bn-shared"));
        // Back to real on the same credential, then rebound to cred-bn-other.
        await Ok(await client.PutAsJsonAsync("/api/live/bots/bot-share-a", Bot("bot-share-a", "binance", "um", "BTCUSDT", "1s", "cred-bn-shared")));
        await Ok(await client.PutAsJsonAsync("/api/live/bots/bot-share-a", Bot("bot-share-a", "binance", "um", "BTCUSDT", "1s", "cred-bn-other")));
        using var afterRebind = await Ok(await client.GetAsync("/api/live/credentials/cred-bn-shared"));

        // The shared credential stays enabled after both moves, because bot-share-b still uses it.
        Assert.True(afterPaper.RootElement.GetProperty("isEnabled").GetBoolean());
        Assert.True(afterRebind.RootElement.GetProperty("isEnabled").GetBoolean());
    }

    [Fact]
    public async Task Panic_flatten_closes_okx_positions_and_sells_binance_spot_balances_of_the_first_stored_credentials()
    {
        using var client = await SignedInClientAsync();
        await Ok(await client.PostAsJsonAsync("/api/live/credentials", Credential("cred-okx-flat", "okx", "okflat")));
        await Ok(await client.PostAsJsonAsync("/api/live/credentials", Credential("cred-bn-flat", "binance", "bnflat")));
        // Positions and balances made directly on the exchange, as a manual trade would.
        using var exchange = new HttpClient { BaseAddress = new Uri(_host.Exchange.BaseUrl) };
        // A raw OKX order body: a cross-margin market buy of one contract of the BTC swap.
        var okxBody = """{"instId":"BTC-USDT-SWAP","tdMode":"cross","side":"buy","ordType":"market","sz":"1"}""";
        // OKX reports success as code "0" in the body.
        using (var okxOrder = await exchange.SendAsync(OkxSigned("okflat", "/api/v5/trade/order", okxBody))) Assert.Contains("\"code\":\"0\"", await okxOrder.Content.ReadAsStringAsync());
        // 0.01 BTC less the 0.1 % fee taken in BTC leaves 0.00999, a whole number of lot steps, so it can be sold whole.
        using (var spotOrder = await exchange.SendAsync(BinanceSigned(HttpMethod.Post, "bnflat", "/api/v3/order", "symbol=BTCUSDT&side=BUY&type=MARKET&quantity=0.01"))) spotOrder.EnsureSuccessStatusCode();

        // Read before closing, so the test can show the one contract existed.
        using var positions = await Ok(await client.GetAsync("/api/live/okx-flatten/positions"));
        using var closed = await Ok(await client.PostAsync("/api/live/okx-flatten/close-all", null));
        using var sold = await Ok(await client.PostAsync("/api/live/okx-flatten/bn", null));

        Assert.Contains(positions.RootElement.GetProperty("data").EnumerateArray(), p => p.GetProperty("instId").GetString() == "BTC-USDT-SWAP" && p.GetProperty("pos").GetString() == "1");
        // One position was closed and none remain.
        Assert.Equal(1, closed.RootElement.GetProperty("closed").GetInt32());
        Assert.Equal(0, closed.RootElement.GetProperty("remainingPositions").GetInt32());
        // The spot sale reports the exchange's FILLED status, and no balances are left to sell.
        Assert.Equal("FILLED", sold.RootElement.GetProperty("results")[0].GetProperty("status").GetString());
        Assert.Equal(0, sold.RootElement.GetProperty("remainingAssets").GetInt32());
    }

    private static HttpRequestMessage BinanceSigned(HttpMethod method, string apiKey, string path, string query)
    {
        // The timestamp is appended before signing, and the signature is appended last, so the
        // signed bytes equal the query sent. Callers always pass a non-empty query, so the leading
        // & separates parameters.
        query += $"&timestamp={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
        // HMAC-SHA256 over the query with the key-derived secret, written in lowercase hex.
        var signature = Convert.ToHexStringLower(System.Security.Cryptography.HMACSHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("secret-" + apiKey), System.Text.Encoding.UTF8.GetBytes(query)));
        var request = new HttpRequestMessage(method, $"{path}?{query}&signature={signature}");
        request.Headers.Add("X-MBX-APIKEY", apiKey);
        return request;
    }

    private static HttpRequestMessage OkxSigned(string apiKey, string path, string body)
    {
        // UTC ISO-8601 time with milliseconds. The same string is signed and sent in the timestamp
        // header.
        var timestamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        // Signs timestamp + "POST" + path + body and encodes the result in Base64. The method is
        // fixed, so this helper builds POST requests only.
        var sign = Convert.ToBase64String(System.Security.Cryptography.HMACSHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("secret-" + apiKey), System.Text.Encoding.UTF8.GetBytes(timestamp + "POST" + path + body)));
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
        request.Headers.Add("OK-ACCESS-KEY", apiKey);
        request.Headers.Add("OK-ACCESS-SIGN", sign);
        request.Headers.Add("OK-ACCESS-TIMESTAMP", timestamp);
        // The passphrase follows the same key-derived rule the exchange expects.
        request.Headers.Add("OK-ACCESS-PASSPHRASE", "pass-" + apiKey);
        return request;
    }

    /// <summary>
    /// The default secret and passphrase are the ones the exchange accepts for apiKey. Passing
    /// secret overrides it to provoke a failure. OKX defaults to swap and Binance to spot unless
    /// marketType is given.
    /// </summary>
    private static object Credential(string id, string exchange, string apiKey, string? secret = null, string label = "Test", string? marketType = null) => new
    {
        credentialId = id, exchange, label, apiKey, apiSecret = secret ?? "secret-" + apiKey, passphrase = exchange == "okx" ? "pass-" + apiKey : "",
        useDemoTrading = false, useBinanceTestnet = false, environment = "Live", marketType = marketType ?? (exchange == "okx" ? "swap" : "spot"),
        canRead = true, canTrade = true, isEnabled = true
    };

    /// <summary>
    /// The confirmationText here is the exact text every real launch in this class sends.
    /// </summary>
    private static object Safety(bool allowReal, bool allowDerivative = true) => new
    {
        allowRealTrading = allowReal, allowDerivativeTrading = allowDerivative, requireExplicitConfirmation = true,
        useLocalizedConfirmationText = false, confirmationText = "CONFIRM REAL"
    };

    /// <summary>
    /// Stop-loss is enabled only for a positive percent. executionMode defaults to the exchange
    /// name, which makes the bot real; "paper" overrides that. The credential is referenced by id,
    /// and the body carries no key or secret.
    /// </summary>
    private static object Bot(string id, string exchange, string marketType, string symbol, string timeframe, string credentialId, decimal stopLossPercent = 0m, string? executionMode = null) => new
    {
        positionProtection = new
        {
            enableStopLoss = stopLossPercent > 0, stopLossPercent, enableAtrStopLoss = false, atrStopLossPeriod = 14, atrStopLossMultiplier = 2m,
            enableStructureStopLoss = false, enableTakeProfit = false, takeProfitPercent = 0m, enableTimeStop = false, timeStopMinutes = 240,
            enableTrailingTakeProfit = false, trailingTakeProfitPercent = 0m
        },
        botId = id, name = id, notes = "", tags = Array.Empty<string>(), exchange, marketType, symbol, symbols = new[] { symbol }, timeframe, strategyDefinitionId = "", strategyTemplateId = "alwaysbuyonce", executionMode = executionMode ?? exchange,
        strategyConfig = new Dictionary<string, object>(), riskConfig = new Dictionary<string, object>(), capitalConfig = new Dictionary<string, object>(),
        initialCash = 10000m, orderQuantity = 0.001m, capitalMode = "QuoteAmount", orderSizingValue = 100m,
        credential = new { credentialId, preserveExistingSecrets = true, reuseOnly = true }
    };

    /// <summary>Polls the running bot until <paramref name="done"/> holds (or fails after 90 s).</summary>
    private static async Task<JsonElement> WaitForAsync(HttpClient client, string botId, Func<JsonElement, bool> done)
    {
        // Raw text of the last reply, shown in the timeout message.
        var last = "";
        // 450 polls with 200 ms pauses is about 90 s, plus the time the requests take.
        for (var i = 0; i < 450; i++)
        {
            using var response = await client.GetAsync($"/api/live/runtime/strategy-bots/{botId}");
            last = await response.Content.ReadAsStringAsync();
            // Non-success replies are skipped, not failed, so the bot may still be registering
            // when polling starts.
            if (response.IsSuccessStatusCode)
            {
                // Clone detaches the element from the parsed document before it is returned.
                var bot = JsonDocument.Parse(last).RootElement.Clone();
                if (done(bot)) return bot;
            }

            await Task.Delay(200);
        }

        throw new TimeoutException($"Bot {botId} never got there: {last}");
    }

    /// <summary>A host client signed in to a new free account, with this device bound.</summary>
    private async Task<HttpClient> SignedInClientAsync()
    {
        var client = _host.CreateClient();
        client.DefaultRequestHeaders.Add("X-Device-Fingerprint", Device);
        using var status = await Ok(await client.GetAsync("/api/cloud-auth/status"));
        // Already signed in on the shared host, so there is nothing more to do.
        if (status.RootElement.GetProperty("authenticated").GetBoolean()) return client;

        await _host.SignUpAndBindAsync(client, Device);
        return client;
    }

    private static async Task<string?> CodeOf(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        // Returns the code property, or the whole body when there is none. A non-JSON body makes
        // Parse throw.
        return JsonDocument.Parse(text).RootElement.TryGetProperty("code", out var code) ? code.GetString() : text;
    }

    private static async Task<JsonDocument> Ok(HttpResponseMessage response)
    {
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, $"{response.RequestMessage?.Method} {response.RequestMessage?.RequestUri} gave {(int)response.StatusCode}: {text}");
            // An empty body parses as {} so callers always get an object. The caller owns the
            // document and disposes it.
            return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        }
    }
}
