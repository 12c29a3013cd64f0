namespace Dalnono.LiveTrading.Configuration;

/// <summary>
/// Raw REST settings for the Binance connector. The per-market URL fields are unset by default;
/// BinanceEndpointResolver then uses the environment's Binance host, and a set field wins for every
/// environment (e.g. to point all traffic at a local stand-in).
/// </summary>
public sealed class BinanceExecutionOptions
{
    /// <summary>
    /// Whether Dalnono should target Binance Testnet infrastructure.
    /// When enabled, <see cref="EffectiveBaseUrl"/> is routed to
    /// <c>https://testnet.binance.vision</c> instead of <see cref="BaseUrl"/>.
    /// </summary>
    public bool UseTestnet { get; set; }

    /// <summary>
    /// Effective Binance Spot REST base URL after applying environment routing.
    /// </summary>
    public string EffectiveBaseUrl
        => SpotPrivateRestBaseUrl
            ?? (UseTestnet
            ? "https://testnet.binance.vision"
            : BaseUrl);

    /// <summary>
    /// Effective Binance USD-M Futures base URL after applying environment routing.
    /// </summary>
    public string EffectiveFuturesBaseUrl
        => UsdmPublicRestBaseUrl
            ?? (UseTestnet
            ? "https://testnet.binancefuture.com"
            : FuturesBaseUrl);

    /// <summary>
    /// Binance Spot base URL. Used directly for Spot calls when
    /// <see cref="UseTestnet"/> is not enabled.
    /// Default <c>https://api.binance.com</c>.
    /// </summary>
    public string BaseUrl { get; set; } = "https://api.binance.com";

    /// <summary>
    /// Binance USD-M Futures base URL.
    /// Default <c>https://fapi.binance.com</c>.
    /// </summary>
    public string FuturesBaseUrl { get; set; } = "https://fapi.binance.com";

    /// <summary>
    /// Binance API key used as <c>X-MBX-APIKEY</c> on signed requests. Never logged.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Binance API secret used to compute the HMAC-SHA256 signature. Never logged.
    /// </summary>
    public string ApiSecret { get; set; } = string.Empty;

    /// <summary>
    /// Maximum accepted timestamp drift in milliseconds for signed requests.
    /// Default <c>5000</c> ms matches Binance's recommended window.
    /// </summary>
    public long RecvWindow { get; set; } = 5000;

    /// <summary>
    /// Spot public market-data REST base URL. Unset means Binance's public-data
    /// endpoint, which is reachable without trading permissions.
    /// </summary>
    public string? SpotPublicRestBaseUrl { get; set; }

    /// <summary>
    /// Spot private REST base URL. Separated from
    /// <see cref="SpotPublicRestBaseUrl"/> to reserve a future split where account
    /// reads and order intents may move to a stricter endpoint. Unset means the
    /// current signed Spot API host.
    /// </summary>
    public string? SpotPrivateRestBaseUrl { get; set; }

    /// <summary>
    /// Spot Market Stream WebSocket base URL used for market-data routes such as
    /// book ticker and trades. Unset means Binance's public market-data
    /// host which does not require trading permissions.
    /// </summary>
    public string? SpotPublicWsBaseUrl { get; set; }

    /// <summary>
    /// Spot private WebSocket base URL, without the /ws path. Keep distinct from the public
    /// market-data host.
    /// </summary>
    public string? SpotPrivateWsBaseUrl { get; set; }

    /// <summary>
    /// USD-M Futures public market-data REST base URL.
    /// </summary>
    public string? UsdmPublicRestBaseUrl { get; set; }

    /// <summary>
    /// USD-M Futures private REST base URL.
    /// </summary>
    public string? UsdmPrivateRestBaseUrl { get; set; }

    /// <summary>
    /// USD-M Futures public market-data WebSocket base URL.
    /// </summary>
    public string? UsdmPublicWsBaseUrl { get; set; }

    /// <summary>
    /// USD-M Futures private/trading WebSocket base URL.
    /// </summary>
    public string? UsdmPrivateWsBaseUrl { get; set; }

    /// <summary>
    /// COIN-M Futures public market-data REST base URL.
    /// </summary>
    public string? CoinmPublicRestBaseUrl { get; set; }

    /// <summary>
    /// COIN-M Futures private REST base URL.
    /// </summary>
    public string? CoinmPrivateRestBaseUrl { get; set; }

    /// <summary>
    /// COIN-M Futures public market-data WebSocket base URL.
    /// </summary>
    public string? CoinmPublicWsBaseUrl { get; set; }

    /// <summary>
    /// COIN-M Futures private/trading WebSocket base URL.
    /// </summary>
    public string? CoinmPrivateWsBaseUrl { get; set; }

    /// <summary>
    /// Per-request timeout for the dedicated <c>HttpClient</c> of this connector.
    /// <c>null</c> preserves the <c>HttpClient</c> default. Default <c>15 seconds</c>.
    /// </summary>
    public TimeSpan? RequestTimeout { get; set; } = TimeSpan.FromSeconds(15);
}
