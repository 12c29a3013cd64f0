namespace Dalnono.LiveTrading.Configuration;

/// <summary>
/// Raw API settings for the OKX connector.
/// </summary>
public sealed class OkxExecutionOptions
{
    /// <summary>
    /// OKX REST base URL. Defaults to the production endpoint.
    /// </summary>
    public string BaseUrl { get; set; } = "https://www.okx.com";

    /// <summary>
    /// OKX public WebSocket stream URL for the live (production) environment.
    /// Defaults to <c>wss://ws.okx.com:8443/ws/v5/public</c>.
    /// </summary>
    public string PublicWebSocketUrl { get; set; } = "wss://ws.okx.com:8443/ws/v5/public";

    /// <summary>
    /// OKX private WebSocket stream URL for the live (production) environment.
    /// Defaults to <c>wss://ws.okx.com:8443/ws/v5/private</c>.
    /// </summary>
    public string PrivateWebSocketUrl { get; set; } = "wss://ws.okx.com:8443/ws/v5/private";

    /// <summary>
    /// OKX public WebSocket stream URL for the demo trading environment.
    /// Defaults to <c>wss://wspap.okx.com:8443/ws/v5/public?brokerId=9999</c>.
    /// </summary>
    public string DemoPublicWebSocketUrl { get; set; } = "wss://wspap.okx.com:8443/ws/v5/public?brokerId=9999";

    /// <summary>
    /// OKX private WebSocket stream URL for the demo trading environment.
    /// Defaults to <c>wss://wspap.okx.com:8443/ws/v5/private?brokerId=9999</c>.
    /// </summary>
    public string DemoPrivateWebSocketUrl { get; set; } = "wss://wspap.okx.com:8443/ws/v5/private?brokerId=9999";

    /// <summary>
    /// OKX business WebSocket stream URL for the production environment.
    /// Defaults to <c>wss://ws.okx.com:8443/ws/v5/business</c> and is used for candle subscriptions.
    /// </summary>
    public string BusinessWebSocketUrl { get; set; } = "wss://ws.okx.com:8443/ws/v5/business";

    /// <summary>
    /// OKX business WebSocket stream URL for the demo trading environment.
    /// Defaults to <c>wss://ws.okx.com:8443/ws/v5/business</c>.
    /// </summary>
    public string DemoBusinessWebSocketUrl { get; set; } = "wss://ws.okx.com:8443/ws/v5/business";

    /// <summary>
    /// OKX API key used as <c>OK-ACCESS-KEY</c>. Never logged.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// OKX API secret used to compute <c>OK-ACCESS-SIGN</c>. Never logged.
    /// </summary>
    public string ApiSecret { get; set; } = string.Empty;

    /// <summary>
    /// OKX API passphrase used as <c>OK-ACCESS-PASSPHRASE</c>. Never logged.
    /// </summary>
    public string Passphrase { get; set; } = string.Empty;

    /// <summary>
    /// Whether WebSocket connections target the OKX demo trading environment
    /// by default.
    /// </summary>
    public bool UseDemoTrading { get; set; }

    /// <summary>
    /// Per-request timeout for the dedicated <c>HttpClient</c> of this connector.
    /// <c>null</c> preserves the base <c>HttpClient</c> default.
    /// </summary>
    public TimeSpan? RequestTimeout { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Interval between automatic local clock-skew recalibrations against
    /// OKX server time. Default <c>5 minutes</c>.
    /// </summary>
    public TimeSpan TimeSyncInterval { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Whether to perform an initial OKX clock-skew recalibration on startup.
    /// Default <c>true</c>.
    /// </summary>
    public bool TimeSyncOnStartup { get; set; } = true;

    /// <summary>
    /// Maximum acceptable absolute clock skew between local UTC and OKX server time
    /// when a signed request is built. Default <c>1 second</c>.
    /// </summary>
    public TimeSpan MaxAllowedSkew { get; set; } = TimeSpan.FromSeconds(1);
}
