/*
 * Data-transfer types that System.Text.Json fills from the Binance exchangeInfo and OKX spot
 * instruments JSON responses. Each property is bound to its JSON key through JsonPropertyName, and
 * all properties are nullable, so any key missing from the payload stays null. Step, size and
 * price limits are kept as strings.
 */
using System.Text.Json.Serialization;

namespace Dalnono.LiveTrading.Execution;

// ────────────────────────────────────────────────────────────────
// Binance exchangeInfo response DTOs
// ────────────────────────────────────────────────────────────────

internal sealed class BinanceExchangeInfoResponse
{
    [JsonPropertyName("symbols")]
    public List<BinanceSymbolInfo>? Symbols { get; set; }
}

internal sealed class BinanceSymbolInfo
{
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("filters")]
    public List<BinanceFilter>? Filters { get; set; }
}

/// <summary>
/// One class covers every filter type, so fields absent from a given filter's JSON stay null.
/// </summary>
internal sealed class BinanceFilter
{
    [JsonPropertyName("filterType")]
    public string? FilterType { get; set; }

    /// <summary>
    /// Held as text, so converting it to a number is left to the caller.
    /// </summary>
    [JsonPropertyName("stepSize")]
    public string? StepSize { get; set; }

    [JsonPropertyName("minQty")]
    public string? MinQty { get; set; }

    [JsonPropertyName("tickSize")]
    public string? TickSize { get; set; }

    [JsonPropertyName("minPrice")]
    public string? MinPrice { get; set; }
}

// ────────────────────────────────────────────────────────────────
// OKX instruments response DTOs
// ────────────────────────────────────────────────────────────────

internal sealed class OkxInstrumentSpotResponse
{
    [JsonPropertyName("data")]
    public List<OkxInstrumentSpotItem>? Data { get; set; }
}

internal sealed class OkxInstrumentSpotItem
{
    [JsonPropertyName("instId")]
    public string? InstId { get; set; }

    /// <summary>
    /// Bound from the short key "lotSz" under a longer property name.
    /// </summary>
    [JsonPropertyName("lotSz")]
    public string? LotSize { get; set; }

    [JsonPropertyName("minSz")]
    public string? MinSize { get; set; }

    [JsonPropertyName("tickSz")]
    public string? TickSize { get; set; }
}
