/*
 * Turns OKX private-stream pushes into order, position, balance and funding updates, all over one
 * socket. OpenChannelAsync connects, logs in with a signed request, waits for the login reply and
 * then subscribes four channels. KeepAliveAsync sends a text ping. HandleMessageAsync routes each
 * data item by its channel. _cashBalances is shared between the account and balance_and_position
 * handlers: each push records a currency's cash balance, and a funding push is sized as the change
 * from the recorded value, so funding needs an earlier balance for that currency.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;
using Dalnono.LiveTrading.Execution;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dalnono.LiveTrading.Streams;

/// <summary>
/// OKX account events on the private WebSocket: login as the connectivity check does, then the
/// orders, account (balances), positions and balance_and_position channels. OKX pushes no funding
/// amount, so a funding_fee event is turned into a cost from the change of the cash balance since
/// the last push. Swap sizes come in contracts and are turned into base units, as bots count them.
/// OKX drops a socket that is silent for 30 s, so "ping" is sent every 20 s.
/// </summary>
internal sealed class OkxUserDataStream : UserDataStreamBase
{
    private const string Channel = "private";

    private readonly ILiveExecutionCredentialProvider _credentialProvider;
    private readonly IOptionsMonitor<LiveTradingExecutionOptions> _options;
    private readonly ISymbolMapper _symbolMapper;
    private readonly IOkxInstrumentProvider _instrumentProvider;
    private readonly SymbolPrecisionCache _precisionCache;
    /// <summary>Last cash balance per currency, to size funding payments.</summary>
    private readonly ConcurrentDictionary<string, decimal> _cashBalances = new(StringComparer.OrdinalIgnoreCase);

    public OkxUserDataStream(
        ILiveExecutionCredentialProvider credentialProvider,
        IOptionsMonitor<LiveTradingExecutionOptions> options,
        IEnumerable<ISymbolMapper> symbolMappers,
        IOkxInstrumentProvider instrumentProvider,
        SymbolPrecisionCache precisionCache,
        ILogger<OkxUserDataStream> logger)
        : base(logger)
    {
        _credentialProvider = credentialProvider;
        _options = options;
        _symbolMapper = symbolMappers.First(m => string.Equals(m.Exchange, "okx", StringComparison.OrdinalIgnoreCase));
        _instrumentProvider = instrumentProvider;
        _precisionCache = precisionCache;
    }

    public override string Exchange => "okx";

    protected override TimeSpan KeepAliveInterval => TimeSpan.FromSeconds(20);

    /// <summary>
    /// Market types are ignored: one socket carries spot and swap events alike.
    /// </summary>
    protected override IEnumerable<string> GetChannels(IReadOnlyList<string> marketTypes) => [Channel];

    protected override async Task<ClientWebSocket> OpenChannelAsync(string channel, CancellationToken ct)
    {
        var credential = _credentialProvider.GetCredential(CredentialId, "okx");
        // Signing needs the secret, so a blank secret is as fatal as a missing key.
        if (credential is null || string.IsNullOrWhiteSpace(credential.ApiKey) || string.IsNullOrWhiteSpace(credential.ApiSecret))
        {
            throw new ExchangeFatalException(null, null, $"No OKX API key is stored for credential '{CredentialId}'.");
        }

        // The credential's demo flag picks the demo or live private URL.
        var url = OkxEndpointResolver.ResolvePrivateWebSocketUrl(_options.CurrentValue.Okx, credential.UseDemoTrading);
        var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(new Uri(url), ct);
            // In seconds; the signed text is timestamp + "GET" + "/users/self/verify", hashed with
            // HMAC-SHA256 under the API secret and sent as Base64.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            var sign = Convert.ToBase64String(HMACSHA256.HashData(
                Encoding.UTF8.GetBytes(credential.ApiSecret),
                Encoding.UTF8.GetBytes(timestamp + "GET" + "/users/self/verify")));
            await SendTextAsync(socket, JsonSerializer.Serialize(new
            {
                op = "login",
                args = new[] { new { apiKey = credential.ApiKey, passphrase = credential.Passphrase, timestamp, sign } },
            }), ct);
            // Subscribing waits for a successful login; a refusal or no reply within 10 s fails
            // the open.
            await ExpectEventAsync(socket, "login", ct);

            // The subscribe reply is not awaited here; a refused channel arrives later as an error
            // event in HandleMessageAsync. instType "ANY" requests every instrument type in one
            // subscription.
            await SendTextAsync(socket, JsonSerializer.Serialize(new
            {
                op = "subscribe",
                args = new object[]
                {
                    new { channel = "orders", instType = "ANY" },
                    new { channel = "account" },
                    new { channel = "positions", instType = "ANY" },
                    new { channel = "balance_and_position" },
                },
            }), ct);
            return socket;
        }
        catch
        {
            // The caller never receives a socket that failed to connect or log in, so it is
            // disposed before rethrowing.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A plain text "ping", not JSON; the "pong" it gets back is skipped in HandleMessageAsync.
    /// </summary>
    protected override Task KeepAliveAsync(string channel, ClientWebSocket socket, CancellationToken ct)
        => SendTextAsync(socket, "ping", ct);

    protected override async ValueTask HandleMessageAsync(string channel, string message, CancellationToken ct)
    {
        // The pong is not JSON, so it must be filtered before parsing.
        if (message == "pong")
        {
            return;
        }

        using var doc = JsonDocument.Parse(message);
        var root = doc.RootElement;
        if (root.TryGetProperty("event", out var evt) && evt.GetString() == "error")
        {
            // A refused channel leaves the others working, so it is logged rather than fatal.
            Logger.LogWarning("OKX private stream error {Code}: {Message}. CredentialId={CredentialId}", Text(root, "code"), Text(root, "msg"), CredentialId);
            return;
        }

        // Login and subscribe acknowledgements carry no data array and are dropped here.
        if (!root.TryGetProperty("arg", out var arg) || !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // A push may hold several items; each is handled and awaited before the next.
        foreach (var item in data.EnumerateArray())
        {
            switch (Text(arg, "channel"))
            {
                case "orders":
                    await HandleOrderAsync(item, ct);
                    break;
                case "positions":
                    await HandlePositionAsync(item, ct);
                    break;
                case "account":
                    HandleAccount(item);
                    break;
                case "balance_and_position":
                    HandleBalanceAndPosition(item);
                    break;
            }
        }
    }

    private async ValueTask HandleOrderAsync(JsonElement order, CancellationToken ct)
    {
        var instId = Text(order, "instId");
        var (marketType, symbol) = Resolve(Text(order, "instType"), instId);
        if (!IsWanted(symbol))
        {
            return;
        }

        var averagePrice = order.GetDecimalProp("avgPx");
        var price = order.GetDecimalProp("px");
        // The ordered size is converted at the average price once there is one, else at the limit
        // price; the filled size always uses the average price.
        var size = await ToBaseAsync(instId, symbol, order.GetDecimalProp("sz"), averagePrice > 0 ? averagePrice : price, ct);
        var filled = await ToBaseAsync(instId, symbol, order.GetDecimalProp("accFillSz"), averagePrice, ct);
        var feeCurrency = Text(order, "feeCcy");
        // OKX reports the fee as a negative amount; the update carries the cost.
        var fee = -order.GetDecimalProp("fee");
        // With the negation above, a fee of -0.001 becomes a cost of 0.001. Only filled spot
        // orders whose fee is in the base asset get this treatment; other fees pass on unchanged.
        if (marketType.Equals("spot", StringComparison.OrdinalIgnoreCase) && filled > 0m
            && string.Equals(feeCurrency, _symbolMapper.ResolveAssets(symbol).BaseAsset, StringComparison.OrdinalIgnoreCase))
        {
            // A spot buy's fee is taken in the base coin: booked as the executor books it.
            var precision = await _precisionCache.GetOkxSpotAsync(OkxEndpointResolver.ResolveRestBaseUrl(_options.CurrentValue.Okx).TrimEnd('/'), instId, ct);
            (filled, fee) = precision.HeldAfterBaseFee(filled, averagePrice, fee, 0m);
        }

        // The time comes from the order's "uTime", falling back to now.
        RaiseOrder(new LiveOrderUpdate(
            Exchange,
            Text(order, "clOrdId"),
            Text(order, "ordId"),
            symbol,
            Text(order, "side"),
            Text(order, "ordType"),
            Text(order, "state"),
            price,
            size,
            filled,
            averagePrice,
            fee,
            feeCurrency,
            Time(order, "uTime"),
            marketType,
            CredentialId));
    }

    private async ValueTask HandlePositionAsync(JsonElement position, CancellationToken ct)
    {
        var instId = Text(position, "instId");
        var (marketType, symbol) = Resolve(Text(position, "instType"), instId);
        if (!IsWanted(symbol))
        {
            return;
        }

        var posSide = Text(position, "posSide");
        var contracts = position.GetDecimalProp("pos");
        // Only "short" is forced negative whatever the sign sent; "long" and "net" keep the sign
        // as pushed.
        if (posSide == "short")
        {
            contracts = -Math.Abs(contracts);
        }

        var averagePrice = position.GetDecimalProp("avgPx");
        // Contracts are converted at the position's average price; margin is null when the field
        // is absent.
        RaisePosition(new LivePositionUpdate(
            Exchange,
            marketType,
            symbol,
            await ToBaseAsync(instId, symbol, contracts, averagePrice, ct),
            averagePrice,
            position.GetDecimalProp("upl"),
            position.TryGetProperty("margin", out _) ? position.GetDecimalProp("margin") : null,
            posSide,
            Time(position, "uTime"),
            CredentialId));
    }

    private void HandleAccount(JsonElement account)
    {
        // Account pushes without details change nothing, not even the stored cash balances.
        if (!account.TryGetProperty("details", out var details))
        {
            return;
        }

        foreach (var detail in details.EnumerateArray())
        {
            var currency = Text(detail, "ccy");
            var cash = detail.GetDecimalProp("cashBal");
            // Recorded so a later funding push has a value to compare with.
            _cashBalances[currency] = cash;
            // availBal fills two of the balance fields, frozenBal goes into the locked slot and
            // cashBal into the total.
            RaiseBalance(new LiveBalanceUpdate(
                Exchange,
                currency,
                detail.GetDecimalProp("availBal"),
                detail.GetDecimalProp("frozenBal"),
                cash,
                detail.GetDecimalProp("availBal"),
                Time(detail, "uTime")));
        }
    }

    /// <summary>
    /// Only funding is taken from this channel; the account and positions channels already give
    /// the same balances and positions.
    /// </summary>
    private void HandleBalanceAndPosition(JsonElement item)
    {
        // Other event types only refresh the stored cash balances.
        var isFunding = Text(item, "eventType") == "funding_fee";
        if (!item.TryGetProperty("balData", out var balances))
        {
            return;
        }

        // The symbol and market type come from the first entry of posData; without positions the
        // symbol stays empty and the market type "swap".
        var symbol = string.Empty;
        var marketType = "swap";
        if (item.TryGetProperty("posData", out var positions) && positions.GetArrayLength() > 0)
        {
            (marketType, symbol) = Resolve(Text(positions[0], "instType"), Text(positions[0], "instId"));
        }

        foreach (var balance in balances.EnumerateArray())
        {
            var currency = Text(balance, "ccy");
            var cash = balance.GetDecimalProp("cashBal");
            // Needs a recorded balance that has changed: 100 before and 99.8 now is a cost of 0.2,
            // and a rise gives a negative cost. The first push for a currency only records it.
            if (isFunding && _cashBalances.TryGetValue(currency, out var previous) && previous != cash && IsWanted(symbol))
            {
                RaiseFunding(new LiveFundingUpdate(Exchange, marketType, symbol, previous - cash, Time(balance, "uTime")));
            }

            // Stored even when no funding is raised, so the next comparison starts from this push.
            _cashBalances[currency] = cash;
        }
    }

    private (string MarketType, string Symbol) Resolve(string instType, string instId)
    {
        // Types SWAP and FUTURES, or an id ending in -SWAP, count as derivatives; everything else
        // is spot.
        var isSwap = instType is "SWAP" or "FUTURES" || instId.EndsWith("-SWAP", StringComparison.OrdinalIgnoreCase);
        var marketType = isSwap
            ? MarketTypeFor("swap", m => m.Equals("swap", StringComparison.OrdinalIgnoreCase) || m.Equals("futures", StringComparison.OrdinalIgnoreCase))
            : MarketTypeFor("spot", m => m.Equals("spot", StringComparison.OrdinalIgnoreCase));
        return (marketType, _symbolMapper.ToInternalSymbol(instId, isSwap ? "swap" : "spot"));
    }

    private async ValueTask<decimal> ToBaseAsync(string instId, string symbol, decimal size, decimal price, CancellationToken ct)
    {
        // Zero stays zero, and only ids ending in -SWAP are converted; other ids pass through in
        // their own units.
        if (size == 0m || !instId.EndsWith("-SWAP", StringComparison.OrdinalIgnoreCase))
        {
            return size;
        }

        var baseUrl = OkxEndpointResolver.ResolveRestBaseUrl(_options.CurrentValue.Okx);
        // The spec lookup gets the price the caller chose: the average price, or an unfilled
        // order's limit price.
        var spec = await _instrumentProvider.GetSwapSpecAsync(baseUrl, instId, symbol, price, ct);
        return _instrumentProvider.ConvertContractsToBase(size, spec, symbol, price);
    }

    private static async Task ExpectEventAsync(ClientWebSocket socket, string expected, CancellationToken ct)
    {
        // The 10 s limit is linked to the caller's token, so either one ends the wait.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        var reply = await ReceiveTextAsync(socket, timeout.Token) ?? throw new WebSocketException("OKX closed the private stream during login.");
        using var doc = JsonDocument.Parse(reply);
        var root = doc.RootElement;
        // Success needs both the expected event name and code "0"; anything else, an error event
        // included, is fatal and carries OKX's code and message.
        if (Text(root, "event") != expected || Text(root, "code") != "0")
        {
            throw new ExchangeFatalException(Text(root, "code"), Text(root, "msg"), $"OKX refused the private stream {expected}: {Text(root, "msg")}");
        }
    }

    private static string Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// OKX sends times as strings of milliseconds; missing, unparseable or non-positive values fall
    /// back to the local clock.
    /// </summary>
    private static DateTimeOffset Time(JsonElement element, string name)
        => long.TryParse(Text(element, name), out var ms) && ms > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : DateTimeOffset.UtcNow;
}
