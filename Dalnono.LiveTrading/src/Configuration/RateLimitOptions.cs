namespace Dalnono.LiveTrading.Configuration;

/// <summary>
/// Configuration container for per-exchange request throttling.
/// </summary>
public sealed class RateLimitOptions
{
    /// <summary>
    /// Custom rate-limit rules.
    /// </summary>
    public List<RateLimitRule> Rules { get; set; } = [];

    /// <summary>
    /// Whether to apply built-in default rules for known exchanges
    /// in addition to <see cref="Rules"/>. Default <c>true</c>.
    /// </summary>
    public bool UseDefaultRules { get; set; } = true;

    /// <summary>
    /// Maximum backoff interval applied when a request hits a rate limit.
    /// Default <c>60 seconds</c>.
    /// </summary>
    public TimeSpan MaxBackoff { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Duration for which a per-exchange circuit breaker stays open after repeated
    /// errors or rate-limit hits. Default <c>30 seconds</c>.
    /// </summary>
    public TimeSpan CircuitBreakerDuration { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Number of consecutive non-rate-limit errors before the circuit breaker opens.
    /// Default <c>5</c>.
    /// </summary>
    public int CircuitBreakerFailureThreshold { get; set; } = 5;

    /// <summary>
    /// Number of consecutive rate-limit hits before the circuit
    /// breaker opens. Default <c>3</c>.
    /// </summary>
    public int CircuitBreakerRateLimitThreshold { get; set; } = 3;
}

/// <summary>
/// Describes a single token-bucket rate-limit rule for one exchange/method/path combination.
/// </summary>
public sealed class RateLimitRule
{
    /// <summary>
    /// Exchange identifier (for example <c>Binance</c>, <c>OKX</c>).
    /// </summary>
    public string Exchange { get; set; } = string.Empty;

    /// <summary>
    /// HTTP method (for example <c>GET</c>, <c>POST</c>, <c>DELETE</c>).
    /// Default <c>*</c>.
    /// </summary>
    public string Method { get; set; } = "*";

    /// <summary>
    /// Path prefix or wildcard pattern. Default empty.
    /// </summary>
    public string PathPattern { get; set; } = string.Empty;

    /// <summary>
    /// Token weight consumed per request. Default <c>1</c>.
    /// </summary>
    public int Weight { get; set; } = 1;

    /// <summary>
    /// Maximum bucket capacity (peak burst). Default <c>10</c>.
    /// </summary>
    public int Burst { get; set; } = 10;

    /// <summary>
    /// Tokens refilled per second. Default <c>10</c>.
    /// </summary>
    public double RefillPerSecond { get; set; } = 10;
}
