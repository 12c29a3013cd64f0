/*
 * Holds the data shapes for checking exchange API keys. These are an OKX trade-permission result,
 * Binance account and key-restriction payloads that System.Text.Json maps from named JSON fields,
 * a Binance endpoint description, and the server-time reply.
 */
using System.Text.Json.Serialization;

namespace Dalnono.Host.LiveTrading;

internal sealed record OkxTradePermissionResult(
    bool IsValid,
    bool? HasTradePermission);

/// <summary>
/// Binance private API credential validation shapes.
/// </summary>
internal sealed class BinanceAccountInfo
{
    /// <summary>
    /// Nullable, so a reply without canTrade stays null rather than reading as false.
    /// </summary>
    [JsonPropertyName("canTrade")]
    public bool? CanTrade { get; set; }

    [JsonPropertyName("canWithdraw")]
    public bool CanWithdraw { get; set; }

    [JsonPropertyName("canDeposit")]
    public bool CanDeposit { get; set; }
}

internal sealed class BinanceApiRestrictions
{
    [JsonPropertyName("enableReading")]
    public bool EnableReading { get; set; }

    [JsonPropertyName("enableSpotAndMarginTrading")]
    public bool EnableSpotAndMarginTrading { get; set; }

    /// <summary>
    /// Nullable like CanTrade, so a missing enableFutures stays distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("enableFutures")]
    public bool? EnableFutures { get; set; }

    [JsonPropertyName("enableWithdrawals")]
    public bool EnableWithdrawals { get; set; }

    [JsonPropertyName("ipRestrict")]
    public bool IpRestrict { get; set; }
}

internal sealed record BinanceValidationEndpoint(
    string BaseUrl,
    string AccountPath,
    string TimePath,
    string Label);

internal sealed class BinanceTimeResponse
{
    [JsonPropertyName("serverTime")]
    public long? ServerTime { get; set; }
}
