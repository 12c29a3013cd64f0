/*
 * Checks whether an exchange API key pair works by making signed GET calls against Binance or OKX,
 * and turns the replies into a pass/fail outcome with per-market trading capabilities.
 * ValidateAsync picks the exchange. The Binance path probes the Spot and USD-M Futures account
 * endpoints, then the API-restrictions endpoint, and merges their trade flags. The OKX path reads
 * the account balance and then checks trade permission with a pending-orders query. Each signed
 * Binance call first fetches the exchange's server time for its timestamp, while OKX calls sign
 * the local clock. Exchange error text is sanitized and classified into reason codes and stages
 * before it reaches outcomes or logs.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;
using Microsoft.Extensions.Options;

namespace Dalnono.Host.LiveTrading;

/// <summary>
/// Keeps no per-call state in fields: every probe reads options and creates its own HTTP client, so
/// concurrent validations do not share request state.
/// </summary>
public sealed class ExchangeCredentialValidationService
{
    /// <summary>
    /// A new client is created for each validation or probe and its BaseAddress is set there, so
    /// the Binance and OKX paths never share a base address.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Read through CurrentValue at the start of each call, so a changed RecvWindow or base URL
    /// takes effect on the next validation without a restart.
    /// </summary>
    private readonly IOptionsMonitor<LiveTradingExecutionOptions> _options;
    private readonly ILogger<ExchangeCredentialValidationService> _logger;

    public ExchangeCredentialValidationService(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<LiveTradingExecutionOptions> options,
        ILogger<ExchangeCredentialValidationService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Matches the exchange name after trimming and lower-casing, so " Binance " and "OKX" both
    /// route. Any other name returns a failed outcome with reason code and stage "unknown" and no
    /// capabilities, without any network call. Once the token is cancelled, exceptions slip past
    /// every catch filter below and surface to the caller.
    /// </summary>
    public async ValueTask<ExchangeCredentialValidationOutcome> ValidateAsync(
        string exchange,
        LiveExecutionCredential credential,
        CancellationToken cancellationToken = default)
    {
        return exchange.Trim().ToLowerInvariant() switch
        {
            "binance" => await ValidateBinanceAsync(credential, cancellationToken),
            "okx" => await ValidateOkxAsync(credential, cancellationToken),
            _ => new ExchangeCredentialValidationOutcome(
                false,
                $"Unsupported exchange '{exchange}'.",
                DiscoveredCapabilities: null,
                ReasonCode: "unknown",
                Stage: "unknown")
        };
    }

    /// <summary>
    /// Builds one capability per market: Spot and USD-M come from live probes, and Coin-M is always
    /// unsupported. The credential passes if either probe reached its account endpoint, even when
    /// the other one failed. A failed result still carries the gathered capabilities and, as its
    /// cause, prefers the Spot error over the USD-M error.
    /// </summary>
    private async Task<ExchangeCredentialValidationOutcome> ValidateBinanceAsync(
        LiveExecutionCredential credential, CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue.Binance;
        // The environment is resolved from options together with the credential. It decides both
        // base URLs and whether the futures and restrictions probes run at all.
        var environment = BinanceEndpointResolver.ResolveEnvironment(options, credential);

        // Each of these is assigned by a probe result, a catch block or the Testnet branch before
        // it is read. An error stays null when its probe got a 2xx reply.
        MarketTypeCapability? spotCapability = null;
        MarketTypeCapability? umCapability = null;
        CredentialValidationErrorClassification? spotError = null;
        CredentialValidationErrorClassification? umError = null;
        // Holds one note per probe; joined with spaces, the notes become the outcome message
        // whether validation passes or fails.
        var capabilityNotes = new List<string>();

        // Probe Spot account endpoint
        try
        {
            // Pairs the signed account path with the matching server-time path on the Spot host.
            // The label names the environment and market in notes and log lines.
            var spotEndpoint = new BinanceValidationEndpoint(
                BinanceEndpointResolver.ResolveSpotRestBaseUrl(environment, options),
                "/api/v3/account",
                "/api/v3/time",
                $"Binance {BinanceEndpointResolver.FormatEnvironment(environment)} Spot");
            (spotCapability, spotError) = await ProbeBinanceEndpointAsync(spotEndpoint, credential, cancellationToken);
            // A probe that got an HTTP error reply returns normally with AccountReachable false
            // and its classification. Only thrown errors, such as connection failures or timeouts
            // not caused by the caller's token, reach the catch below.
            capabilityNotes.Add(spotCapability.AccountReachable
                ? $"{spotEndpoint.Label}: reachable"
                : $"{spotEndpoint.Label}: not reachable");
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The exception is classified so its reason code and stage can feed the failure
            // outcome if USD-M also fails.
            spotError = CredentialValidationErrorClassifier.ClassifyException(ex);
            _logger.LogWarning(ex,
                "Binance Spot capability probe failed for credential {Id}. ReasonCode={ReasonCode} Stage={Stage}.",
                credential.CredentialId, spotError.ReasonCode, spotError.Stage);
            // All three flags false marks Spot as unusable, while the note keeps the failing stage
            // for display.
            spotCapability = new MarketTypeCapability(
                false, false, false, $"Network failure ({spotError.Stage}).");
            capabilityNotes.Add($"Spot probe: network failure ({spotError.Stage}).");
        }

        // Probe USD-M Futures everywhere except the Spot Testnet, which has no futures endpoint.
        if (environment != ExchangeEnvironment.Testnet)
        {
            try
            {
                // Same probe as Spot, but against the futures host resolved for USD-M, with its
                // own account and time paths.
                var umEndpoint = new BinanceValidationEndpoint(
                    BinanceEndpointResolver.ResolveFuturesRestBaseUrl(environment, ExchangeMarketType.UsdmFutures, options),
                    "/fapi/v2/account",
                    "/fapi/v1/time",
                    $"Binance {BinanceEndpointResolver.FormatEnvironment(environment)} USD-M Futures");
                (umCapability, umError) = await ProbeBinanceEndpointAsync(umEndpoint, credential, cancellationToken);
                capabilityNotes.Add(umCapability.AccountReachable
                    ? $"{umEndpoint.Label}: reachable"
                    : $"{umEndpoint.Label}: not reachable");
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                umError = CredentialValidationErrorClassifier.ClassifyException(ex);
                _logger.LogWarning(ex,
                    "Binance UM capability probe failed for credential {Id}. ReasonCode={ReasonCode} Stage={Stage}.",
                    credential.CredentialId, umError.ReasonCode, umError.Stage);
                umCapability = new MarketTypeCapability(
                    false, false, false, $"Network failure ({umError.Stage}).");
                capabilityNotes.Add($"UM probe: network failure ({umError.Stage}).");
            }
        }
        else
        {
            // No request is made here, so umError stays null and a failed Testnet result can only
            // report the Spot error.
            umCapability = new MarketTypeCapability(
                false, false, false,
                "Dalnono does not currently support USD-M Futures on the Binance Spot Testnet. Use Demo for futures simulation.");
        }

        // Coin-M is reported as unsupported in every environment, without probing.
        var coinCapability = new MarketTypeCapability(
            false, false, false, "Coin-M futures is not supported yet.");

        // The fourth slot, which OKX uses for swaps, stays null on Binance.
        var capabilities = new CredentialCapabilities(
            spotCapability, umCapability, coinCapability, null);

        // Query Binance API restrictions for actual allowed trade types
        BinanceApiRestrictions? apiRestrictions = null;
        if (environment != ExchangeEnvironment.Testnet)
        {
            try
            {
                // The restrictions endpoint is called on the Spot host, even though its futures
                // flag is merged into the USD-M capability.
                var restrictionsBaseUrl = BinanceEndpointResolver.ResolveSpotRestBaseUrl(environment, options);
                apiRestrictions = await ProbeBinanceApiRestrictionsAsync(
                    restrictionsBaseUrl, credential, cancellationToken);
                if (apiRestrictions != null)
                {
                    // The Spot flag is a plain bool, while the futures flag is tri-state, so a
                    // missing futures flag is noted as unknown rather than denied.
                    capabilityNotes.Add($"API restrictions: {(apiRestrictions.EnableSpotAndMarginTrading ? "Spot trade OK" : "Spot trade denied")}, {(apiRestrictions.EnableFutures is true ? "Futures trade OK" : apiRestrictions.EnableFutures is false ? "Futures trade denied" : "Futures trade unknown")}");
                }
                else
                {
                    // A null return means an HTTP error or an unparsable body; the note is the
                    // same as for a thrown failure.
                    capabilityNotes.Add("API restrictions: not available (trade permissions from account endpoint)");
                }
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Logged only at information level because restrictions data is optional.
                // apiRestrictions stays null, so the merge leaves the account-level canTrade
                // values as they are.
                _logger.LogInformation(ex,
                    "Binance API restrictions endpoint not available for credential {Id} in {Env} environment.",
                    credential.CredentialId,
                    BinanceEndpointResolver.FormatEnvironment(environment));
                capabilityNotes.Add("API restrictions: not available (trade permissions from account endpoint)");
            }
        }
        else
        {
            // Testnet gets a fixed note and no restrictions call, so the merge receives null
            // restrictions.
            capabilityNotes.Add("API restrictions: not available on Testnet (trade permissions from account endpoint)");
        }

        // Merge API restrictions into capabilities: a denial from either the account endpoint
        // canTrade or the API restrictions flags wins; otherwise an explicit grant from either is used.
        capabilities = MergeApiRestrictions(capabilities, apiRestrictions);

        // Success needs only one reachable account endpoint. Trade permission is not part of this
        // test, so a key without trade rights still validates, with CanTrade false or null.
        var accountReachableAny = (spotCapability?.AccountReachable ?? false) || (umCapability?.AccountReachable ?? false);
        var message = string.Join(" ", capabilityNotes);

        if (accountReachableAny)
        {
            // A passing result carries the capabilities and the joined notes, but no Code, reason
            // code or stage.
            return new ExchangeCredentialValidationOutcome(
                true,
                message,
                DiscoveredCapabilities: capabilities,
                ReasonCode: null,
                Stage: null);
        }

        // Spot's error wins because the Spot probe runs in every environment. The unknown/unknown
        // pair is the fallback when neither error was set.
        var firstError = spotError ?? umError ?? new CredentialValidationErrorClassification("unknown", "unknown");
        // Converts the classification into the single Code string the outcome also carries,
        // alongside ReasonCode and Stage.
        var legacyCode = CredentialValidationErrorClassifier.ToLegacyCode("binance", firstError);
        return new ExchangeCredentialValidationOutcome(
            false,
            message,
            Code: legacyCode,
            DiscoveredCapabilities: capabilities,
            ReasonCode: firstError.ReasonCode,
            Stage: firstError.Stage);
    }

    /// <summary>
    /// Sends one signed GET to an account endpoint and reports reachability plus canTrade. HTTP
    /// error replies come back as a non-reachable capability with a classification. Transport
    /// exceptions are not caught here; they propagate to the caller's catch.
    /// </summary>
    private async Task<(MarketTypeCapability Capability, CredentialValidationErrorClassification? Error)> ProbeBinanceEndpointAsync(
        BinanceValidationEndpoint endpoint,
        LiveExecutionCredential credential,
        CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue.Binance;
        // Setting BaseAddress lets the relative time and account paths below resolve against this
        // endpoint's host.
        var client = _httpClientFactory.CreateClient();
        client.BaseAddress = new Uri(endpoint.BaseUrl);

        // The timestamp comes from the exchange clock when possible, so recvWindow is measured
        // against server time rather than the local clock.
        var timestamp = await ResolveBinanceTimestampAsync(client, endpoint.TimePath, cancellationToken);
        // Both numbers use the invariant culture so the text holds plain digits. The signature
        // covers this exact string, so the text sent must match the text signed character for
        // character.
        var query = $"timestamp={timestamp.ToString(CultureInfo.InvariantCulture)}&recvWindow={options.RecvWindow.ToString(CultureInfo.InvariantCulture)}";
        var signature = SignHex(query, credential.ApiSecret);
        // The signature is appended last and is not part of the signed text.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{endpoint.AccountPath}?{query}&signature={signature}");
        // The API key travels only in this header, never in the signed query.
        request.Headers.TryAddWithoutValidation("X-MBX-APIKEY", credential.ApiKey);
        using var response = await client.SendAsync(request, cancellationToken);
        // The body is read before the status check because both the error branch and the success
        // branch parse it.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            // A body that is not Binance error JSON yields null, so the message falls back to the
            // HTTP reason phrase and then to a fixed text.
            var errorBody = TryReadBinanceError(raw);
            var rawMessage = SanitizeExchangeError(errorBody?.Message ?? response.ReasonPhrase ?? "unknown error");

            var classification = CredentialValidationErrorClassifier.ClassifyBinanceError(
                errorBody?.Code,
                errorBody?.Message,
                response.StatusCode);

            _logger.LogWarning(
                "Binance credential probe rejected by exchange for credential {Id} on {Label}: HttpStatus={HttpStatus} ExchangeCode={ExchangeCode} ReasonCode={ReasonCode} Stage={Stage}.",
                credential.CredentialId,
                endpoint.Label,
                (int)response.StatusCode,
                errorBody?.Code,
                classification.ReasonCode,
                classification.Stage);

            // The sanitized, length-capped exchange message becomes the capability note, so it can
            // be shown without exposing signed parameters.
            return (new MarketTypeCapability(false, false, false, rawMessage), classification);
        }

        // Stays null, meaning unknown, when the body lacks canTrade or cannot be parsed; the merge
        // can still fill it from the restrictions flags.
        bool? canTrade = null;
        try
        {
            var info = JsonSerializer.Deserialize<BinanceAccountInfo>(raw);
            if (info?.CanTrade is not null)
                canTrade = info.CanTrade;
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to parse Binance account response for trade permission check on {Label}.", endpoint.Label);
        }
        // A parse failure does not fail the probe: the account answered with a 2xx status, so it
        // is still reported as reachable.
        return (new MarketTypeCapability(true, canTrade, true, null), null);
    }

    /// <summary>
    /// Fetches the key's restriction flags from the Spot host. Returns null on an HTTP error or an
    /// unparsable body, so the caller continues with the account-level results. Network exceptions
    /// still propagate to the caller's catch.
    /// </summary>
    private async Task<BinanceApiRestrictions?> ProbeBinanceApiRestrictionsAsync(
        string spotBaseUrl,
        LiveExecutionCredential credential,
        CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue.Binance;
        var client = _httpClientFactory.CreateClient();
        client.BaseAddress = new Uri(spotBaseUrl);

        var path = "/sapi/v1/account/apiRestrictions";
        // Uses the Spot time path because this request goes to the Spot host.
        var timestamp = await ResolveBinanceTimestampAsync(client, "/api/v3/time", cancellationToken);
        var query = $"timestamp={timestamp.ToString(CultureInfo.InvariantCulture)}&recvWindow={options.RecvWindow.ToString(CultureInfo.InvariantCulture)}";
        var signature = SignHex(query, credential.ApiSecret);
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{path}?{query}&signature={signature}");
        request.Headers.TryAddWithoutValidation("X-MBX-APIKEY", credential.ApiKey);

        using var response = await client.SendAsync(request, cancellationToken);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning(
                "Binance API restrictions probe failed for credential {Id}: HTTP {Code}.",
                credential.CredentialId, (int)response.StatusCode);
            return null; // Not critical — continue with capability probe results
        }

        try
        {
            return JsonSerializer.Deserialize<BinanceApiRestrictions>(raw);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to parse Binance API restrictions response for credential {Id}.", credential.CredentialId);
            return null;
        }
    }

    /// <summary>
    /// Merges API restrictions flags into the account-level capability detection.
    /// An explicit denial from either source wins; otherwise an explicit grant from either is used.
    /// </summary>
    internal static CredentialCapabilities MergeApiRestrictions(
        CredentialCapabilities capabilities,
        BinanceApiRestrictions? restrictions)
    {
        // With no restrictions data, the capabilities are returned unchanged, including any null
        // CanTrade values.
        if (restrictions is null)
            return capabilities;

        // Spot is combined with the Spot-and-margin flag, and a null Spot slot stays null. The
        // with expressions rebuild the records and change only CanTrade.
        var spot = capabilities.Spot;
        if (spot is not null)
        {
            capabilities = capabilities with
            {
                Spot = spot with
                {
                    CanTrade = MergeTradePermission(spot.CanTrade, restrictions.EnableSpotAndMarginTrading)
                }
            };
        }

        // USD-M is combined with the tri-state futures flag. Coin-M and the OKX swap slot are not
        // touched by the merge.
        var um = capabilities.UsdmFutures;
        if (um is not null)
        {
            capabilities = capabilities with
            {
                UsdmFutures = um with
                {
                    CanTrade = MergeTradePermission(um.CanTrade, restrictions.EnableFutures)
                }
            };
        }

        return capabilities;
    }

    /// <summary>
    /// Worked cases: account false with flag true gives false; account true with flag null gives
    /// true; account null with flag true gives true; account null with flag null gives null. A
    /// known value from either side survives, and only unknown on both sides stays unknown.
    /// </summary>
    private static bool? MergeTradePermission(bool? accountCanTrade, bool? apiRestrictionFlag)
    {
        // If either the account endpoint or the API restrictions explicitly deny trading, it's denied
        if (accountCanTrade is false || apiRestrictionFlag is false)
            return false;

        // If account endpoint says canTrade=true, trust it
        if (accountCanTrade == true)
            return true;

        // If API restriction says trading is enabled but account endpoint didn't say,
        // use API restriction
        return apiRestrictionFlag == true ? true : accountCanTrade;
    }

    /// <summary>
    /// Maps the credential's own market type to a single validation endpoint and uses the resolver
    /// overloads that take no options. Spot and USD-M get their account and time paths; Coin-M,
    /// Swap and any other type throw NotSupportedException.
    /// </summary>
    private static BinanceValidationEndpoint ResolveBinanceValidationEndpoint(
        ExchangeEnvironment environment,
        LiveExecutionCredential credential)
    {
        var environmentLabel = BinanceEndpointResolver.FormatEnvironment(environment);
        var marketLabel = FormatMarketTypeLabel(credential.MarketType);
        var label = $"Binance {environmentLabel} {marketLabel}";

        return credential.MarketType switch
        {
            ExchangeMarketType.Spot => new BinanceValidationEndpoint(
                BinanceEndpointResolver.ResolveSpotRestBaseUrl(environment),
                "/api/v3/account",
                "/api/v3/time",
                label),
            ExchangeMarketType.UsdmFutures => new BinanceValidationEndpoint(
                BinanceEndpointResolver.ResolveFuturesRestBaseUrl(environment, credential.MarketType),
                "/fapi/v2/account",
                "/fapi/v1/time",
                label),
            _ => throw new NotSupportedException(
                $"Binance credential validation does not support {environment} {credential.MarketType}.")
        };
    }

    /// <summary>
    /// Enum values without a listed label fall back to the enum name, so new market types still get
    /// a readable label.
    /// </summary>
    private static string FormatMarketTypeLabel(ExchangeMarketType marketType) => marketType switch
    {
        ExchangeMarketType.Spot => "Spot",
        ExchangeMarketType.UsdmFutures => "USD-M Futures",
        ExchangeMarketType.CoinmFutures => "COIN-M Futures",
        ExchangeMarketType.Swap => "Swap",
        _ => marketType.ToString()
    };

    /// <summary>
    /// Returns the exchange server time in Unix milliseconds. A null body, a null, zero or negative
    /// ServerTime, or any non-cancellation failure falls back to the local clock. The lifted
    /// comparison is false when response or ServerTime is null, which sends those cases to the
    /// fallback.
    /// </summary>
    private async Task<long> ResolveBinanceTimestampAsync(
        HttpClient client,
        string timePath,
        CancellationToken cancellationToken)
    {
        try
        {
            var response = await client.GetFromJsonAsync<BinanceTimeResponse>(timePath, cancellationToken);
            if (response?.ServerTime > 0)
                return response.ServerTime.Value;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex,"Binance server time lookup failed during credential validation.");
        }

        // Subtracting 1500 ms puts the fallback behind local now, so it stays behind a server
        // clock that trails the local one by up to that much.
        return DateTimeOffset.UtcNow.AddMilliseconds(-1500).ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Validates OKX with one signed balance call. A 2xx reply with code "0" passes, and a second
    /// call then decides whether the swap capability may trade. Transport failures, non-zero codes,
    /// non-2xx statuses and unparsable bodies each produce a failed outcome with a reason code and
    /// stage.
    /// </summary>
    private async Task<ExchangeCredentialValidationOutcome> ValidateOkxAsync(
        LiveExecutionCredential credential, CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue.Okx;
        var path = "/api/v5/account/balance";
        // Signs the local UTC clock, not a server time, formatted with milliseconds and a trailing
        // Z.
        var timestamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        // The prehash is timestamp, method and request path joined with no separators, for example
        // "<timestamp>GET/api/v5/account/balance"; a GET has no body to append.
        var signature = SignBase64($"{timestamp}GET{path}", credential.ApiSecret);

        // The trade-permission check reuses this client, and with it this BaseAddress.
        var client = _httpClientFactory.CreateClient();
        client.BaseAddress = new Uri(options.BaseUrl);
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.TryAddWithoutValidation("OK-ACCESS-KEY", credential.ApiKey);
        request.Headers.TryAddWithoutValidation("OK-ACCESS-SIGN", signature);
        request.Headers.TryAddWithoutValidation("OK-ACCESS-TIMESTAMP", timestamp);
        request.Headers.TryAddWithoutValidation("OK-ACCESS-PASSPHRASE", credential.Passphrase);
        // Demo credentials add the simulated-trading header. The signature is unchanged because
        // headers are not part of the prehash.
        if (credential.UseDemoTrading)
            request.Headers.TryAddWithoutValidation("x-simulated-trading", "1");

        // Declared outside the try so the using block below can dispose the response after the try
        // succeeds.
        HttpResponseMessage response;
        string raw;
        try
        {
            response = await client.SendAsync(request, cancellationToken);
            raw = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            var classification = CredentialValidationErrorClassifier.ClassifyException(ex);
            _logger.LogWarning(
                ex,"OKX balance request failed during credential validation for credential {Id}. ReasonCode={ReasonCode} Stage={Stage} ExceptionType={ExceptionType}.",
                credential.CredentialId,
                classification.ReasonCode,
                classification.Stage,
                ex.GetType().Name);
            // A timeout gets its own message, while any other network failure reports the stage
            // where it failed. This outcome carries no capabilities.
            var networkMessage = classification.ReasonCode == "timeout"
                ? "OKX validation failed: request to the exchange timed out."
                : $"OKX validation failed: network failure ({classification.Stage}).";
            return new ExchangeCredentialValidationOutcome(
                false, networkMessage,
                Code: CredentialValidationErrorClassifier.ToLegacyCode("okx", classification),
                ReasonCode: classification.ReasonCode,
                Stage: classification.Stage);
        }

        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    var payload = JsonSerializer.Deserialize<OkxValidationResponse>(raw);
                    // A 2xx status alone is not success: only envelope code "0" is. Any other code
                    // falls through to classification below.
                    if (payload?.Code == "0")
                    {
                        var tradeCheck = await VerifyOkxTradePermissionAsync(client, credential, cancellationToken);
                        // A null and a false permission both give canTrade false, so on this path
                        // the swap trade flag is always true or false, never unknown.
                        var canTrade = (tradeCheck.IsValid && tradeCheck.HasTradePermission == true) == true;
                        var capabilities = new CredentialCapabilities(
                            Spot: null, UsdmFutures: null, CoinmFutures: null,
                            OkxSwap: new MarketTypeCapability(true, canTrade, true, null));
                        var message = credential.UseDemoTrading ? "OKX demo account verified." : "OKX account verified.";
                        return new ExchangeCredentialValidationOutcome(true, message, DiscoveredCapabilities: capabilities);
                    }

                    // For a non-zero code with a 2xx status, the exchange's message is sanitized
                    // and capped, then used both in the outcome text and as the swap capability
                    // note.
                    var rawMessage = SanitizeExchangeError(payload?.Message ?? "unknown error");

                    var classification = CredentialValidationErrorClassifier.ClassifyOkxError(
                        payload?.Code,
                        payload?.Message,
                        response.StatusCode);

                    _logger.LogWarning(
                        "OKX credential validation rejected by exchange for credential {Id}: HttpStatus={HttpStatus} ExchangeCode={ExchangeCode} ReasonCode={ReasonCode} Stage={Stage}.",
                        credential.CredentialId,
                        (int)response.StatusCode,
                        payload?.Code,
                        classification.ReasonCode,
                        classification.Stage);

                    var failureCapabilities = new CredentialCapabilities(
                        Spot: null, UsdmFutures: null, CoinmFutures: null,
                        OkxSwap: new MarketTypeCapability(false, false, false, rawMessage));

                    return new ExchangeCredentialValidationOutcome(
                        false,
                        $"OKX validation failed: {rawMessage}",
                        Code: CredentialValidationErrorClassifier.ToLegacyCode("okx", classification),
                        DiscoveredCapabilities: failureCapabilities,
                        ReasonCode: classification.ReasonCode,
                        Stage: classification.Stage);
                }
                catch (JsonException ex)
                {
                    // Only a 2xx body that is not valid JSON lands here; it gets a fixed code
                    // instead of a classified one.
                    _logger.LogError(ex,"OKX balance response JSON parse failed during credential validation.");
                    return new ExchangeCredentialValidationOutcome(
                        false, "OKX validation failed: unexpected response format.",
                        Code: "credential_response_parse_error",
                        ReasonCode: "unknown",
                        Stage: "http");
                }
            }

            // For a non-2xx status the body is parsed tolerantly, so a non-JSON or empty body
            // leaves the code null and the message falls back to the reason phrase. No
            // capabilities are attached.
            var errorEnvelope = TryReadOkxResponse(raw);
            var responseMessage = errorEnvelope?.Message ?? response.ReasonPhrase ?? "unknown error";
            var sanitizedMessage = SanitizeExchangeError(responseMessage);

            var responseClassification = CredentialValidationErrorClassifier.ClassifyOkxError(
                errorEnvelope?.Code,
                errorEnvelope?.Message,
                response.StatusCode);

            _logger.LogWarning(
                "OKX credential validation failed for credential {Id}: HttpStatus={HttpStatus} ExchangeCode={ExchangeCode} ReasonCode={ReasonCode} Stage={Stage}.",
                credential.CredentialId,
                (int)response.StatusCode,
                errorEnvelope?.Code,
                responseClassification.ReasonCode,
                responseClassification.Stage);

            return new ExchangeCredentialValidationOutcome(
                false,
                $"OKX validation failed: {sanitizedMessage}",
                Code: CredentialValidationErrorClassifier.ToLegacyCode("okx", responseClassification),
                ReasonCode: responseClassification.ReasonCode,
                Stage: responseClassification.Stage);
        }
    }

    /// <summary>
    /// HMAC-SHA256 over the UTF-8 payload, keyed with the UTF-8 secret. It returns 64 lowercase hex
    /// characters, the form placed in the Binance signature parameter.
    /// </summary>
    private static string SignHex(string payload, string secret)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }

    /// <summary>
    /// Same HMAC-SHA256 as SignHex, but Base64-encoded (44 characters), the form sent in the OKX
    /// signature header.
    /// </summary>
    private static string SignBase64(string payload, string secret)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// At the first match of each marker, cuts the text, keeps the marker and appends ***, so
    /// whatever followed the marker is dropped. The result is then capped at 240 characters.
    /// Matching ignores case, but the marker is re-inserted in its listed casing: "bad
    /// SIGNATURE=ab12 rest" becomes "bad signature=***".
    /// </summary>
    private static string SanitizeExchangeError(string value)
    {
        var sanitized = value;
        foreach (var marker in new[] { "signature=", "apiKey=", "api_key=", "X-MBX-APIKEY=" })
        {
            var index = sanitized.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
                sanitized = sanitized[..index] + marker + "***";
        }

        return sanitized.Length <= 240 ? sanitized : sanitized[..240];
    }

    /// <summary>
    /// Any exception, not only a JSON error, yields null, so callers fall back to the HTTP reason
    /// phrase.
    /// </summary>
    private static BinanceValidationError? TryReadBinanceError(string raw)
    {
        try { return JsonSerializer.Deserialize<BinanceValidationError>(raw); }
        catch { return null; }
    }

    /// <summary>
    /// Same tolerant parse for OKX envelopes: an empty or non-JSON body gives null instead of
    /// throwing.
    /// </summary>
    private static OkxValidationResponse? TryReadOkxResponse(string raw)
    {
        try { return JsonSerializer.Deserialize<OkxValidationResponse>(raw); }
        catch { return null; }
    }

    /// <summary>
    /// Tests trade access by listing at most one pending SWAP order; the query string is part of
    /// the signed path. Every return marks the check as completed. The permission is true for code
    /// "0" or "50029", false for "50120", and null otherwise, so this check alone cannot fail
    /// validation.
    /// </summary>
    private async Task<OkxTradePermissionResult> VerifyOkxTradePermissionAsync(
        HttpClient client,
        LiveExecutionCredential credential,
        CancellationToken cancellationToken)
    {
        var path = "/api/v5/trade/orders-pending?instType=SWAP&limit=1";
        // A new timestamp and signature are needed because the prehash includes this request's own
        // path and time.
        var timestamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        var signature = SignBase64($"{timestamp}GET{path}", credential.ApiSecret);

        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.TryAddWithoutValidation("OK-ACCESS-KEY", credential.ApiKey);
        request.Headers.TryAddWithoutValidation("OK-ACCESS-SIGN", signature);
        request.Headers.TryAddWithoutValidation("OK-ACCESS-TIMESTAMP", timestamp);
        request.Headers.TryAddWithoutValidation("OK-ACCESS-PASSPHRASE", credential.Passphrase);
        if (credential.UseDemoTrading)
            request.Headers.TryAddWithoutValidation("x-simulated-trading", "1");

        string raw;
        try
        {
            // The response is disposed inside the try once its body is read; only the raw text is
            // used afterwards.
            using var response = await client.SendAsync(request, cancellationToken);
            raw = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            var classification = CredentialValidationErrorClassifier.ClassifyException(ex);
            _logger.LogWarning(ex,
                "OKX trade permission check request failed for credential {Id}. ReasonCode={ReasonCode} Stage={Stage}. Trade permission is unconfirmed.",
                credential.CredentialId,
                classification.ReasonCode,
                classification.Stage);
            // A network failure leaves the permission unknown instead of failing the credential;
            // the caller then reports canTrade as false.
            return new OkxTradePermissionResult(true, null);
        }

        try
        {
            var result = JsonSerializer.Deserialize<OkxValidationResponse>(raw);
            if (result?.Code == "0")
                return new OkxTradePermissionResult(true, true);

            if (result?.Code == "50029")
                return new OkxTradePermissionResult(true, true);

            if (result?.Code == "50120")
                return new OkxTradePermissionResult(true, false);

            _logger.LogWarning(
                "OKX trade permission check returned unexpected code={Code} msg={Message}. Trade permission is unconfirmed but the credential may still work.",
                result?.Code, result?.Message);
            return new OkxTradePermissionResult(true, null);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex,
                "OKX trade permission check response could not be parsed. Raw: {Raw}",
                raw[..Math.Min(raw.Length, 256)]);
            return new OkxTradePermissionResult(true, null);
        }
    }
}
