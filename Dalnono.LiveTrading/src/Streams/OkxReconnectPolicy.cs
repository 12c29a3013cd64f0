namespace Dalnono.LiveTrading.Streams;

/// <summary>
/// Reconnect timing for the OKX WebSockets: exponential backoff per consecutive failure, plus a
/// long pause once failures pile up, so a host that is down is not hammered.
/// </summary>
internal static class OkxReconnectPolicy
{
    private static readonly TimeSpan BaseDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CircuitBreakerPause = TimeSpan.FromSeconds(60);
    /// <summary>From this many consecutive failures on, every retry also waits the breaker pause.</summary>
    private const int CircuitBreakerThreshold = 5;

    /// <summary>The whole wait before the next attempt: backoff plus any breaker pause.</summary>
    public static TimeSpan GetReconnectDelay(int consecutiveFailures) =>
        GetBackoffDelay(consecutiveFailures) + GetCircuitBreakerPause(consecutiveFailures);

    /// <summary>1 s, 2 s, 4 s … doubling per failure, capped at 30 s.</summary>
    public static TimeSpan GetBackoffDelay(int consecutiveFailures)
    {
        var exponent = Math.Clamp(consecutiveFailures - 1, 0, 10);
        var delay = TimeSpan.FromTicks(BaseDelay.Ticks << exponent);
        return delay > MaxBackoff ? MaxBackoff : delay;
    }

    /// <summary>Zero below the threshold, so ordinary retries stay short.</summary>
    public static TimeSpan GetCircuitBreakerPause(int consecutiveFailures) =>
        consecutiveFailures >= CircuitBreakerThreshold ? CircuitBreakerPause : TimeSpan.Zero;
}
