
/*
 * Records the outcome of a market recovery attempt, with transport and trading readiness false
 * unless set, and kline stream connection state changes per subscription.
 */
namespace Dalnono.LiveTrading.Abstractions;

public sealed record LiveMarketRecoveryRecord(
    DateTimeOffset At,
    bool Succeeded,
    string ReasonCode,
    long DurationMs,
    bool TransportRecovered = false,
    bool TradingReady = false);

public sealed record LiveKlineStreamConnectionEvent(
    string SubscriptionKey,
    string Exchange,
    LiveKlineStreamConnectionState State,
    string Reason,
    DateTimeOffset OccurredAt);
