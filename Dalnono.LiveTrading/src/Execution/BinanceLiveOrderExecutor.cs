/*
 * Turns live order requests into signed Binance REST calls and reads back orders, trades and
 * balances. Each public call resolves a credential, maps the market type to spot, USD-M or COIN-M
 * and the symbol to Binance's form, then goes through SendSignedAsync and ReadOrThrow, which turns
 * a refused reply into an ExchangeFatalException. Placing an order first normalizes the quantity
 * to the symbol's precision and, on futures, sets leverage once per credential and symbol; fees
 * then come from the reply or from the order's trades. The leverage cache is the only mutable
 * state the class holds itself.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Dalnono.Domain.Trading;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dalnono.LiveTrading.Execution;

/// <summary>
/// Places, cancels and queries orders on Binance spot ("spot"), USD-M ("um" and any other
/// non-spot market) and COIN-M ("cm") through the signed REST API, and reads the account for
/// reconciliation. Hosts come from BinanceEndpointResolver with the configured options, so a
/// credential's environment (Live, Testnet, Demo) or a configured host decides where orders go.
/// On futures, stop-loss and take-profit legs rest on the exchange (STOP_MARKET and
/// TAKE_PROFIT_MARKET, reduce-only); on spot they are refused, so the bot guards the position
/// itself there.
/// </summary>
internal sealed class BinanceLiveOrderExecutor : ILiveOrderExecutor
{
    private const string Exchange = "binance";

    /// <summary>
    /// Binance codes that mean the key, secret, signature or IP is refused: -2014 bad key format,
    /// -2015 invalid key, IP or permissions, -1022 invalid signature.
    /// </summary>
    private static readonly HashSet<int> AuthenticationCodes = [-2014, -2015, -1022];

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ExchangeRestClient _restClient;
    private readonly ISymbolMapper _symbolMapper;
    private readonly SymbolPrecisionCache _precisionCache;
    private readonly ILiveExecutionCredentialProvider _credentialProvider;
    /// <summary>
    /// Read through CurrentValue on every call, so changed hosts, recvWindow or timeout apply to
    /// the next request.
    /// </summary>
    private readonly IOptionsMonitor<LiveTradingExecutionOptions> _options;
    private readonly ILogger<BinanceLiveOrderExecutor> _logger;
    /// <summary>Leverage already set per credential and symbol, so it is sent once, not per order.</summary>
    private readonly ConcurrentDictionary<string, int> _leverageSet = new(StringComparer.OrdinalIgnoreCase);

    public BinanceLiveOrderExecutor(
        IHttpClientFactory httpClientFactory,
        ExchangeRestClient restClient,
        IEnumerable<ISymbolMapper> symbolMappers,
        SymbolPrecisionCache precisionCache,
        ILiveExecutionCredentialProvider credentialProvider,
        IOptionsMonitor<LiveTradingExecutionOptions> options,
        ILogger<BinanceLiveOrderExecutor> logger)
    {
        _httpClientFactory = httpClientFactory;
        _restClient = restClient;
        // First throws if no registered mapper reports the exchange "binance", so a missing mapper
        // fails at construction rather than on the first order.
        _symbolMapper = symbolMappers.First(m => string.Equals(m.Exchange, Exchange, StringComparison.OrdinalIgnoreCase));
        _precisionCache = precisionCache;
        _credentialProvider = credentialProvider;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Also the mode passed to the credential provider, so only credentials stored for this mode
    /// are found.
    /// </summary>
    public string ExecutionMode => "binance";

    /// <summary>
    /// Futures stop and take-profit legs go to the exchange; spot legs are still refused at the
    /// start of ExecuteAsync.
    /// </summary>
    public bool SupportsExchangeBracketOrders => true;

    /// <summary>
    /// Steps run in this order: credential with trade rights, spot order-type check, symbol and
    /// precision, quantity normalization, leverage, then the signed POST. Rejected is returned only
    /// for checks made before sending; a refusal from Binance throws instead.
    /// </summary>
    public async ValueTask<LiveOrderExecution> ExecuteAsync(LiveOrderRequest request, CancellationToken cancellationToken = default)
    {
        var credential = GetCredential(request.CredentialId, requireTrade: true);
        var market = Market.From(request.MarketType);
        if (market.Kind == "spot" && request.OrderType is not (OrderType.Market or OrderType.Limit))
        {
            // A resting spot stop would lock the coins a market exit sells, so spot keeps its
            // stop-loss and take-profit local.
            return Rejected(request, $"Binance spot {request.OrderType} legs are guarded locally, not placed on the exchange.");
        }

        var symbol = _symbolMapper.ToExchangeSymbol(request.Symbol, request.MarketType);
        var precision = await GetPrecisionAsync(market, symbol, credential, cancellationToken);
        // Normalized by the symbol's lot rules; a request that normalizes to zero or less is
        // rejected before anything is sent.
        var quantity = precision.NormalizeQuantity(request.Quantity);
        if (quantity <= 0m)
        {
            return Rejected(request, $"Quantity {request.Quantity} is below the minimum order size of {symbol}.");
        }

        // UmLeverage of zero or less leaves the exchange's current leverage unchanged.
        if (market.Kind != "spot" && request.UmLeverage > 0)
        {
            await EnsureLeverageAsync(credential, market, symbol, request.UmLeverage, cancellationToken);
        }

        // newClientOrderId carries the request's client id, so later cancel and query calls can
        // find the order through origClientOrderId.
        var parameters = new List<(string, string)>
        {
            ("symbol", symbol),
            ("side", request.Side == OrderSide.Buy ? "BUY" : "SELL"),
            ("type", MapOrderType(request.OrderType, market)),
            ("quantity", precision.FormatQuantity(quantity)),
            ("newClientOrderId", request.ClientOrderId),
            // FULL returns the fills of a spot order with their fees; futures know RESULT only.
            ("newOrderRespType", market.Kind == "spot" ? "FULL" : "RESULT"),
        };
        // Limit-style orders rest GTC at the price aligned to the tick size; a missing limit price
        // throws before sending.
        if (request.OrderType is OrderType.Limit or OrderType.StopLossLimit or OrderType.TakeProfitLimit)
        {
            var limitPrice = request.LimitPrice ?? throw new ExchangeFatalException(null, null, "A limit order needs a limit price.");
            parameters.Add(("price", FormatPrice(limitPrice, precision)));
            parameters.Add(("timeInForce", "GTC"));
        }

        if (request.OrderType is OrderType.StopLoss or OrderType.StopLossLimit or OrderType.TakeProfit or OrderType.TakeProfitLimit)
        {
            // Take-profit types use TakeProfitPrice and fall back to StopPrice, while stop types
            // use StopPrice. For example, a TakeProfit with TakeProfitPrice null and StopPrice 105
            // triggers at 105.
            var stopPrice = (request.OrderType is OrderType.TakeProfit or OrderType.TakeProfitLimit ? request.TakeProfitPrice : request.StopPrice)
                ?? request.StopPrice
                ?? throw new ExchangeFatalException(null, null, "A stop or take-profit order needs a trigger price.");
            parameters.Add(("stopPrice", FormatPrice(stopPrice, precision)));
        }

        // reduceOnly is sent only on futures, so such a leg can only shrink an existing position.
        if (market.Kind != "spot" && request.UmReduceOnly)
        {
            parameters.Add(("reduceOnly", "true"));
        }

        // The only call in this class that passes outcomeUnknown as true; every read, cancel and
        // leverage call passes false.
        var response = await SendSignedAsync(HttpMethod.Post, credential, market, market.Prefix + "/order", parameters, symbol, outcomeUnknown: true, cancellationToken);
        var order = ReadOrThrow<BinanceOrder>(response, symbol, "place order");
        var assets = _symbolMapper.ResolveAssets(request.Symbol);
        // Summarize gives the executed quantity, the average price and, for a spot FULL reply,
        // fees from its fills.
        var (filled, averagePrice, fee) = order.Summarize(assets);
        // A futures RESULT reply carries no fees, so a filled futures order reads them from its trades.
        if (market.Kind != "spot" && filled > 0)
        {
            // Sums each trade's fee valued in the quote asset; fees paid in a third asset count as
            // zero.
            fee = (await GetOrderFillsAsync(credential, market, symbol, order.OrderId, cancellationToken)).Sum(t => t.FeeInQuote(assets));
        }
        else if (filled > 0)
        {
            (filled, fee) = HeldAfterFees(filled, averagePrice, order.Fills ?? [], assets, precision);
        }

        // On spot, filled now holds the quantity kept after base-asset fees, and that is what the
        // Fill records; the status still comes from the reply.
        var status = MapStatus(order.Status);
        _logger.LogInformation(
            "Binance order placed. BotId={BotId} Symbol={Symbol} Side={Side} Qty={Qty} Status={Status} OrderId={OrderId}",
            request.BotId, symbol, request.Side, quantity, status, order.OrderId);

        // When nothing filled, the price falls back to the limit price, then to the reference
        // price. The timestamp falls back to RequestedAt when transactTime is zero.
        return new LiveOrderExecution(
            ExecutionMode,
            status,
            new Fill
            {
                OrderId = request.ClientOrderId,
                Market = request.MarketType,
                Symbol = request.Symbol,
                Side = request.Side,
                Quantity = filled,
                Price = filled > 0 ? averagePrice : request.LimitPrice ?? request.ReferencePrice,
                Fee = fee,
                Timestamp = order.TransactTime > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(order.TransactTime) : request.RequestedAt,
            },
            request.ClientOrderId,
            order.OrderId.ToString(CultureInfo.InvariantCulture),
            $"Binance {market.Kind} order {order.OrderId} {order.Status}.",
            request.Quantity,
            filled,
            request.OriginalClientOrderId);
    }

    /// <summary>
    /// Finds the order by numeric broker id or by client id and sends DELETE. A -2011 reply is not
    /// treated as an error but leads to a lookup of the order's final state.
    /// </summary>
    public async ValueTask<LiveOrderCancelResult> CancelAsync(LiveOrderCancelRequest request, CancellationToken cancellationToken = default)
    {
        var credential = GetCredential(request.CredentialId, requireTrade: true);
        var market = Market.From(request.MarketType);
        var symbol = _symbolMapper.ToExchangeSymbol(request.Symbol, request.MarketType);
        var parameters = OrderIdParameters(symbol, request.BrokerOrderId, request.ClientOrderId);
        var response = await SendSignedAsync(HttpMethod.Delete, credential, market, market.Prefix + "/order", parameters, symbol, outcomeUnknown: false, cancellationToken);
        // The error body is parsed only for a failed status, so a successful cancel never takes
        // the -2011 branch.
        var error = response.IsSuccessStatusCode ? null : response.Deserialize<BinanceError>();

        string status;
        string message;
        // -2011 "Unknown order sent": the order is no longer open, so its final state decides.
        if (error?.Code == -2011)
        {
            var existing = await FindOrderAsync(credential, market, parameters, symbol, cancellationToken);
            // For example, FILLED becomes FilledBeforeCancel and CANCELED becomes Cancelled, while
            // a -2013 lookup gives OrderNotFound.
            status = existing is null
                ? OrderLifecycleStatuses.OrderNotFound
                : MapStatus(existing.Status) == OrderLifecycleStatuses.Filled ? OrderLifecycleStatuses.FilledBeforeCancel : MapStatus(existing.Status);
            message = existing is null ? "Binance does not know this order." : $"Binance order was already {existing.Status} before the cancel.";
        }
        else
        {
            // Any other failure, including a body that is not JSON, throws from ReadOrThrow.
            var order = ReadOrThrow<BinanceOrder>(response, symbol, "cancel order");
            status = MapStatus(order.Status);
            message = $"Binance order {order.OrderId} {order.Status}.";
        }

        return new LiveOrderCancelResult(
            ExecutionMode,
            request.LocalOrderId,
            status,
            request.BrokerOrderId,
            message,
            DateTimeOffset.UtcNow,
            request.OriginalClientOrderId);
    }

    /// <summary>
    /// Needs only read rights. Fees come from the order's trades, fetched only when something
    /// filled. On spot, the filled quantity is then cut to what is held after base-asset fees,
    /// using the symbol's precision.
    /// </summary>
    public async ValueTask<LiveOrderStatusResult> QueryOrderAsync(LiveOrderStatusRequest request, CancellationToken cancellationToken = default)
    {
        var credential = GetCredential(request.CredentialId, requireTrade: false);
        var market = Market.From(request.MarketType);
        var symbol = _symbolMapper.ToExchangeSymbol(request.Symbol, request.MarketType);
        var parameters = OrderIdParameters(symbol, request.BrokerOrderId, request.ClientOrderId);
        var order = await FindOrderAsync(credential, market, parameters, symbol, cancellationToken);
        if (order is null)
        {
            return new LiveOrderStatusResult(
                ExecutionMode, request.LocalOrderId, OrderLifecycleStatuses.OrderNotFound, request.BrokerOrderId,
                "Binance does not know this order.", 0m, 0m, 0m, DateTimeOffset.UtcNow, request.OriginalClientOrderId);
        }

        var assets = _symbolMapper.ResolveAssets(request.Symbol);
        // Summarize's fee is discarded here; the fee is rebuilt from the trades below.
        var (filled, averagePrice, _) = order.Summarize(assets);
        var fills = filled > 0 ? await GetOrderFillsAsync(credential, market, symbol, order.OrderId, cancellationToken) : [];
        var fee = fills.Sum(t => t.FeeInQuote(assets));
        if (market.Kind == "spot" && filled > 0)
        {
            (filled, fee) = HeldAfterFees(filled, averagePrice, fills, assets, await GetPrecisionAsync(market, symbol, credential, cancellationToken));
        }

        // An updateTime of zero falls back to the current time.
        var updatedAt = order.UpdateTime > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(order.UpdateTime) : DateTimeOffset.UtcNow;
        return new LiveOrderStatusResult(
            ExecutionMode,
            request.LocalOrderId,
            MapStatus(order.Status),
            order.OrderId.ToString(CultureInfo.InvariantCulture),
            $"Binance order {order.OrderId} {order.Status}.",
            filled,
            averagePrice,
            fee,
            updatedAt,
            request.OriginalClientOrderId);
    }

    /// <summary>
    /// Reads exchange balances and sets them beside the local cash and position from the request;
    /// nothing is changed on the exchange.
    /// </summary>
    public async ValueTask<LiveExecutionReconciliation> ReconcileAsync(LiveExecutionReconciliationRequest request, CancellationToken cancellationToken = default)
    {
        var credential = GetCredential(request.CredentialId, requireTrade: false);
        var market = Market.From(request.MarketType);
        var symbol = _symbolMapper.ToExchangeSymbol(request.Symbol, request.MarketType);
        var (baseAsset, quoteAsset) = _symbolMapper.ResolveAssets(request.Symbol);
        decimal? cash;
        decimal? position;
        string message;
        if (market.Kind == "spot")
        {
            var response = await SendSignedAsync(HttpMethod.Get, credential, market, "/api/v3/account", [], symbol, false, cancellationToken);
            var account = ReadOrThrow<BinanceSpotAccount>(response, symbol, "read account");
            var quote = account.Balances?.FirstOrDefault(b => string.Equals(b.Asset, quoteAsset, StringComparison.OrdinalIgnoreCase));
            var holding = account.Balances?.FirstOrDefault(b => string.Equals(b.Asset, baseAsset, StringComparison.OrdinalIgnoreCase));
            // Cash is only the free quote balance; quote locked in open orders is left out, and a
            // missing asset reads as zero.
            cash = quote?.Free ?? 0m;
            // What lies below one lot step cannot be sold: it is dust, which fills leave out too.
            var precision = await GetPrecisionAsync(market, symbol, credential, cancellationToken);
            // Locked coins count because they are still owned. For example, free 0.3 and locked
            // 0.2 give 0.5 before lot normalization.
            position = precision.NormalizeQuantity((holding?.Free ?? 0m) + (holding?.Locked ?? 0m));
            message = $"Binance spot: {quoteAsset} free {cash:0.########}, {baseAsset} {position:0.########}.";
        }
        else
        {
            var path = market.Kind == "cm" ? "/dapi/v1/account" : "/fapi/v2/account";
            var response = await SendSignedAsync(HttpMethod.Get, credential, market, path, [], symbol, false, cancellationToken);
            var account = ReadOrThrow<BinanceFuturesAccount>(response, symbol, "read account");
            // COIN-M margins in the base coin, USD-M in the quote asset.
            var marginAsset = market.Kind == "cm" ? baseAsset : quoteAsset;
            cash = account.Assets?.FirstOrDefault(a => string.Equals(a.Asset, marginAsset, StringComparison.OrdinalIgnoreCase))?.WalletBalance ?? 0m;
            // Every position entry for the symbol is summed into one net amount, and no entry
            // gives zero.
            position = account.Positions?
                .Where(p => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                .Sum(p => p.PositionAmt) ?? 0m;
            message = $"Binance {market.Kind}: {marginAsset} wallet {cash:0.########}, {symbol} position {position:0.########}.";
        }

        return new LiveExecutionReconciliation(
            ExecutionMode,
            DateTimeOffset.UtcNow,
            baseAsset,
            quoteAsset,
            request.LocalCash,
            request.LocalPositionQuantity,
            request.LocalPositionAveragePrice,
            cash,
            position,
            message);
    }

    /// <summary>
    /// Both key and secret must be present. Reads pass requireTrade false, so a credential without
    /// trade rights can still query and reconcile, but a disabled one cannot.
    /// </summary>
    private LiveExecutionCredential GetCredential(string credentialId, bool requireTrade)
    {
        var credential = _credentialProvider.GetCredential(credentialId, ExecutionMode);
        if (credential is null || string.IsNullOrWhiteSpace(credential.ApiKey) || string.IsNullOrWhiteSpace(credential.ApiSecret))
        {
            throw new ExchangeFatalException(null, null, $"No Binance API key and secret are stored for credential '{credentialId}'.");
        }

        if (!credential.IsEnabled || (requireTrade && !credential.CanTrade))
        {
            throw new ExchangeFatalException(null, null, $"Binance credential '{credentialId}' is disabled or may not trade.");
        }

        return credential;
    }

    /// <summary>
    /// Uses the public host of the credential's environment, so orders are sized by that
    /// environment's symbol rules. An unknown precision throws before any quantity or price is
    /// formatted.
    /// </summary>
    private async ValueTask<SymbolPrecision> GetPrecisionAsync(Market market, string symbol, LiveExecutionCredential credential, CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue.Binance;
        var environment = BinanceEndpointResolver.ResolveEnvironment(options, credential);
        var precision = market.Kind switch
        {
            "spot" => await _precisionCache.GetBinanceAsync(BinanceEndpointResolver.ResolveSpotPublicRestBaseUrl(environment, options), symbol, cancellationToken),
            "um" => await _precisionCache.GetBinanceFuturesAsync(BinanceEndpointResolver.ResolveUsdmPublicRestBaseUrl(environment, options), symbol, cancellationToken),
            // No COIN-M precision lookup exists; whole contracts are what COIN-M trades in.
            _ => new SymbolPrecision(symbol, 1m, 1m, 0m, 0m, "1"),
        };
        return precision.IsKnown ? precision : throw new SymbolPrecisionUnknownException(symbol);
    }

    /// <summary>
    /// Skips the call only when the cached value for this credential, market and symbol equals the
    /// request. A change, for example from 5 to 10, is sent, and the cache is written only after
    /// Binance accepts it.
    /// </summary>
    private async ValueTask EnsureLeverageAsync(LiveExecutionCredential credential, Market market, string symbol, int leverage, CancellationToken cancellationToken)
    {
        var key = $"{credential.CredentialId}|{market.Kind}|{symbol}";
        if (_leverageSet.TryGetValue(key, out var current) && current == leverage)
        {
            return;
        }

        var response = await SendSignedAsync(HttpMethod.Post, credential, market, market.Prefix + "/leverage",
            [("symbol", symbol), ("leverage", leverage.ToString(CultureInfo.InvariantCulture))], symbol, false, cancellationToken);
        // Only the success check matters here; the parsed body is not used.
        ReadOrThrow<BinanceError>(response, symbol, "set leverage");
        _leverageSet[key] = leverage;
    }

    /// <summary>
    /// -2013 is the only failure turned into null; every other error throws.
    /// </summary>
    private async ValueTask<BinanceOrder?> FindOrderAsync(LiveExecutionCredential credential, Market market, List<(string, string)> parameters, string symbol, CancellationToken cancellationToken)
    {
        var response = await SendSignedAsync(HttpMethod.Get, credential, market, market.Prefix + "/order", parameters, symbol, false, cancellationToken);
        // -2013 "Order does not exist."
        if (!response.IsSuccessStatusCode && response.Deserialize<BinanceError>()?.Code == -2013)
        {
            return null;
        }

        return ReadOrThrow<BinanceOrder>(response, symbol, "query order");
    }

    /// <summary>
    /// An order reply carries no fees (except a spot FULL reply), so they are read from the
    /// account's trades of that order.
    /// </summary>
    private async ValueTask<List<BinanceFill>> GetOrderFillsAsync(LiveExecutionCredential credential, Market market, string symbol, long orderId, CancellationToken cancellationToken)
    {
        // Spot trades are read from myTrades, futures trades from the market's userTrades.
        var path = market.Kind == "spot" ? "/api/v3/myTrades" : market.Prefix + "/userTrades";
        var response = await SendSignedAsync(HttpMethod.Get, credential, market, path,
            [("symbol", symbol), ("orderId", orderId.ToString(CultureInfo.InvariantCulture))], symbol, false, cancellationToken);
        return ReadOrThrow<List<BinanceFill>>(response, symbol, "read trades");
    }

    /// <summary>The fills of a spot order as SymbolPrecision.HeldAfterBaseFee books them.</summary>
    private static (decimal Held, decimal Fee) HeldAfterFees(decimal executed, decimal averagePrice, List<BinanceFill> fills, (string BaseAsset, string QuoteAsset) assets, SymbolPrecision precision)
    {
        // Fills charged in the base coin are passed as a base amount, and all others are valued in
        // quote through FeeInQuote. Except removes those same fill objects, so no fill is counted
        // twice.
        var inBase = fills.Where(f => string.Equals(f.CommissionAsset, assets.BaseAsset, StringComparison.OrdinalIgnoreCase)).ToList();
        return precision.HeldAfterBaseFee(executed, averagePrice, inBase.Sum(f => f.Commission), fills.Except(inBase).Sum(f => f.FeeInQuote(assets)));
    }

    private static List<(string, string)> OrderIdParameters(string symbol, string? brokerOrderId, string? clientOrderId)
    {
        var parameters = new List<(string, string)> { ("symbol", symbol) };
        // A numeric broker id wins; an empty or non-numeric one, for example "abc", falls back to
        // the client order id.
        if (long.TryParse(brokerOrderId, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            parameters.Add(("orderId", brokerOrderId!));
        }
        else if (!string.IsNullOrWhiteSpace(clientOrderId))
        {
            parameters.Add(("origClientOrderId", clientOrderId));
        }
        else
        {
            throw new ExchangeFatalException(null, null, "A Binance order is found by its order id or client order id; neither was given.");
        }

        return parameters;
    }

    /// <summary>
    /// Signs as the connectivity check does: the query string with timestamp and recvWindow, then
    /// the lowercase hex HMAC-SHA256 of it appended last, key in X-MBX-APIKEY. All parameters go in
    /// the query string, which Binance accepts for POST and DELETE as well.
    /// </summary>
    private async Task<ExchangeRestResponse> SendSignedAsync(
        HttpMethod method,
        LiveExecutionCredential credential,
        Market market,
        string path,
        List<(string, string)> parameters,
        string symbol,
        bool outcomeUnknown,
        CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue.Binance;
        var environment = BinanceEndpointResolver.ResolveEnvironment(options, credential);
        var baseUrl = market.Kind switch
        {
            "spot" => BinanceEndpointResolver.ResolveSpotPrivateRestBaseUrl(environment, options),
            "cm" => BinanceEndpointResolver.ResolveCoinmPrivateRestBaseUrl(environment, options),
            _ => BinanceEndpointResolver.ResolveUsdmPrivateRestBaseUrl(environment, options),
        };
        // Values are URL-escaped before signing, so the signed text is exactly the query sent.
        var query = string.Join("&", parameters.Select(p => $"{p.Item1}={Uri.EscapeDataString(p.Item2)}"));
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        // timestamp and recvWindow follow the caller's parameters and are covered by the
        // signature; with no parameters the query starts with timestamp.
        query = (query.Length > 0 ? query + "&" : string.Empty) + $"timestamp={timestamp}&recvWindow={options.RecvWindow}";
        // The API secret is the HMAC key and the full query is the message.
        var signature = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(credential.ApiSecret!), Encoding.UTF8.GetBytes(query)));

        // signature is appended after everything it covers.
        using var request = new HttpRequestMessage(method, $"{baseUrl}{path}?{query}&signature={signature}");
        request.Headers.TryAddWithoutValidation("X-MBX-APIKEY", credential.ApiKey);
        // A fresh client per call, so the configured timeout applies to this request only; without
        // RequestTimeout the client's default stays.
        var client = _httpClientFactory.CreateClient();
        if (options.RequestTimeout is { } timeout)
        {
            client.Timeout = timeout;
        }

        return await _restClient.SendAsync(Exchange, client, request, symbol, credential.CredentialId, outcomeUnknown, cancellationToken);
    }

    /// <summary>
    /// Binance errors are {code, msg}: refused keys and signatures, and every other refusal
    /// (bad parameters, insufficient balance), are final for this request.
    /// </summary>
    private static T ReadOrThrow<T>(ExchangeRestResponse response, string symbol, string action)
    {
        // A failure body that is not JSON yields no error object, so the raw body is used as the
        // message.
        if (!response.IsSuccessStatusCode)
        {
            var error = TryDeserialize<BinanceError>(response);
            var code = error?.Code?.ToString(CultureInfo.InvariantCulture);
            // HTTP 401 or one of AuthenticationCodes marks the refusal as a key problem. Both
            // cases throw the same exception type with a different message.
            var isAuthentication = response.StatusCode == HttpStatusCode.Unauthorized
                || (error?.Code is { } c && AuthenticationCodes.Contains(c));
            throw new ExchangeFatalException(
                code,
                error?.Message ?? response.Body,
                isAuthentication
                    ? $"Binance refused the API key or signature ({action} {symbol}): {error?.Message ?? response.Body}"
                    : $"Binance could not {action} {symbol}: {error?.Message ?? response.Body}");
        }

        // A success body that deserializes to null, for example the literal null, is reported as
        // an empty reply.
        return TryDeserialize<T>(response)
            ?? throw new ExchangeFatalException(null, response.Body, $"Binance sent an empty reply to {action} {symbol}.");
    }

    private static T? TryDeserialize<T>(ExchangeRestResponse response)
    {
        // Only JSON errors become default; other exceptions from Deserialize pass through.
        try
        {
            return response.Deserialize<T>();
        }
        catch (System.Text.Json.JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// On futures, the limit-style triggers are named STOP and TAKE_PROFIT. Any other order type
    /// throws before sending.
    /// </summary>
    private static string MapOrderType(OrderType type, Market market) => type switch
    {
        OrderType.Market => "MARKET",
        OrderType.Limit => "LIMIT",
        // Spot STOP_LOSS/TAKE_PROFIT are market orders once triggered; futures name them *_MARKET.
        OrderType.StopLoss => market.Kind == "spot" ? "STOP_LOSS" : "STOP_MARKET",
        OrderType.StopLossLimit => market.Kind == "spot" ? "STOP_LOSS_LIMIT" : "STOP",
        OrderType.TakeProfit => market.Kind == "spot" ? "TAKE_PROFIT" : "TAKE_PROFIT_MARKET",
        OrderType.TakeProfitLimit => market.Kind == "spot" ? "TAKE_PROFIT_LIMIT" : "TAKE_PROFIT",
        _ => throw new ExchangeFatalException(null, null, $"Binance orders of type {type} are not placed by this executor."),
    };

    /// <summary>
    /// Upper-cased first, so "filled" and "FILLED" both match; unlisted or null statuses go to
    /// OrderLifecycleStatuses.Normalize.
    /// </summary>
    private static string MapStatus(string? status) => status?.ToUpperInvariant() switch
    {
        "NEW" => OrderLifecycleStatuses.Submitted,
        "PARTIALLY_FILLED" => OrderLifecycleStatuses.PartiallyFilled,
        "FILLED" => OrderLifecycleStatuses.Filled,
        "CANCELED" => OrderLifecycleStatuses.Cancelled,
        "PENDING_CANCEL" => OrderLifecycleStatuses.CancelRequested,
        "REJECTED" => OrderLifecycleStatuses.Rejected,
        "EXPIRED" or "EXPIRED_IN_MATCH" => OrderLifecycleStatuses.Expired,
        _ => OrderLifecycleStatuses.Normalize(status),
    };

    private static string FormatPrice(decimal price, SymbolPrecision precision)
    {
        var tick = precision.TickSize;
        // Rounds to the nearest tick with halves away from zero. For example, 100.035 with tick
        // 0.01 is 10003.5 ticks, rounded to 10004, giving "100.04". A tick of zero sends the price
        // as given, with up to twelve decimals.
        var aligned = tick > 0 ? Math.Round(price / tick, MidpointRounding.AwayFromZero) * tick : price;
        return aligned.ToString("0.############", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Built without contacting Binance: the broker id is empty, the filled quantity is zero and
    /// the price is the reference price.
    /// </summary>
    private LiveOrderExecution Rejected(LiveOrderRequest request, string message) => new(
        ExecutionMode,
        OrderLifecycleStatuses.Rejected,
        new Fill
        {
            OrderId = request.ClientOrderId,
            Market = request.MarketType,
            Symbol = request.Symbol,
            Side = request.Side,
            Quantity = 0m,
            Price = request.ReferencePrice,
            Fee = 0m,
            Timestamp = request.RequestedAt,
        },
        request.ClientOrderId,
        string.Empty,
        message,
        request.Quantity,
        0m,
        request.OriginalClientOrderId);

    /// <summary>"spot" (/api/v3), "cm" (/dapi/v1) or "um" (/fapi/v1) for every other market type.</summary>
    private readonly record struct Market(string Kind, string Prefix)
    {
        /// <summary>
        /// Null, blank or padded "spot" map to spot and "cm" maps to COIN-M. Any other value, such
        /// as "um" or an unknown type, maps to USD-M.
        /// </summary>
        public static Market From(string? marketType) => (marketType ?? "spot").Trim().ToLowerInvariant() switch
        {
            "" or "spot" => new Market("spot", "/api/v3"),
            "cm" => new Market("cm", "/dapi/v1"),
            _ => new Market("um", "/fapi/v1"),
        };
    }

    /// <summary>
    /// Code is nullable, so a body without a code reads as no code rather than zero.
    /// </summary>
    private sealed class BinanceError
    {
        [JsonPropertyName("code")] public int? Code { get; set; }
        [JsonPropertyName("msg")] public string? Message { get; set; }
    }

    private sealed class BinanceOrder
    {
        [JsonPropertyName("orderId")] public long OrderId { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("executedQty")] public decimal ExecutedQty { get; set; }
        /// <summary>
        /// Spot sends cummulativeQuoteQty and futures send cumQuote; both are mapped so one class
        /// reads either reply.
        /// </summary>
        [JsonPropertyName("cummulativeQuoteQty")] public decimal CumulativeQuoteQty { get; set; }
        [JsonPropertyName("cumQuote")] public decimal CumQuote { get; set; }
        [JsonPropertyName("avgPrice")] public decimal AvgPrice { get; set; }
        [JsonPropertyName("transactTime")] public long TransactTime { get; set; }
        [JsonPropertyName("updateTime")] public long UpdateTime { get; set; }
        [JsonPropertyName("fills")] public List<BinanceFill>? Fills { get; set; }

        /// <summary>
        /// Spot reports the quote amount spent (cummulativeQuoteQty), USD-M an average price;
        /// fees come only with a spot FULL reply.
        /// </summary>
        public (decimal Filled, decimal AveragePrice, decimal Fee) Summarize((string BaseAsset, string QuoteAsset) assets)
        {
            // avgPrice wins when positive; otherwise the quote total is divided by the quantity,
            // so 15000 spent for 0.5 gives 30000. Nothing executed gives 0.
            var average = AvgPrice > 0
                ? AvgPrice
                : ExecutedQty > 0 ? (CumulativeQuoteQty > 0 ? CumulativeQuoteQty : CumQuote) / ExecutedQty : 0m;
            // Only a spot FULL reply carries fills, so this is zero for other replies.
            var fee = Fills?.Sum(f => f.FeeInQuote(assets)) ?? 0m;
            return (ExecutedQty, average, fee);
        }
    }

    private sealed class BinanceFill
    {
        [JsonPropertyName("price")] public decimal Price { get; set; }
        [JsonPropertyName("commission")] public decimal Commission { get; set; }
        [JsonPropertyName("commissionAsset")] public string? CommissionAsset { get; set; }

        /// <summary>
        /// A fee taken in the base asset is valued at the fill price; one in another asset (BNB)
        /// has no price here and counts as zero.
        /// </summary>
        public decimal FeeInQuote((string BaseAsset, string QuoteAsset) assets)
        {
            if (string.Equals(CommissionAsset, assets.QuoteAsset, StringComparison.OrdinalIgnoreCase))
            {
                return Commission;
            }

            // For example, a 0.001 commission in the base coin on a fill at 30000 counts as 30 in
            // quote.
            return string.Equals(CommissionAsset, assets.BaseAsset, StringComparison.OrdinalIgnoreCase) ? Commission * Price : 0m;
        }
    }

    private sealed class BinanceSpotAccount
    {
        [JsonPropertyName("balances")] public List<BinanceBalance>? Balances { get; set; }
    }

    private sealed class BinanceBalance
    {
        [JsonPropertyName("asset")] public string? Asset { get; set; }
        [JsonPropertyName("free")] public decimal Free { get; set; }
        [JsonPropertyName("locked")] public decimal Locked { get; set; }
    }

    private sealed class BinanceFuturesAccount
    {
        [JsonPropertyName("assets")] public List<BinanceFuturesAsset>? Assets { get; set; }
        [JsonPropertyName("positions")] public List<BinanceFuturesPosition>? Positions { get; set; }
    }

    private sealed class BinanceFuturesAsset
    {
        [JsonPropertyName("asset")] public string? Asset { get; set; }
        [JsonPropertyName("walletBalance")] public decimal WalletBalance { get; set; }
    }

    private sealed class BinanceFuturesPosition
    {
        [JsonPropertyName("symbol")] public string? Symbol { get; set; }
        [JsonPropertyName("positionAmt")] public decimal PositionAmt { get; set; }
    }
}
