/*
 * Keeps only the newest candle update per exchange, market type, symbol and timeframe in a
 * concurrent map, so the monitor can write while readers fetch one entry or list them all.
 */
using System.Collections.Concurrent;
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.Host.LiveTrading;

public sealed class LiveCandleSnapshotStore
{
    private readonly ConcurrentDictionary<string, LiveCandleUpdate> _snapshots = new();

    public void Set(LiveCandleUpdate update)
    {
        var key = BuildKey(
            update.Exchange,
            update.MarketType,
            update.Symbol,
            update.Timeframe);

        // Indexer assignment overwrites, so a later update replaces the earlier one for the same
        // key.
        _snapshots[key] = update;
    }

    public LiveCandleUpdate? Get(
        string exchange,
        string marketType,
        string symbol,
        string timeframe)
    {
        var key = BuildKey(
            exchange,
            marketType,
            symbol,
            timeframe);

        return _snapshots.TryGetValue(key, out var update)
            ? update
            : null;
    }

    public IReadOnlyList<LiveCandleUpdate> GetAll()
    {
        // Lists the snapshots newest first by ReceivedAt.
        return _snapshots.Values
            .OrderByDescending(item => item.ReceivedAt)
            .ToList();
    }

    private static string BuildKey(
        string exchange,
        string marketType,
        string symbol,
        string timeframe)
    {
        // Lowercasing makes lookups case-insensitive, so "BTCUSDT" and "btcusdt" share a key.
        return $"{exchange}:{marketType}:{symbol}:{timeframe}".ToLowerInvariant();
    }
}
