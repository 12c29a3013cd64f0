namespace Dalnono.LiveTrading.Configuration;

/// <summary>
/// Configuration container for Dalnono live execution and exchange connectors.
/// </summary>
public sealed class LiveTradingExecutionOptions
{
    /// <summary>
    /// Active safety guardrails.
    /// </summary>
    public ExecutionSafetyOptions Safety { get; set; } = new();

    /// <summary>
    /// Raw Binance connector settings.
    /// </summary>
    public BinanceExecutionOptions Binance { get; set; } = new();

    /// <summary>
    /// Raw OKX connector settings.
    /// </summary>
    public OkxExecutionOptions Okx { get; set; } = new();

    /// <summary>
    /// Per-exchange rate-limit configuration.
    /// </summary>
    public RateLimitOptions RateLimit { get; set; } = new();
}
