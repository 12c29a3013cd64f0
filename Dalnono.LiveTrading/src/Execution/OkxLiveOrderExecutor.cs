/*
 * Places, cancels and queries OKX orders and reads the account for reconciliation. Each public
 * entry point resolves a stored credential, maps the bot's symbol to an instId and sends one or
 * more signed calls through SendSignedAsync, which hands them to the shared ExchangeRestClient for
 * rate limiting and transport errors. Replies are unwrapped by ReadOrThrow, or by TryRead where a
 * refusal must be examined rather than thrown. Swap sizes pass through the instrument spec, spot
 * sizes through the precision cache. Two per-credential caches, position mode and last leverage
 * set, persist across calls and are filled lazily on the first order that needs them.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalnono.Domain.Trading;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dalnono.LiveTrading.Execution;

/// <summary>
/// Places, cancels and queries OKX spot ("spot") and perpetual swap ("swap"/"futures") orders
/// through the signed v5 REST API and reads balances and positions for reconciliation. Bots
/// count swap size in the base asset; OKX counts contracts, so sizes pass through
/// IOkxInstrumentProvider both ways. Swaps trade in cross margin.
/// </summary>
internal sealed class OkxLiveOrderExecutor : ILiveOrderExecutor
{
    /// <summary>
    /// Picks the OKX symbol mapper in the constructor and keys the OKX rate-limit rules on every
    /// request sent through ExchangeRestClient.
    /// </summary>
    private const string Exchange = "okx";

    /// <summary>
    /// OKX codes that mean the key, passphrase, signature or environment is refused: 50101 key
    /// for another environment, 50102 stale timestamp, 50103-50105 missing or wrong key headers or
    /// passphrase, 50111 invalid key, 50113 invalid signature, 50114 invalid authorization.
    /// </summary>
    private static readonly HashSet<string> AuthenticationCodes = ["50101", "50102", "50103", "50104", "50105", "50111", "50113", "50114"];

    /// <summary>51603: order does not exist.</summary>
    private const string OrderDoesNotExist = "51603";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ExchangeRestClient _restClient;
    private readonly ISymbolMapper _symbolMapper;
    private readonly SymbolPrecisionCache _precisionCache;
    private readonly IOkxInstrumentProvider _instrumentProvider;
    private readonly ILiveExecutionCredentialProvider _credentialProvider;
    /// <summary>
    /// Read through CurrentValue on each use, so a changed base URL or timeout applies to the next
    /// request.
    /// </summary>
    private readonly IOptionsMonitor<LiveTradingExecutionOptions> _options;
    private readonly ILogger<OkxLiveOrderExecutor> _logger;
    /// <summary>Account position mode per credential ("net_mode" or "long_short_mode"), read once.</summary>
    private readonly ConcurrentDictionary<string, string> _positionModes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last leverage successfully set, keyed "credentialId|instId" without regard to case; a
    /// matching entry lets EnsureLeverageAsync skip the set-leverage call.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _leverageSet = new(StringComparer.OrdinalIgnoreCase);

    public OkxLiveOrderExecutor(
        IHttpClientFactory httpClientFactory,
        ExchangeRestClient restClient,
        IEnumerable<ISymbolMapper> symbolMappers,
        SymbolPrecisionCache precisionCache,
        IOkxInstrumentProvider instrumentProvider,
        ILiveExecutionCredentialProvider credentialProvider,
        IOptionsMonitor<LiveTradingExecutionOptions> options,
        ILogger<OkxLiveOrderExecutor> logger)
    {
        _httpClientFactory = httpClientFactory;
        _restClient = restClient;
        // First throws if no registered mapper reports the exchange name "okx", so a missing
        // registration fails at construction rather than on the first order.
        _symbolMapper = symbolMappers.First(m => string.Equals(m.Exchange, Exchange, StringComparison.OrdinalIgnoreCase));
        _precisionCache = precisionCache;
        _instrumentProvider = instrumentProvider;
        _credentialProvider = credentialProvider;
        _options = options;
        _logger = logger;
    }

    public string ExecutionMode => "okx";

    public bool SupportsExchangeBracketOrders => false;

    public async ValueTask<LiveOrderExecution> ExecuteAsync(LiveOrderRequest request, CancellationToken cancellationToken = default)
    {
        // Trading requires a credential that may trade; a missing or disabled one throws
        // ExchangeFatalException before anything is sent.
        var credential = GetCredential(request.CredentialId, requireTrade: true);
        var isSwap = IsSwap(request.MarketType);
        var instId = _symbolMapper.ToExchangeSymbol(request.Symbol, request.MarketType);
        var body = new Dictionary<string, string>
        {
            ["instId"] = instId,
            ["side"] = request.Side == OrderSide.Buy ? "buy" : "sell",
            ["ordType"] = request.OrderType switch
            {
                OrderType.Market => "market",
                OrderType.Limit => "limit",
                _ => throw new ExchangeFatalException(null, null, $"OKX orders of type {request.OrderType} are not placed by this executor."),
            },
            ["clOrdId"] = request.ClientOrderId,
        };

        OkxSwapInstrumentSpec? spec = null;
        SymbolPrecision? precision = null;
        if (isSwap)
        {
            spec = await _instrumentProvider.GetSwapSpecAsync(BaseUrl, instId, request.Symbol, request.ReferencePrice, cancellationToken);
            decimal contracts;
            try
            {
                // The limit price is preferred over the reference price for the base-to-contracts
                // conversion; a conversion the provider refuses becomes a Rejected result with no
                // request sent.
                contracts = _instrumentProvider.ConvertBaseToContracts(request.Quantity, spec, request.Symbol, request.LimitPrice ?? request.ReferencePrice);
            }
            catch (InvalidOperationException ex)
            {
                return Rejected(request, ex.Message);
            }

            // Up to ten decimals with trailing zeros dropped and invariant culture, e.g. 1.5000
            // contracts is sent as "1.5".
            body["sz"] = contracts.ToString("0.##########", CultureInfo.InvariantCulture);
            body["tdMode"] = "cross";
            // A leverage of zero or less leaves whatever leverage the account already has for this
            // instrument.
            if (request.UmLeverage > 0)
            {
                await EnsureLeverageAsync(credential, instId, request.UmLeverage, cancellationToken);
            }

            // The mode is read once per credential and then served from _positionModes.
            if (await GetPositionModeAsync(credential, cancellationToken) == "long_short_mode")
            {
                // In hedge mode the side of the book is named: a reducing sell closes the long.
                var opensLong = request.Side == OrderSide.Buy;
                // Traced: a buy opening gives "long"; a reduce-only buy gives "short", because
                // buying closes a short; a sell opening gives "short".
                body["posSide"] = request.UmReduceOnly ? (opensLong ? "short" : "long") : (opensLong ? "long" : "short");
            }
            else if (request.UmReduceOnly)
            {
                // Net mode has no posSide, so reducing is flagged instead; the body holds strings
                // only, hence "true" as text.
                body["reduceOnly"] = "true";
            }
        }
        else
        {
            precision = await _precisionCache.GetOkxSpotAsync(BaseUrl, instId, cancellationToken);
            // Without a known lot size the quantity cannot be rounded, so the order is refused by
            // exception before any request.
            if (!precision.IsKnown)
            {
                throw new SymbolPrecisionUnknownException(instId);
            }

            var quantity = precision.NormalizeQuantity(request.Quantity);
            // A quantity that normalizes to zero or less is rejected locally rather than sent for
            // OKX to refuse.
            if (quantity <= 0m)
            {
                return Rejected(request, $"Quantity {request.Quantity} is below the minimum order size of {instId}.");
            }

            body["sz"] = precision.FormatQuantity(quantity);
            body["tdMode"] = "cash";
            // A spot market buy is sized in the quote currency unless told otherwise; bots size in base.
            if (request.OrderType == OrderType.Market)
            {
                body["tgtCcy"] = "base_ccy";
            }
        }

        if (request.OrderType == OrderType.Limit)
        {
            // Checked after sizing, so the swap path may already have read the position mode or
            // set leverage when this throws.
            var limitPrice = request.LimitPrice ?? throw new ExchangeFatalException(null, null, "A limit order needs a limit price.");
            // Up to twelve decimals, trailing zeros dropped, invariant culture, e.g. 65000.50 is
            // sent as "65000.5".
            body["px"] = limitPrice.ToString("0.############", CultureInfo.InvariantCulture);
        }

        // outcomeUnknown is true, so a lost reply or a 5xx raises
        // ExchangeNeedsStatusQueryException and the caller checks the order instead of sending it
        // again.
        var response = await SendSignedAsync(HttpMethod.Post, credential, "/api/v5/trade/order", JsonSerializer.Serialize(body), instId, outcomeUnknown: true, cancellationToken);
        // A non-success HTTP status or an envelope code other than "0" throws here, with the
        // per-order sCode and sMsg preferred in the message.
        var ack = ReadOrThrow<OkxAck>(response, instId, "place order").FirstOrDefault();
        if (ack is null || string.IsNullOrEmpty(ack.OrderId))
        {
            // Code "0" without an ordId leaves the order's existence uncertain, so it is treated
            // like a lost reply.
            throw new ExchangeNeedsStatusQueryException(null, response.Body, $"OKX accepted the order for {instId} without an order id.");
        }

        // The placement reply carries only the id; the fill of a market order is read right after.
        var order = await FindOrderAsync(credential, instId, ack.OrderId, null, cancellationToken);
        // When the lookup returns null (51603, not visible yet) nothing is counted as filled and
        // the status stays Submitted.
        var (filled, averagePrice, fee) = order is null ? (0m, 0m, 0m) : Summarize(order, request.Symbol, isSwap, spec, precision);
        var status = order is null ? OrderLifecycleStatuses.Submitted : MapState(order.State);
        _logger.LogInformation(
            "OKX order placed. BotId={BotId} InstId={InstId} Side={Side} Sz={Size} Status={Status} OrdId={OrdId}",
            request.BotId, instId, request.Side, body["sz"], status, ack.OrderId);

        // The fill carries the client id as its OrderId; with nothing filled its price falls back
        // to the limit price, then the reference price, and its time falls back from fill time to
        // update or creation time to the request time.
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
                Timestamp = order?.FillTimestamp ?? order?.UpdatedAt ?? request.RequestedAt,
            },
            request.ClientOrderId,
            ack.OrderId,
            $"OKX order {ack.OrderId} {order?.State ?? "accepted"}.",
            request.Quantity,
            filled,
            request.OriginalClientOrderId);
    }

    public async ValueTask<LiveOrderCancelResult> CancelAsync(LiveOrderCancelRequest request, CancellationToken cancellationToken = default)
    {
        var credential = GetCredential(request.CredentialId, requireTrade: true);
        var instId = _symbolMapper.ToExchangeSymbol(request.Symbol, request.MarketType);
        var body = OrderIdFields(instId, request.BrokerOrderId, request.ClientOrderId);
        // outcomeUnknown is false: a lost reply or a 5xx raises ExchangeTransientException.
        var response = await SendSignedAsync(HttpMethod.Post, credential, "/api/v5/trade/cancel-order", JsonSerializer.Serialize(body), instId, false, cancellationToken);
        // TryRead instead of ReadOrThrow, so a refused cancel can be settled below rather than
        // thrown.
        var envelope = TryRead<OkxAck>(response);
        var ack = envelope?.Data?.FirstOrDefault();
        string status;
        string message;
        // Needs code "0" on the envelope and an empty, null or "0" sCode; with code "0" and no
        // data item at all, ack is null and the cancel still counts as done.
        if (envelope?.Code == "0" && ack?.Code is null or "" or "0")
        {
            status = OrderLifecycleStatuses.Cancelled;
            message = $"OKX order {ack?.OrderId ?? request.BrokerOrderId} canceled.";
        }
        else if (IsAuthentication(response, envelope))
        {
            // A refused key or signature is thrown rather than settled by an order query, which
            // would be signed with the same key.
            throw Failure(response, envelope, instId, "cancel order");
        }
        else
        {
            // Any refused cancel (51400 filled, canceled or unknown; 51401; 51402) is settled by
            // the order's own state.
            var order = await FindOrderAsync(credential, instId, request.BrokerOrderId, request.ClientOrderId, cancellationToken);
            // A filled order becomes FilledBeforeCancel; any other state maps as usual, e.g. an
            // order still "live" after the refusal reports Submitted.
            status = order is null
                ? OrderLifecycleStatuses.OrderNotFound
                : MapState(order.State) == OrderLifecycleStatuses.Filled ? OrderLifecycleStatuses.FilledBeforeCancel : MapState(order.State);
            message = order is null
                ? "OKX does not know this order."
                : $"OKX refused the cancel ({ack?.Message ?? envelope?.Message}); the order is {order.State}.";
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

    public async ValueTask<LiveOrderStatusResult> QueryOrderAsync(LiveOrderStatusRequest request, CancellationToken cancellationToken = default)
    {
        // Queries and reconciliation only read, so a credential without trading permission is
        // accepted.
        var credential = GetCredential(request.CredentialId, requireTrade: false);
        var isSwap = IsSwap(request.MarketType);
        var instId = _symbolMapper.ToExchangeSymbol(request.Symbol, request.MarketType);
        var order = await FindOrderAsync(credential, instId, request.BrokerOrderId, request.ClientOrderId, cancellationToken);
        if (order is null)
        {
            return new LiveOrderStatusResult(
                ExecutionMode, request.LocalOrderId, OrderLifecycleStatuses.OrderNotFound, request.BrokerOrderId,
                "OKX does not know this order.", 0m, 0m, 0m, DateTimeOffset.UtcNow, request.OriginalClientOrderId);
        }

        // A missing reference price is passed to the spec lookup as zero.
        var spec = isSwap ? await _instrumentProvider.GetSwapSpecAsync(BaseUrl, instId, request.Symbol, request.ReferencePrice ?? 0m, cancellationToken) : null;
        var precision = isSwap ? null : await _precisionCache.GetOkxSpotAsync(BaseUrl, instId, cancellationToken);
        var (filled, averagePrice, fee) = Summarize(order, request.Symbol, isSwap, spec, precision);
        return new LiveOrderStatusResult(
            ExecutionMode,
            request.LocalOrderId,
            MapState(order.State),
            order.OrderId ?? request.BrokerOrderId,
            $"OKX order {order.OrderId} {order.State}.",
            filled,
            averagePrice,
            fee,
            order.UpdatedAt ?? DateTimeOffset.UtcNow,
            request.OriginalClientOrderId);
    }

    public async ValueTask<LiveExecutionReconciliation> ReconcileAsync(LiveExecutionReconciliationRequest request, CancellationToken cancellationToken = default)
    {
        var credential = GetCredential(request.CredentialId, requireTrade: false);
        var isSwap = IsSwap(request.MarketType);
        var instId = _symbolMapper.ToExchangeSymbol(request.Symbol, request.MarketType);
        var (baseAsset, quoteAsset) = _symbolMapper.ResolveAssets(request.Symbol);
        // One call reads both currencies; the query is part of the signed path, so the string
        // signed and the string sent are identical.
        var balanceResponse = await SendSignedAsync(HttpMethod.Get, credential, $"/api/v5/account/balance?ccy={quoteAsset},{baseAsset}", null, instId, false, cancellationToken);
        var details = ReadOrThrow<OkxBalanceResponseAccount>(balanceResponse, instId, "read balance").FirstOrDefault()?.Details ?? [];
        // A quote currency absent from the reply counts as zero cash, so cash is never null here.
        decimal? cash = details.FirstOrDefault(d => string.Equals(d.Currency, quoteAsset, StringComparison.OrdinalIgnoreCase))?.CashBalance ?? 0m;
        decimal? position;
        string message;
        if (isSwap)
        {
            // The escaped instId is part of the signed path, so the signature covers exactly what
            // is sent.
            var positionsResponse = await SendSignedAsync(HttpMethod.Get, credential, $"/api/v5/account/positions?instType=SWAP&instId={Uri.EscapeDataString(instId)}", null, instId, false, cancellationToken);
            var positions = ReadOrThrow<OkxPosition>(positionsResponse, instId, "read positions");
            // Net mode signs pos; hedge mode reports both legs unsigned with posSide.
            var contracts = positions
                .Where(p => string.Equals(p.InstrumentId, instId, StringComparison.OrdinalIgnoreCase))
                .Sum(p => string.Equals(p.PositionSide, "short", StringComparison.OrdinalIgnoreCase) ? -Math.Abs(p.Position) : p.Position);
            // The first non-zero leg's average price drives the conversion; with none the local
            // average price is used.
            var averagePrice = positions.FirstOrDefault(p => p.Position != 0)?.AveragePrice ?? request.LocalPositionAveragePrice;
            // A flat position needs no spec, so the conversion and its lookup are skipped.
            if (contracts == 0m)
            {
                position = 0m;
            }
            else
            {
                var spec = await _instrumentProvider.GetSwapSpecAsync(BaseUrl, instId, request.Symbol, averagePrice, cancellationToken);
                position = _instrumentProvider.ConvertContractsToBase(contracts, spec, request.Symbol, averagePrice);
            }

            message = $"OKX swap: {quoteAsset} cash {cash:0.########}, {instId} position {position:0.########} ({contracts} contracts).";
        }
        else
        {
            // What lies below one lot step cannot be sold: it is dust, which fills leave out too.
            var precision = await _precisionCache.GetOkxSpotAsync(BaseUrl, instId, cancellationToken);
            // A base coin absent from the reply counts as zero before rounding down to the lot
            // step.
            position = precision.NormalizeQuantity(details.FirstOrDefault(d => string.Equals(d.Currency, baseAsset, StringComparison.OrdinalIgnoreCase))?.CashBalance ?? 0m);
            message = $"OKX spot: {quoteAsset} cash {cash:0.########}, {baseAsset} {position:0.########}.";
        }

        // Local and exchange values are returned side by side; no comparison is made here.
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
    /// A configured base ending in '/' would otherwise join with "/api/v5/..." into a double slash.
    /// </summary>
    private string BaseUrl => OkxEndpointResolver.ResolveRestBaseUrl(_options.CurrentValue.Okx).TrimEnd('/');

    /// <summary>
    /// Trimmed and case-insensitive; "futures" counts as swap, and null or any other value is
    /// treated as spot.
    /// </summary>
    private static bool IsSwap(string? marketType)
        => (marketType ?? string.Empty).Trim().ToLowerInvariant() is "swap" or "futures";

    private LiveExecutionCredential GetCredential(string credentialId, bool requireTrade)
    {
        var credential = _credentialProvider.GetCredential(credentialId, ExecutionMode);
        // OKX signs with key, secret and passphrase, so all three must be present or nothing is
        // sent.
        if (credential is null
            || string.IsNullOrWhiteSpace(credential.ApiKey)
            || string.IsNullOrWhiteSpace(credential.ApiSecret)
            || string.IsNullOrWhiteSpace(credential.Passphrase))
        {
            throw new ExchangeFatalException(null, null, $"No OKX API key, secret and passphrase are stored for credential '{credentialId}'.");
        }

        // A disabled credential is refused for every call; trading permission is checked only when
        // requireTrade is true.
        if (!credential.IsEnabled || (requireTrade && !credential.CanTrade))
        {
            throw new ExchangeFatalException(null, null, $"OKX credential '{credentialId}' is disabled or may not trade.");
        }

        return credential;
    }

    private async ValueTask<string> GetPositionModeAsync(LiveExecutionCredential credential, CancellationToken cancellationToken)
    {
        // Cached per credential id, ignoring case; a change of mode on the exchange is not seen
        // until the process restarts.
        if (_positionModes.TryGetValue(credential.CredentialId, out var mode))
        {
            return mode;
        }

        // No instrument applies to an account call, so an empty symbol goes to the log lines.
        var response = await SendSignedAsync(HttpMethod.Get, credential, "/api/v5/account/config", null, string.Empty, false, cancellationToken);
        // A reply without a posMode item falls back to net_mode; two first calls racing may both
        // fetch, and the last write stands.
        mode = ReadOrThrow<OkxAccountConfigItem>(response, string.Empty, "read account config").FirstOrDefault()?.PositionMode ?? "net_mode";
        _positionModes[credential.CredentialId] = mode;
        return mode;
    }

    private async ValueTask EnsureLeverageAsync(LiveExecutionCredential credential, string instId, int leverage, CancellationToken cancellationToken)
    {
        var key = $"{credential.CredentialId}|{instId}";
        if (_leverageSet.TryGetValue(key, out var current) && current == leverage)
        {
            return;
        }

        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["instId"] = instId,
            ["lever"] = leverage.ToString(CultureInfo.InvariantCulture),
            ["mgnMode"] = "cross",
        });
        var response = await SendSignedAsync(HttpMethod.Post, credential, "/api/v5/account/set-leverage", body, instId, false, cancellationToken);
        // Used only to check the envelope; the data is discarded.
        ReadOrThrow<JsonElement>(response, instId, "set leverage");
        // Stored only after OKX confirms, so a failed set is tried again on the next order.
        _leverageSet[key] = leverage;
    }

    private async ValueTask<OkxOrder?> FindOrderAsync(LiveExecutionCredential credential, string instId, string? orderId, string? clientOrderId, CancellationToken cancellationToken)
    {
        var fields = OrderIdFields(instId, orderId, clientOrderId);
        var query = string.Join("&", fields.Select(f => $"{f.Key}={Uri.EscapeDataString(f.Value)}"));
        var response = await SendSignedAsync(HttpMethod.Get, credential, $"/api/v5/trade/order?{query}", null, instId, false, cancellationToken);
        // Read leniently first so that 51603 can be told apart from other refusals, which
        // ReadOrThrow then throws.
        var envelope = TryRead<OkxOrder>(response);
        // A missing order is an answer, not an error: callers turn null into OrderNotFound or
        // Submitted.
        if (envelope?.Code == OrderDoesNotExist)
        {
            return null;
        }

        return ReadOrThrow<OkxOrder>(response, instId, "query order").FirstOrDefault();
    }

    /// <summary>
    /// Filled size back in the bot's base units, and the fee as a positive cost in quote units
    /// (OKX reports fees as negative amounts, in the base coin for spot buys, which the spot
    /// account receives less: SymbolPrecision.HeldAfterBaseFee books what it holds).
    /// </summary>
    private (decimal Filled, decimal AveragePrice, decimal Fee) Summarize(
        OkxOrder order, string symbol, bool isSwap, OkxSwapInstrumentSpec? spec, SymbolPrecision? spotPrecision)
    {
        var (baseAsset, _) = _symbolMapper.ResolveAssets(symbol);
        var averagePrice = order.AveragePrice;
        // A zero fill skips the contract conversion and its spec use; spot sizes are already in
        // base units.
        var filled = isSwap && spec is not null && order.FilledSize != 0m
            ? _instrumentProvider.ConvertContractsToBase(order.FilledSize, spec, symbol, averagePrice)
            : order.FilledSize;
        // OKX reports fees as negative amounts, so negating gives a positive cost, e.g. -0.1
        // becomes 0.1.
        var fee = -order.Fee;
        // Only a spot fill charged in the base coin with something filled goes through the
        // precision rules for what is held.
        if (!isSwap && spotPrecision is not null && filled > 0m && string.Equals(order.FeeCurrency, baseAsset, StringComparison.OrdinalIgnoreCase))
        {
            var (held, heldFee) = spotPrecision.HeldAfterBaseFee(filled, averagePrice, fee, 0m);
            return (held, averagePrice, heldFee);
        }

        if (string.Equals(order.FeeCurrency, baseAsset, StringComparison.OrdinalIgnoreCase))
        {
            // A fee in base units is priced at the average fill price, e.g. 0.001 BTC at 60000
            // becomes 60 in quote units; a fee already in quote units is left as is.
            fee *= averagePrice;
        }

        return (filled, averagePrice, fee);
    }

    private static Dictionary<string, string> OrderIdFields(string instId, string? orderId, string? clientOrderId)
    {
        // The result is both the cancel body and the query string for order lookups.
        var fields = new Dictionary<string, string> { ["instId"] = instId };
        if (!string.IsNullOrWhiteSpace(orderId))
        {
            // ordId wins when both ids are given; clOrdId is used only when no ordId is present.
            fields["ordId"] = orderId;
        }
        else if (!string.IsNullOrWhiteSpace(clientOrderId))
        {
            fields["clOrdId"] = clientOrderId;
        }
        else
        {
            throw new ExchangeFatalException(null, null, "An OKX order is found by its ordId or clOrdId; neither was given.");
        }

        return fields;
    }

    /// <summary>
    /// Signs as the connectivity check does: base64 HMAC-SHA256 of ISO timestamp + METHOD +
    /// request path with query + body, sent in the OK-ACCESS-* headers; demo credentials add
    /// x-simulated-trading.
    /// </summary>
    private async Task<ExchangeRestResponse> SendSignedAsync(
        HttpMethod method,
        LiveExecutionCredential credential,
        string pathAndQuery,
        string? body,
        string instId,
        bool outcomeUnknown,
        CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue.Okx;
        // UTC with milliseconds and a trailing Z; the same string is both signed and sent as
        // OK-ACCESS-TIMESTAMP.
        var timestamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        // The method is uppercased and the body is the exact JSON text sent, with GET contributing
        // an empty body.
        var payload = timestamp + method.Method.ToUpperInvariant() + pathAndQuery + (body ?? string.Empty);
        // ApiSecret is non-empty here because every caller first went through GetCredential.
        var signature = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(credential.ApiSecret!), Encoding.UTF8.GetBytes(payload)));

        // Disposed when this method returns, after ExchangeRestClient has read the whole body.
        using var request = new HttpRequestMessage(method, BaseUrl + pathAndQuery);
        request.Headers.TryAddWithoutValidation("OK-ACCESS-KEY", credential.ApiKey);
        request.Headers.TryAddWithoutValidation("OK-ACCESS-SIGN", signature);
        request.Headers.TryAddWithoutValidation("OK-ACCESS-TIMESTAMP", timestamp);
        request.Headers.TryAddWithoutValidation("OK-ACCESS-PASSPHRASE", credential.Passphrase);
        if (credential.UseDemoTrading)
        {
            // Demo credentials must send this header, or OKX answers with its environment error,
            // 50101.
            request.Headers.TryAddWithoutValidation("x-simulated-trading", "1");
        }

        if (body is not null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }

        // A client from the factory; the timeout is set only when configured, otherwise the
        // client's default stands.
        var client = _httpClientFactory.CreateClient();
        if (options.RequestTimeout is { } timeout)
        {
            client.Timeout = timeout;
        }

        // The credential id keys the rate limits and failure counts in ExchangeRestClient.
        return await _restClient.SendAsync(Exchange, client, request, instId, credential.CredentialId, outcomeUnknown, cancellationToken);
    }

    /// <summary>
    /// OKX answers {code, msg, data[]}; code "0" is success. A refused order item carries its own
    /// sCode and sMsg. Refused keys and signatures, and every other refusal, are final for this
    /// request.
    /// </summary>
    private static List<T> ReadOrThrow<T>(ExchangeRestResponse response, string instId, string action)
    {
        // A body that is not valid JSON gives a null envelope, whose null code is not "0", so it
        // throws with the raw body as text.
        var envelope = TryRead<T>(response);
        if (!response.IsSuccessStatusCode || envelope?.Code != "0")
        {
            throw Failure(response, envelope, instId, action);
        }

        // A success with no data array yields an empty list, so callers can use FirstOrDefault
        // without a null check.
        return envelope.Data ?? [];
    }

    private static ExchangeFatalException Failure<T>(ExchangeRestResponse response, OkxEnvelope<T>? envelope, string instId, string action)
    {
        // The cast only succeeds when T is OkxAck; for balances, positions and orders the
        // envelope's own code and msg are used.
        var item = envelope?.Data is { Count: > 0 } data ? data[0] as OkxAck : null;
        // sCode is preferred when set and not "0", e.g. code "1" with sCode "51008" reports 51008.
        var code = item?.Code is { Length: > 0 } and not "0" ? item.Code : envelope?.Code;
        // Text falls back from sMsg to msg to the raw body.
        var text = item?.Message is { Length: > 0 } ? item.Message : envelope?.Message ?? response.Body;
        return new ExchangeFatalException(
            code,
            text,
            IsAuthentication(response, envelope)
                ? $"OKX refused the API key, passphrase or signature ({action} {instId}): {text}"
                : $"OKX could not {action} {instId}: {text}");
    }

    /// <summary>
    /// Either an HTTP 401 or an envelope code from AuthenticationCodes counts; item sCodes are not
    /// checked.
    /// </summary>
    private static bool IsAuthentication<T>(ExchangeRestResponse response, OkxEnvelope<T>? envelope)
        => response.StatusCode == HttpStatusCode.Unauthorized || (envelope?.Code is { } code && AuthenticationCodes.Contains(code));

    private static OkxEnvelope<T>? TryRead<T>(ExchangeRestResponse response)
    {
        try
        {
            // Empty strings in numeric fields, such as avgPx on an unfilled order, read as zero
            // through the response's lenient decimal converter.
            return response.Deserialize<OkxEnvelope<T>>();
        }
        catch (JsonException)
        {
            // Malformed JSON becomes null; every caller treats a null envelope as a failure.
            return null;
        }
    }

    /// <summary>
    /// Both plain and mmp cancellations count as Cancelled; any other state string goes to
    /// OrderLifecycleStatuses.Normalize.
    /// </summary>
    private static string MapState(string? state) => state switch
    {
        "live" => OrderLifecycleStatuses.Submitted,
        "partially_filled" => OrderLifecycleStatuses.PartiallyFilled,
        "filled" => OrderLifecycleStatuses.Filled,
        "canceled" or "mmp_canceled" => OrderLifecycleStatuses.Cancelled,
        _ => OrderLifecycleStatuses.Normalize(state),
    };

    /// <summary>
    /// Rejected before sending: no broker order id, nothing filled and the reference price as the
    /// fill price.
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

    private sealed class OkxEnvelope<T>
    {
        [JsonPropertyName("code")] public string? Code { get; set; }
        [JsonPropertyName("msg")] public string? Message { get; set; }
        [JsonPropertyName("data")] public List<T>? Data { get; set; }
    }

    private sealed class OkxAck
    {
        [JsonPropertyName("ordId")] public string? OrderId { get; set; }
        [JsonPropertyName("sCode")] public string? Code { get; set; }
        [JsonPropertyName("sMsg")] public string? Message { get; set; }
    }

    private sealed class OkxOrder
    {
        [JsonPropertyName("ordId")] public string? OrderId { get; set; }
        [JsonPropertyName("state")] public string? State { get; set; }
        /// <summary>
        /// Accumulated filled size, in contracts for swaps and in base units for spot; Summarize
        /// converts it.
        /// </summary>
        [JsonPropertyName("accFillSz")] public decimal FilledSize { get; set; }
        [JsonPropertyName("avgPx")] public decimal AveragePrice { get; set; }
        /// <summary>
        /// Signed, negative for a fee charged; its currency is feeCcy.
        /// </summary>
        [JsonPropertyName("fee")] public decimal Fee { get; set; }
        [JsonPropertyName("feeCcy")] public string? FeeCurrency { get; set; }
        /// <summary>
        /// OKX sends these times as strings; they are parsed on demand by the properties below.
        /// </summary>
        [JsonPropertyName("fillTime")] public string? FillTimeRaw { get; set; }
        [JsonPropertyName("uTime")] public string? UpdatedTimeRaw { get; set; }
        [JsonPropertyName("cTime")] public string? CreatedTimeRaw { get; set; }

        public DateTimeOffset? FillTimestamp => OkxEpochParser.ParseEpochMilliseconds(FillTimeRaw);

        /// <summary>
        /// Falls back to the creation time when the update time is missing or cannot be parsed.
        /// </summary>
        public DateTimeOffset? UpdatedAt => OkxEpochParser.ParseEpochMilliseconds(UpdatedTimeRaw) ?? OkxEpochParser.ParseEpochMilliseconds(CreatedTimeRaw);
    }

    private sealed class OkxPosition
    {
        [JsonPropertyName("instId")] public string? InstrumentId { get; set; }
        /// <summary>
        /// Signed in net mode; in hedge mode the short leg is made negative by ReconcileAsync using
        /// posSide.
        /// </summary>
        [JsonPropertyName("pos")] public decimal Position { get; set; }
        [JsonPropertyName("posSide")] public string? PositionSide { get; set; }
        [JsonPropertyName("avgPx")] public decimal AveragePrice { get; set; }
    }
}
