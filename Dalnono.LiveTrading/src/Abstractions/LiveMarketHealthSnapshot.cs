/*
 * Holds an immutable snapshot of live market-data health: status, reason code, timing, trading
 * impact and the last recovery attempt. HealthyDefault represents the normal state, and Degraded
 * builds non-healthy snapshots with manual recovery allowed and the shared degraded impact list.
 * Position gating needs a healthy status and no "newEntriesPaused" impact. Init-only properties
 * add transport and candle diagnostics outside the positional constructor.
 */
using System.Linq;

namespace Dalnono.LiveTrading.Abstractions;

public sealed record LiveMarketHealthSnapshot(
    string Status,
    DateTimeOffset? LastMarketDataAt,
    double? DelaySeconds,
    DateTimeOffset DetectedAt,
    string ReasonCode,
    bool CanManualRecover,
    IReadOnlyList<string> TradingImpact,
    LiveMarketRecoveryRecord? LastRecovery)
{
    public const string StatusHealthy = "healthy";
    public const string StatusDelayed = "delayed";
    public const string StatusReconnecting = "reconnecting";
    public const string StatusUnavailable = "unavailable";

    public const string ReasonNone = "none";
    public const string ReasonLocalNetworkUnavailable = "localNetworkUnavailable";
    public const string ReasonExchangeEndpointUnreachable = "exchangeEndpointUnreachable";
    public const string ReasonExchangeRestUnavailable = "exchangeRestUnavailable";
    public const string ReasonMarketStreamDisconnected = "marketStreamDisconnected";
    public const string ReasonMarketSubscriptionFailed = "marketSubscriptionFailed";
    public const string ReasonExchangeRateLimited = "exchangeRateLimited";
    public const string ReasonNoRecentMarketData = "noRecentMarketData";
    public const string ReasonMarketDataGap = "marketDataGap";
    public const string ReasonReconnectFailed = "reconnectFailed";
    public const string ReasonUnknown = "unknown";
    public const string ReasonBotNotFound = "botNotFound";
    public const string ReasonBotNotRunning = "botNotRunning";

    /// <summary>
    /// Shared by every snapshot built through Degraded, so all degraded snapshots report the same
    /// five impacts.
    /// </summary>
    public static readonly IReadOnlyList<string> DegradedTradingImpact = ["newEntriesPaused", "addsPaused", "activeCloseAllowed", "localProtectionDegraded", "exchangeProtectionConditional"];

    /// <summary>
    /// DetectedAt is default(DateTimeOffset), the impact list is empty and manual recovery is off.
    /// </summary>
    public static readonly LiveMarketHealthSnapshot HealthyDefault = new(StatusHealthy, null, null, default, ReasonNone, false, Array.Empty<string>(), null);

    public bool IsHealthy => Status == StatusHealthy;

    /// <summary>
    /// The status check uses case-sensitive == while the impact lookup ignores case. So "Healthy"
    /// counts as unhealthy, and "NEWENTRIESPAUSED" still blocks entries.
    /// </summary>
    public bool CanOpenNewPosition =>
        IsHealthy && !TradingImpact.Contains("newEntriesPaused", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null whenever entry is allowed. Otherwise it is the snapshot's ReasonCode, which
    /// HealthyDefault sets to "none".
    /// </summary>
    public string? BlockReason => CanOpenNewPosition ? null : ReasonCode;

    /// <summary>
    /// Set only through object initializers or with-expressions; Degraded and HealthyDefault leave
    /// these null or false.
    /// </summary>
    public DateTimeOffset? LastTransportReceivedAt { get; init; }
    public DateTimeOffset? LatestCandleCloseTime { get; init; }
    public double? TransportAgeSeconds { get; init; }
    public double? CandleLagSeconds { get; init; }
    public string? ConnectionState { get; init; }
    public bool HasDetectedGap { get; init; }

    public static LiveMarketHealthSnapshot Degraded(
        string status,
        string reasonCode,
        DateTimeOffset detectedAt,
        DateTimeOffset? lastMarketDataAt,
        double? delaySeconds,
        LiveMarketRecoveryRecord? lastRecovery)
    {
        // The status is not checked: passing StatusHealthy gives IsHealthy true, yet
        // CanOpenNewPosition is still false because of the degraded impact list.
        return new(
            status,
            lastMarketDataAt,
            delaySeconds,
            detectedAt,
            reasonCode,
            CanManualRecover: true,
            DegradedTradingImpact,
            lastRecovery);
    }
}
