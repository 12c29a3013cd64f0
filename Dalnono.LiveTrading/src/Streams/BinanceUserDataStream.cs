/*
 * Turns Binance account events into the order, balance, position and funding updates raised
 * through the base class. Each market kind has its own channel. OpenChannelAsync requests a listen
 * key over REST, stores it in _listenKeys and connects to that kind's private socket, and
 * KeepAliveAsync later extends the stored key with a PUT. HandleMessageAsync derives the market
 * type from the channel and dispatches on the event name. Spot reports pass through
 * _spotCommissions, which sums an order's commissions across its reports until the order reaches a
 * final status.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;
using Dalnono.LiveTrading.Execution;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dalnono.LiveTrading.Streams;

/// <summary>
/// Binance account events through listen keys, one socket per market kind (spot, USD-M, COIN-M),
/// on the same URLs the connectivity check uses. The key is created with the API key header only,
/// renewed every 30 minutes (it lapses after 60), and a lapsed key reopens the socket with a new
/// one. Spot sends executionReport and outboundAccountPosition; futures send ORDER_TRADE_UPDATE
/// and ACCOUNT_UPDATE, whose FUNDING_FEE reason carries funding.
/// </summary>
internal sealed class BinanceUserDataStream : UserDataStreamBase
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILiveExecutionCredentialProvider _credentialProvider;
    private readonly IOptionsMonitor<LiveTradingExecutionOptions> _options;
    private readonly ISymbolMapper _symbolMapper;
    private readonly SymbolPrecisionCache _precisionCache;
    /// <summary>
    /// Latest listen key per channel; rewritten on each open, so KeepAliveAsync extends the key of
    /// the newest socket.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _listenKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Commission of each open spot order summed over its trades (a report carries only its last
    /// trade's), with the last trade id counted so a repeated report adds nothing.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long TradeId, decimal InBase, decimal InQuote)> _spotCommissions = new();

    public BinanceUserDataStream(
        IHttpClientFactory httpClientFactory,
        ILiveExecutionCredentialProvider credentialProvider,
        IOptionsMonitor<LiveTradingExecutionOptions> options,
        IEnumerable<ISymbolMapper> symbolMappers,
        SymbolPrecisionCache precisionCache,
        ILogger<BinanceUserDataStream> logger)
        : base(logger)
    {
        _httpClientFactory = httpClientFactory;
        _credentialProvider = credentialProvider;
        _options = options;
        _symbolMapper = symbolMappers.First(m => string.Equals(m.Exchange, "binance", StringComparison.OrdinalIgnoreCase));
        _precisionCache = precisionCache;
    }

    public override string Exchange => "binance";

    /// <summary>
    /// Half of the key's 60-minute life, so one renewal can be lost before the key lapses.
    /// </summary>
    protected override TimeSpan KeepAliveInterval => TimeSpan.FromMinutes(30);

    /// <summary>
    /// Market types collapse to their kind and repeats are dropped: ["spot", "swap", "usdm"] gives
    /// ["spot", "um"], and an empty list still opens the spot channel.
    /// </summary>
    protected override IEnumerable<string> GetChannels(IReadOnlyList<string> marketTypes)
        => marketTypes.Select(Kind).DefaultIfEmpty("spot").Distinct();

    protected override async Task<ClientWebSocket> OpenChannelAsync(string channel, CancellationToken ct)
    {
        var (credential, environment, options) = Resolve();
        // The POST carries no signature, only the X-MBX-APIKEY header; host and path both depend
        // on the channel.
        using var request = new HttpRequestMessage(HttpMethod.Post, RestBase(channel, environment, options) + ListenKeyPath(channel));
        request.Headers.TryAddWithoutValidation("X-MBX-APIKEY", credential.ApiKey);
        using var response = await _httpClientFactory.CreateClient().SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // A refused request is fatal, with Binance's response body kept in the exception and
            // in its message.
            throw new ExchangeFatalException(null, body, $"Binance refused a {channel} listen key ({(int)response.StatusCode}): {body}");
        }

        // A success body without a listenKey, or the JSON literal null, is fatal as well.
        var listenKey = JsonSerializer.Deserialize<BinanceListenKeyResponse>(body)?.ListenKey
            ?? throw new ExchangeFatalException(null, body, "Binance sent no listen key.");
        _listenKeys[channel] = listenKey;

        // Each kind joins the key to its base URL differently: spot appends it directly, COIN-M
        // under /ws and USD-M under /private/ws.
        var url = channel switch
        {
            "spot" => BinanceEndpointResolver.ResolveSpotPrivateWebSocketBaseUrl(environment, options) + $"/{listenKey}",
            "cm" => BinanceEndpointResolver.ResolveCoinmPrivateWebSocketBaseUrl(environment, options) + $"/ws/{listenKey}",
            _ => BinanceEndpointResolver.ResolveUsdmPrivateWebSocketBaseUrl(environment, options) + $"/private/ws/{listenKey}",
        };
        var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(new Uri(url), ct);
            return socket;
        }
        catch
        {
            // The caller never receives a socket that failed to connect, so it is disposed here
            // before rethrowing.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>A PUT with the key extends it by another 60 minutes.</summary>
    protected override async Task KeepAliveAsync(string channel, ClientWebSocket socket, CancellationToken ct)
    {
        // With no key recorded for the channel there is nothing to renew.
        if (!_listenKeys.TryGetValue(channel, out var listenKey))
        {
            return;
        }

        var (credential, environment, options) = Resolve();
        using var request = new HttpRequestMessage(HttpMethod.Put, RestBase(channel, environment, options) + ListenKeyPath(channel) + $"?listenKey={Uri.EscapeDataString(listenKey)}");
        request.Headers.TryAddWithoutValidation("X-MBX-APIKEY", credential.ApiKey);
        using var response = await _httpClientFactory.CreateClient().SendAsync(request, ct);
        // A non-success reply throws HttpRequestException, which is left to the caller.
        response.EnsureSuccessStatusCode();
    }

    protected override async ValueTask HandleMessageAsync(string channel, string message, CancellationToken ct)
    {
        // Combined streams wrap the event in "data"; after unwrapping, anything but an object is
        // ignored.
        using var doc = JsonDocument.Parse(message);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data))
        {
            root = data;
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // The base's MarketTypeFor gets the channel and a test matching market types whose kind
        // equals this channel.
        var marketType = MarketTypeFor(channel, m => Kind(m) == channel);
        var eventTime = Time(root, "E");
        // Event names not listed below are ignored.
        switch (Text(root, "e"))
        {
            // The wanted check comes before commission tracking, so symbols this stream does not
            // serve never gain an entry in _spotCommissions.
            case "executionReport" when IsWanted(_symbolMapper.ToInternalSymbol(Text(root, "s"), marketType)):
                // The average price is cumulative quote "Z" over cumulative filled "z", e.g. 300 /
                // 0.01 = 30000; with nothing filled it is 0, which avoids dividing by zero.
                var spotAverage = root.GetDecimalProp("z") > 0 ? root.GetDecimalProp("Z") / root.GetDecimalProp("z") : 0m;
                var (held, spotFee) = await HeldAfterCommissionAsync(root, marketType, spotAverage, ct);
                RaiseOrderUpdate(root, marketType, eventTime, spotAverage, held, spotFee);
                break;
            case "ORDER_TRADE_UPDATE" when root.TryGetProperty("o", out var order):
                // Futures reports give the average price and cumulative fill directly, and the fee
                // "n" stays null when absent.
                RaiseOrderUpdate(order, marketType, eventTime, order.GetDecimalProp("ap"), order.GetDecimalProp("z"), order.TryGetProperty("n", out _) ? order.GetDecimalProp("n") : null);
                break;
            case "outboundAccountPosition" when root.TryGetProperty("B", out var balances):
                foreach (var balance in balances.EnumerateArray())
                {
                    // The spot free amount "f" and locked amount "l" are passed on; this event
                    // sends nothing for the two remaining amounts, which stay null.
                    RaiseBalance(new LiveBalanceUpdate(Exchange, Text(balance, "a"), balance.GetDecimalProp("f"), balance.GetDecimalProp("l"), null, null, eventTime));
                }

                break;
            case "ACCOUNT_UPDATE" when root.TryGetProperty("a", out var account):
                HandleAccountUpdate(account, marketType, eventTime);
                break;
            case "listenKeyExpired":
                // The socket is dead weight now; closing it makes the base reopen with a new key.
                throw new WebSocketException("Binance listen key expired.");
        }
    }

    /// <summary>
    /// Reports a spot order as the executor does (SymbolPrecision.HeldAfterBaseFee),
    /// so the same fill is never booked twice over: the cumulative quantity less the commission
    /// taken in the base asset, floored to the lot step, and the cumulative fee valued in quote.
    /// </summary>
    private async ValueTask<(decimal Held, decimal Fee)> HeldAfterCommissionAsync(JsonElement order, string marketType, decimal averagePrice, CancellationToken ct)
    {
        // The exchange order id may be a JSON number or string, so its raw text is used without
        // quotes; without it the client order id "c" keys the sums.
        var orderId = order.TryGetProperty("i", out var id) ? id.GetRawText().Trim('"') : Text(order, "c");
        // A missing or non-integer trade id becomes -1, which never exceeds the stored id, so such
        // a report adds no commission.
        var tradeId = order.TryGetProperty("t", out var t) && t.TryGetInt64(out var tid) ? tid : -1;
        var (baseAsset, quoteAsset) = _symbolMapper.ResolveAssets(_symbolMapper.ToInternalSymbol(Text(order, "s"), marketType));
        var commission = order.GetDecimalProp("n");
        var sums = _spotCommissions.GetOrAdd(orderId, (-1, 0m, 0m));
        // Only TRADE reports with a trade id above the last counted one add their commission.
        // Example: trades 7 and 8 each charging 0.001 in the base asset give InBase 0.002, and a
        // repeated report of trade 8 leaves it at 0.002.
        if (Text(order, "x") == "TRADE" && tradeId > sums.TradeId)
        {
            // A commission in a third asset (BNB) has no price here and counts as zero, as in the executor.
            sums = (tradeId,
                sums.InBase + (string.Equals(Text(order, "N"), baseAsset, StringComparison.OrdinalIgnoreCase) ? commission : 0m),
                sums.InQuote + (string.Equals(Text(order, "N"), quoteAsset, StringComparison.OrdinalIgnoreCase) ? commission : 0m));
            _spotCommissions[orderId] = sums;
        }

        // Final statuses drop the entry so finished orders do not pile up; the sums already read
        // still serve this last report.
        if (Text(order, "X") is "FILLED" or "CANCELED" or "REJECTED" or "EXPIRED" or "EXPIRED_IN_MATCH")
        {
            _spotCommissions.TryRemove(orderId, out _);
        }

        // With no fee in the base asset, the cumulative filled quantity is kept whole and the fee
        // is the sum charged in quote.
        if (sums.InBase <= 0m)
        {
            return (order.GetDecimalProp("z"), sums.InQuote);
        }

        var (_, environment, options) = Resolve();
        // Lot-step rules are looked up by exchange symbol on the spot public REST host, through
        // the shared precision cache.
        var precision = await _precisionCache.GetBinanceAsync(BinanceEndpointResolver.ResolveSpotPublicRestBaseUrl(environment, options), Text(order, "s"), ct);
        return precision.HeldAfterBaseFee(order.GetDecimalProp("z"), averagePrice, sums.InBase, sums.InQuote);
    }

    private void RaiseOrderUpdate(JsonElement order, string marketType, DateTimeOffset eventTime, decimal averagePrice, decimal filled, decimal? fee)
    {
        var symbol = _symbolMapper.ToInternalSymbol(Text(order, "s"), marketType);
        // Checked here because futures order reports arrive without an earlier filter.
        if (!IsWanted(symbol))
        {
            return;
        }

        // The exchange order id is empty when "i" is missing; side "S", type "o" and status "X"
        // are passed unchanged.
        RaiseOrder(new LiveOrderUpdate(
            Exchange,
            Text(order, "c"),
            order.TryGetProperty("i", out var id) ? id.GetRawText().Trim('"') : string.Empty,
            symbol,
            Text(order, "S"),
            Text(order, "o"),
            Text(order, "X"),
            order.GetDecimalProp("p"),
            order.GetDecimalProp("q"),
            filled,
            averagePrice,
            fee,
            Text(order, "N"),
            eventTime,
            marketType,
            CredentialId));
    }

    private void HandleAccountUpdate(JsonElement account, string marketType, DateTimeOffset eventTime)
    {
        // "m" carries the reason for the update; only FUNDING_FEE turns balance changes into
        // funding.
        var isFunding = Text(account, "m") == "FUNDING_FEE";
        var fundingSymbol = string.Empty;
        if (account.TryGetProperty("P", out var positions))
        {
            foreach (var position in positions.EnumerateArray())
            {
                var symbol = _symbolMapper.ToInternalSymbol(Text(position, "s"), marketType);
                // Set before the wanted check, so the funding symbol is the last listed position,
                // wanted or not, and empty when none is listed.
                fundingSymbol = symbol;
                if (!IsWanted(symbol))
                {
                    continue;
                }

                // Amount "pa", entry price "ep", unrealized profit "up", side "ps"; the isolated
                // wallet "iw" is null when absent.
                RaisePosition(new LivePositionUpdate(
                    Exchange,
                    marketType,
                    symbol,
                    position.GetDecimalProp("pa"),
                    position.GetDecimalProp("ep"),
                    position.GetDecimalProp("up"),
                    position.TryGetProperty("iw", out _) ? position.GetDecimalProp("iw") : null,
                    Text(position, "ps"),
                    eventTime,
                    CredentialId));
            }
        }

        if (!account.TryGetProperty("B", out var balances))
        {
            return;
        }

        foreach (var balance in balances.EnumerateArray())
        {
            var crossWallet = balance.GetDecimalProp("cw");
            // The cross wallet "cw" fills two of the balance fields, wallet balance "wb" another,
            // and zero goes where spot balances pass the locked amount.
            RaiseBalance(new LiveBalanceUpdate(Exchange, Text(balance, "a"), crossWallet, 0m, balance.GetDecimalProp("wb"), crossWallet, eventTime));
            // A funding payment shows as the balance change "bc"; negative means this account paid.
            if (isFunding && balance.GetDecimalProp("bc") != 0m)
            {
                // Negating turns bc = -0.12 into a cost of 0.12, and a receipt into a negative
                // cost. Every balance with a nonzero change is reported, without a wanted check.
                RaiseFunding(new LiveFundingUpdate(Exchange, marketType, fundingSymbol, -balance.GetDecimalProp("bc"), eventTime));
            }
        }
    }

    /// <summary>
    /// Credential and options are read on each call, so a changed key or environment applies to the
    /// next open or renewal; a missing or blank API key is fatal.
    /// </summary>
    private (LiveExecutionCredential Credential, ExchangeEnvironment Environment, BinanceExecutionOptions Options) Resolve()
    {
        var credential = _credentialProvider.GetCredential(CredentialId, "binance");
        if (credential is null || string.IsNullOrWhiteSpace(credential.ApiKey))
        {
            throw new ExchangeFatalException(null, null, $"No Binance API key is stored for credential '{CredentialId}'.");
        }

        var options = _options.CurrentValue.Binance;
        return (credential, BinanceEndpointResolver.ResolveEnvironment(options, credential), options);
    }

    /// <summary>
    /// Anything that is neither blank, "spot" nor "cm" counts as USD-M.
    /// </summary>
    private static string Kind(string marketType) => marketType.Trim().ToLowerInvariant() switch
    {
        "spot" or "" => "spot",
        "cm" => "cm",
        _ => "um",
    };

    private static string RestBase(string channel, ExchangeEnvironment environment, BinanceExecutionOptions options) => channel switch
    {
        "spot" => BinanceEndpointResolver.ResolveSpotPrivateRestBaseUrl(environment, options),
        "cm" => BinanceEndpointResolver.ResolveCoinmPrivateRestBaseUrl(environment, options),
        _ => BinanceEndpointResolver.ResolveUsdmPrivateRestBaseUrl(environment, options),
    };

    private static string ListenKeyPath(string channel) => channel switch
    {
        "spot" => "/api/v3/userDataStream",
        "cm" => "/dapi/v1/listenKey",
        _ => "/fapi/v1/listenKey",
    };

    /// <summary>
    /// A missing field, or one that is not a JSON string, reads as empty, so callers compare
    /// without null checks.
    /// </summary>
    private static string Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Binance sends integer milliseconds; a missing value falls back to the local clock.
    /// </summary>
    private static DateTimeOffset Time(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.TryGetInt64(out var ms) ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : DateTimeOffset.UtcNow;
}
