/*
 * Plain data shapes for OKX v5 order, balance, account-config, position and server-time payloads,
 * bound to JSON field names through System.Text.Json attributes. Timestamps are kept as the raw
 * strings the exchange sends. The JsonIgnore properties turn those strings into DateTimeOffset
 * values through OkxEpochParser each time they are read, so they are never written to or read from
 * JSON themselves.
 */
using System.Text.Json.Serialization;

namespace Dalnono.LiveTrading.Execution;

internal sealed class OkxOrderResponseItem
{
    [JsonPropertyName("ordId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("sMsg")]
    public string? Message { get; set; }
}

internal sealed class OkxOrderDetailItem
{
    [JsonPropertyName("ordId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("state")]
    public string? State { get; set; }

    [JsonPropertyName("accFillSz")]
    public decimal AccumulatedFillQuantity { get; set; }

    [JsonPropertyName("avgPx")]
    public decimal AverageFillPrice { get; set; }

    [JsonPropertyName("fee")]
    public decimal Fee { get; set; }

    [JsonPropertyName("fillFee")]
    public decimal FillFee { get; set; }

    [JsonPropertyName("fillTime")]
    public string? FillTimeRaw { get; set; }

    [JsonPropertyName("uTime")]
    public string? UpdatedTimeRaw { get; set; }

    [JsonPropertyName("cTime")]
    public string? CreatedTimeRaw { get; set; }

    [JsonPropertyName("sMsg")]
    public string? Message { get; set; }

    [JsonIgnore]
    public DateTimeOffset? FillTimestamp => OkxEpochParser.ParseEpochMilliseconds(FillTimeRaw);
    
    [JsonIgnore]
    public DateTimeOffset? UpdatedAt => OkxEpochParser.ParseEpochMilliseconds(UpdatedTimeRaw) ?? OkxEpochParser.ParseEpochMilliseconds(CreatedTimeRaw);
}

internal sealed class OkxBalanceResponseAccount
{
    [JsonPropertyName("details")]
    public List<OkxBalanceDetail> Details { get; set; }
}

internal sealed class OkxBalanceDetail
{
    [JsonPropertyName("ccy")]
    public string? Currency { get; set; }

    [JsonPropertyName("cashBal")]
    public decimal CashBalance { get; set; }

    [JsonPropertyName("eq")]
    public decimal AccountEquity { get; set; }
}

internal sealed class OkxAccountConfigItem
{
    [JsonPropertyName("posMode")]
    public string? PositionMode { get; set; }
}

internal sealed class OkxPositionItem
{
    [JsonPropertyName("instId")]
    public string? InstrumentId { get; set; }

    [JsonPropertyName("pos")]
    public decimal PositionQuantity { get; set; }

    [JsonPropertyName("avgPx")]
    public decimal AveragePrice { get; set; }
}

internal sealed class OkxTimeResponse
{
    [JsonPropertyName("data")]
    public List<OkxTimeItem> Data { get; set; }
}

internal sealed class OkxTimeItem
{
    /// <summary>Unix epoch stamp in milliseconds, serialised as a JSON string by OKX.</summary>
    [JsonPropertyName("ts")]
    public string? Timestamp { get; set; }
}

internal static class OkxEpochParser
{
    /// <summary>
    /// Parses OKX v5 millisecond epoch strings into a <see cref="DateTimeOffset"/>.
    /// </summary>
    public static DateTimeOffset? ParseEpochMilliseconds(string? value)
    {
        // TryParse fails on null, empty or non-integer text. Zero and negative values are rejected
        // as well, so "0" means no time rather than the Unix epoch.
        if (!long.TryParse(value, out var milliseconds) || milliseconds <= 0)
        {
            return null;
        }

        // Positive values past the DateTimeOffset range make FromUnixTimeMilliseconds throw
        // ArgumentOutOfRangeException instead of returning null.
        return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
    }
}
