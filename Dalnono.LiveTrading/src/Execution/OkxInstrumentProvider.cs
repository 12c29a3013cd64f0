/*
 * Looks up OKX swap contract parameters through the public instruments endpoint and converts order
 * sizes between base-asset units and contract counts. GetSwapSpecAsync sends the request through
 * the shared ExchangeRestClient and checks the reply. It then proves the spec usable with one
 * sample base-to-contract conversion before caching it per instrument id. ConvertBaseToContracts
 * floors to the lot step and enforces the minimum size via NormalizeContractQuantity;
 * ConvertContractsToBase reverses the math without rounding. Both choose their formula by matching
 * the contract currency against the base or quote asset that ExchangeSpotAssetResolver derives
 * from the symbol.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json.Serialization;
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading.Execution;

/// <summary>
/// Contract parameters of one swap instrument: ContractValue is units of ContractValueCurrency per
/// contract, while LotSize and MinimumSize are counted in contracts.
/// </summary>
internal sealed record OkxSwapInstrumentSpec(
    string InstrumentId,
    decimal ContractValue,
    string ContractValueCurrency,
    decimal LotSize,
    decimal MinimumSize);

internal sealed class OkxInstrumentProvider : IOkxInstrumentProvider
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ExchangeRestClient _restClient;
    /// <summary>
    /// Keyed by instrument id ignoring case and never evicted. Two callers missing at the same time
    /// both fetch, and the later write replaces the earlier one.
    /// </summary>
    private readonly ConcurrentDictionary<string, OkxSwapInstrumentSpec> _cache = new(StringComparer.OrdinalIgnoreCase);

    public OkxInstrumentProvider(
        IHttpClientFactory httpClientFactory,
        ExchangeRestClient restClient)
    {
        _httpClientFactory = httpClientFactory;
        _restClient = restClient;
    }

    /// <summary>
    /// A cache hit returns at once, so baseUrl, symbol and referencePrice only matter on the first
    /// lookup of an instrument id.
    /// </summary>
    public async Task<OkxSwapInstrumentSpec> GetSwapSpecAsync(
        string baseUrl,
        string instrumentId,
        string symbol,
        decimal referencePrice,
        CancellationToken cancellationToken = default)
    {
        if (_cache.TryGetValue(instrumentId, out var cached))
        {
            return cached;
        }

        var client = _httpClientFactory.CreateClient();
        client.BaseAddress = new Uri(baseUrl);
        var path = $"/api/v5/public/instruments?instType=SWAP&instId={Uri.EscapeDataString(instrumentId)}";

        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        var httpResult = await _restClient.SendAsync(
            "okx",
            client,
            request,
            symbol,
            null,
            false,
            cancellationToken);

        OkxInstrumentResponse? payload;
        // Parsing runs before the status check, so a non-JSON error body becomes an
        // ExchangeFatalException carrying that body. An ExchangeException raised while parsing
        // passes through unchanged.
        try
        {
            payload = httpResult.Deserialize<OkxInstrumentResponse>();
        }
        catch (ExchangeException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new ExchangeFatalException(
                null,
                httpResult.Body,
                $"OKX swap instrument lookup returned unexpected response for {instrumentId}.",
                ex);
        }

        // OKX marks success with code "0". A non-success HTTP status, a null payload, any other
        // code or an empty data list all fail here, and the exchange's msg is preferred over the
        // raw body.
        if (!httpResult.IsSuccessStatusCode || payload?.Code != "0" || (payload.Data?.Count ?? 0) == 0)
        {
            var message = payload?.Message ?? httpResult.Body;
            throw new ExchangeFatalException(
                payload?.Code,
                message,
                $"OKX swap instrument lookup failed for {instrumentId}: {message}");
        }

        // A missing ctValCcy stays null here and makes the sample conversion below fail as an
        // unsupported currency.
        var item = payload.Data![0];
        var spec = new OkxSwapInstrumentSpec(
            instrumentId,
            item.ContractValue,
            item.ContractValueCurrency!,
            item.LotSize,
            item.MinimumSize);

        // Guards the divisions by ContractValue in ConvertBaseToContracts.
        if (spec.ContractValue <= 0m)
        {
            throw new InvalidOperationException($"OKX swap instrument {instrumentId} did not provide a valid contract value.");
        }

        // Sample size in base units, never below 1: twice the minimum size, or ten lot steps when
        // minSz is not positive. Example: minSz 0.01 and ctVal 0.01 give 0.0002, which Math.Max
        // raises to 1.
        var safeMinimumBase = Math.Max(
            1m,
            spec.MinimumSize > 0
                ? spec.MinimumSize * spec.ContractValue * 2m
                : spec.LotSize * spec.ContractValue * 10m);

        // The result is discarded. The call only makes a spec throw here, before caching, when its
        // currency matches neither side of the symbol or its sample rounds below the lot step or
        // minimum. A non-positive referencePrice becomes 1 for this check only.
        _ = ConvertBaseToContracts(
            safeMinimumBase,
            spec,
            symbol,
            referencePrice > 0 ? referencePrice : 1m);
        _cache[instrumentId] = spec;
        return spec;
    }

    /// <summary>
    /// When ctValCcy is the base asset, contracts = base / ctVal. When it is the quote asset, the
    /// base amount is first valued at referencePrice. Example: 0.5 base at price 2000 with ctVal 10
    /// in quote gives 1000 / 10 = 100 contracts.
    /// </summary>
    public decimal ConvertBaseToContracts(
        decimal baseQuantity,
        OkxSwapInstrumentSpec spec,
        string symbol,
        decimal referencePrice)
    {
        if (baseQuantity <= 0m)
        {
            throw new InvalidOperationException("Swap order quantity must be greater than zero.");
        }

        var (baseAsset, quoteAsset) = ExchangeSpotAssetResolver.Resolve(symbol);
        decimal rawContracts;

        if (string.Equals(spec.ContractValueCurrency, baseAsset, StringComparison.OrdinalIgnoreCase))
        {
            rawContracts = baseQuantity / spec.ContractValue;
        }
        else if (string.Equals(spec.ContractValueCurrency, quoteAsset, StringComparison.OrdinalIgnoreCase))
        {
            if (referencePrice <= 0m)
            {
                throw new InvalidOperationException(
                    $"Swap contract conversion for {spec.InstrumentId} requires a positive reference price.");
            }

            rawContracts = (baseQuantity * referencePrice) / spec.ContractValue;
        }
        else
        {
            throw new InvalidOperationException(
                $"Unsupported OKX swap contract currency '{spec.ContractValueCurrency}' for {spec.InstrumentId}.");
        }

        return NormalizeContractQuantity(rawContracts, spec);
    }

    /// <summary>
    /// Inverse of ConvertBaseToContracts with no rounding or minimum check, and negative counts
    /// keep their sign. Example: 100 contracts with ctVal 10 in quote at price 2000 give 1000 /
    /// 2000 = 0.5 base.
    /// </summary>
    public decimal ConvertContractsToBase(
        decimal contractQuantity,
        OkxSwapInstrumentSpec spec,
        string symbol,
        decimal price)
    {
        // Returning early means a zero count needs neither a valid price nor a supported currency.
        if (contractQuantity == 0m)
        {
            return 0m;
        }

        var (baseAsset, quoteAsset) = ExchangeSpotAssetResolver.Resolve(symbol);

        if (string.Equals(spec.ContractValueCurrency, baseAsset, StringComparison.OrdinalIgnoreCase))
        {
            return contractQuantity * spec.ContractValue;
        }

        if (string.Equals(spec.ContractValueCurrency, quoteAsset, StringComparison.OrdinalIgnoreCase))
        {
            if (price <= 0m)
            {
                throw new InvalidOperationException(
                    $"Swap contract conversion for {spec.InstrumentId} requires a positive price.");
            }

            return contractQuantity * spec.ContractValue / price;
        }

        throw new InvalidOperationException(
            $"Unsupported OKX swap contract currency '{spec.ContractValueCurrency}' for {spec.InstrumentId}.");
    }

    /// <summary>
    /// Floors to a whole multiple of lotSz, using 1 when lotSz is not positive, and then applies
    /// minSz. Example: raw 3.7 with lotSz 1 becomes 3, and minSz 5 would then reject it. A raw 0.4
    /// floors to 0 and fails the step check instead.
    /// </summary>
    private static decimal NormalizeContractQuantity(decimal rawContracts, OkxSwapInstrumentSpec spec)
    {
        if (rawContracts <= 0m)
        {
            throw new InvalidOperationException(
                $"Requested quantity is below the minimum tradable size for {spec.InstrumentId}. " +
                $"rawContracts={rawContracts:0.########} contract(s), " +
                $"ctVal={spec.ContractValue:0.########}, " +
                $"lotSz={spec.LotSize:0.########}, " +
                $"minSz={spec.MinimumSize:0.########}.");
        }

        var lotSize = spec.LotSize > 0m ? spec.LotSize : 1m;
        var normalized = Math.Floor(rawContracts / lotSize) * lotSize;

        if (normalized <= 0m)
        {
            throw new InvalidOperationException(
                $"Requested quantity is below the minimum contract step for {spec.InstrumentId}. " +
                $"Minimum step is {lotSize:0.########} contract(s). " +
                $"rawContracts={rawContracts:0.########}, " +
                $"ctVal={spec.ContractValue:0.########}, " +
                $"lotSz={spec.LotSize:0.########}, " +
                $"minSz={spec.MinimumSize:0.########}, " +
                $"normalized={normalized:0.########}.");
        }

        // A minSz of zero or less disables this check.
        if (spec.MinimumSize > 0m && normalized < spec.MinimumSize)
        {
            throw new InvalidOperationException(
                $"Requested quantity is below the minimum contract size for {spec.InstrumentId}. " +
                $"Minimum size is {spec.MinimumSize:0.########} contract(s). " +
                $"rawContracts={rawContracts:0.########}, " +
                $"ctVal={spec.ContractValue:0.########}, " +
                $"lotSz={spec.LotSize:0.########}, " +
                $"normalized={normalized:0.########}.");
        }

        return normalized;
    }
}

/// <summary>
/// Reply of the instruments endpoint: code "0" marks success, msg carries the error text, and data
/// holds the matching instruments.
/// </summary>
internal sealed class OkxInstrumentResponse
{
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("msg")]
    public string? Message { get; set; }

    [JsonPropertyName("data")]
    public List<OkxInstrumentItem>? Data { get; set; }
}

/// <summary>
/// Fields missing from the JSON leave the decimals at 0. GetSwapSpecAsync then rejects a zero
/// ctVal, NormalizeContractQuantity treats a zero lotSz as a step of 1, and a zero minSz means no
/// minimum.
/// </summary>
internal sealed class OkxInstrumentItem
{
    [JsonPropertyName("instId")]
    public string? InstrumentId { get; set; }

    [JsonPropertyName("ctVal")]
    public decimal ContractValue { get; set; }

    [JsonPropertyName("ctValCcy")]
    public string? ContractValueCurrency { get; set; }

    [JsonPropertyName("lotSz")]
    public decimal LotSize { get; set; }

    [JsonPropertyName("minSz")]
    public decimal MinimumSize { get; set; }
}
