/*
 * Immutable records for requesting a live candle stream, carrying its candle bars and reporting
 * account balance changes.
 */
using Dalnono.Domain.Market;

namespace Dalnono.LiveTrading.Abstractions;

public sealed record LiveCandleSubscription(
    string Exchange,
    string MarketType,
    string Symbol,
    string Timeframe,
    ExchangeEnvironment? Environment = null)
{
    /// <summary>
    /// Environment is left out and the text lowercased, so ("Ex", "Spot", "ABC", "1m") gives
    /// "ex:spot:abc:1m", and subscriptions differing only by Environment or letter case share one
    /// key.
    /// </summary>
    public string Key => $"{Exchange}:{MarketType}:{Symbol}:{Timeframe}".ToLowerInvariant();
}

/// <summary>
/// Generation is 0 unless a caller supplies it.
/// </summary>
public sealed record LiveCandleUpdate(
    string Exchange,
    string MarketType,
    string Symbol,
    string Timeframe,
    DateTime OpenTime,
    DateTime CloseTime,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    decimal Volume,
    bool IsClosed,
    DateTime ReceivedAt,
    long Generation = 0);

public sealed record LiveBalanceUpdate(
    string Exchange,
    string Asset,
    decimal Free,
    decimal Locked,
    decimal? WalletBalance,
    decimal? CrossMarginFree,
    DateTimeOffset Timestamp);
