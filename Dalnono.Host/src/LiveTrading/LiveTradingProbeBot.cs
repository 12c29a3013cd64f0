/*
 * Records each candle a probe bot receives in a shared, thread-safe snapshot store keyed by bot
 * id, and tracks the bot's stopped, running or error state and its latest market-health snapshot.
 * The bot's constructor seeds its store entry, replacing any earlier entry with the same id; each
 * candle then raises the count and replaces the last update. Readers fetch one snapshot or all of
 * them, and Remove drops an entry.
 */
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.Host.LiveTrading;

public sealed record LiveTradingManagedBotView(
    string BotId,
    bool IsRegistered,
    int SubscriptionCount,
    IReadOnlyList<LiveCandleSubscription> Subscriptions,
    long UpdateCount,
    DateTime? LastReceivedAt,
    LiveCandleUpdate? LastUpdate,
    LiveMarketHealthSnapshot? MarketHealth = null);

public sealed class LiveTradingBotSnapshotStore
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, LiveTradingBotSnapshot> _snapshots =
        new();

    public void Initialize(string botId, IReadOnlyCollection<LiveCandleSubscription> subscriptions)
    {
        // Overwrites any existing entry, so re-creating a bot with a reused id resets its count to
        // 0 and clears its last update. Subscriptions are sorted by key, ignoring case.
        _snapshots[botId] = new LiveTradingBotSnapshot(
            botId,
            subscriptions.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase).ToList(),
            0,
            null,
            null);
    }

    public void Record(string botId, LiveCandleUpdate update)
    {
        // If no Initialize ran first, the entry starts with no subscriptions and a count of 1;
        // otherwise a count of 4 becomes 5.
        _snapshots.AddOrUpdate(
            botId,
            _ => new LiveTradingBotSnapshot(botId, [], 1, update, update.ReceivedAt),
            (_, existing) => existing with
            {
                UpdateCount = existing.UpdateCount + 1,
                LastUpdate = update,
                LastReceivedAt = update.ReceivedAt
            });
    }

    public LiveTradingBotSnapshot? Get(string botId)
    {
        return _snapshots.TryGetValue(botId, out var snapshot) ? snapshot : null;
    }

    public IReadOnlyList<LiveTradingBotSnapshot> GetAll()
    {
        // Bots with no candles yet have a null time, which maps to DateTime.MinValue so they sort
        // after every bot that has received data.
        return _snapshots.Values
            .OrderByDescending(item => item.LastReceivedAt ?? DateTime.MinValue)
            .ThenBy(item => item.BotId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public void Remove(string botId)
    {
        _snapshots.TryRemove(botId, out _);
    }
}

public sealed record LiveTradingBotSnapshot(
    string BotId,
    IReadOnlyList<LiveCandleSubscription> Subscriptions,
    long UpdateCount,
    LiveCandleUpdate? LastUpdate,
    DateTime? LastReceivedAt);

/// <summary>
/// Counts the candles it is given. It is health-aware so the market-health tracker's verdict (a
/// stream that stops reads as "delayed") shows in its view.
/// </summary>
public sealed class LiveTradingProbeBot : ILiveTradingBot, IMarketHealthAwareBot
{
    private readonly LiveTradingBotSnapshotStore _snapshotStore;
    private LiveBotState _state = LiveBotState.Stopped;

    public LiveTradingProbeBot(
        string botId,
        IReadOnlyCollection<LiveCandleSubscription> subscriptions,
        LiveTradingBotSnapshotStore snapshotStore)
    {
        BotId = botId;
        Subscriptions = subscriptions;
        _snapshotStore = snapshotStore;
        // Registers the bot in the store before any candle arrives, so readers see it with a count
        // of 0.
        _snapshotStore.Initialize(botId, subscriptions);
    }

    public string BotId { get; }
    public LiveBotState State => _state;
    public IReadOnlyCollection<LiveCandleSubscription> Subscriptions { get; }
    public LiveMarketHealthSnapshot MarketHealth { get; private set; } = LiveMarketHealthSnapshot.HealthyDefault;

    public void SetMarketHealth(LiveMarketHealthSnapshot snapshot) => MarketHealth = snapshot;

    public ValueTask OnCandleAsync(LiveCandleUpdate update, CancellationToken cancellationToken = default)
    {
        _snapshotStore.Record(BotId, update);
        // Any candle sets the state to Running, even after MarkStopped or MarkRuntimeError.
        _state = LiveBotState.Running;
        return ValueTask.CompletedTask;
    }

    public ValueTask RefreshOrdersAsync(CancellationToken cancellationToken = default)
    {
        return ValueTask.CompletedTask;
    }

    public void MarkStopped()
    {
        _state = LiveBotState.Stopped;
    }

    public void MarkRuntimeError(string? reason = null)
    {
        _state = LiveBotState.Error;
    }
}
