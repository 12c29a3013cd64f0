namespace Dalnono.LiveTrading.Configuration;

/// <summary>
/// Raw REST settings for the Binance connector.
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
        => UseTestnet
            ? "https://testnet.binance.vision"
            : BaseUrl;

    /// <summary>
    /// Effective Binance USD-M Futures base URL after applying environment routing.
    /// </summary>
    public string EffectiveFuturesBaseUrl
        => UseTestnet
            ? "https://testnet.binancefuture.com"
            : FuturesBaseUrl;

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
    /// Spot public market-data REST base URL. Defaults to Binance's public-data
    /// endpoint, which is reachable without trading permissions.
    /// </summary>
    public string SpotPublicRestBaseUrl { get; set; } = "https://data-api.binance.vision";

    /// <summary>
    /// Spot private REST base URL. Separated from
    /// <see cref="SpotPublicRestBaseUrl"/> to reserve a future split where account
    /// reads and order intents may move to a stricter endpoint. Defaults to the
    /// current signed Spot API host.
    /// </summary>
    public string SpotPrivateRestBaseUrl { get; set; } = "https://api.binance.com";

    /// <summary>
    /// Spot Market Stream WebSocket base URL used for market-data routes such as
    /// book ticker and trades. Defaults to Binance's public market-data
    /// host which does not require trading permissions.
    /// </summary>
    public string SpotPublicWsBaseUrl { get; set; } = "wss://data-stream.binance.vision:443";

    /// <summary>
    /// Spot private WebSocket base URL. Keep distinct from the public market-data host.
    /// </summary>
    public string SpotPrivateWsBaseUrl { get; set; } = "wss://stream.binance.com:9443";

    /// <summary>
    /// USD-M Futures public market-data REST base URL.
    /// </summary>
    public string UsdmPublicRestBaseUrl { get; set; } = "https://fapi.binance.com";

    /// <summary>
    /// USD-M Futures private REST base URL.
    /// </summary>
    public string UsdmPrivateRestBaseUrl { get; set; } = "https://fapi.binance.com";

    /// <summary>
    /// USD-M Futures public market-data WebSocket base URL.
    /// </summary>
    public string UsdmPublicWsBaseUrl { get; set; } = "wss://fstream.binance.com";

    /// <summary>
    /// USD-M Futures private/trading WebSocket base URL.
    /// </summary>
    public string UsdmPrivateWsBaseUrl { get; set; } = "wss://fstream.binance.com";

    /// <summary>
    /// COIN-M Futures public market-data REST base URL.
    /// </summary>
    public string CoinmPublicRestBaseUrl { get; set; } = "https://dapi.binance.com";

    /// <summary>
    /// COIN-M Futures private REST base URL.
    /// </summary>
    public string CoinmPrivateRestBaseUrl { get; set; } = "https://dapi.binance.com";

    /// <summary>
    /// COIN-M Futures public market-data WebSocket base URL.
    /// </summary>
    public string CoinmPublicWsBaseUrl { get; set; } = "wss://dstream.binance.com";

    /// <summary>
    /// COIN-M Futures private/trading WebSocket base URL.
    /// </summary>
    public string CoinmPrivateWsBaseUrl { get; set; } = "wss://dstream.binance.com";

    /// <summary>
    /// Per-request timeout for the dedicated <c>HttpClient</c> of this connector.
    /// <c>null</c> preserves the <c>HttpClient</c> default. Default <c>15 seconds</c>.
    /// </summary>
    public TimeSpan? RequestTimeout { get; set; } = TimeSpan.FromSeconds(15);
}
