using System.Collections.Concurrent;
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.Host.LiveTrading;

/// <summary>
/// Host-side service that owns the lifecycle of <see cref="LiveTradingProbeBot"/>
/// instances registered on the streaming runtime.
///
/// Lifecycle:
/// <list type="bullet">
///   <item><description><see cref="RegisterAsync(string, IReadOnlyCollection{LiveCandleSubscription}, CancellationToken)"/> — creates a new
///   <see cref="LiveTradingProbeBot"/>, registers it on the runtime, and
///   returns its snapshot.</description></item>
///   <item><description><see cref="UnregisterAsync"/> — removes the bot
///   from the runtime and evicts its snapshot.</description></item>
/// </list>
///
/// Concurrency: the manager's <see cref="_bots"/> dictionary is the source of
/// truth. Runtime registration is gated on the dictionary insert succeeding,
/// so a duplicate bot id never reaches the runtime.
/// </summary>
public sealed class LiveTradingBotManager
{
    private readonly ILiveTradingRuntime _runtime;
    private readonly LiveTradingBotSnapshotStore _snapshotStore;
    private readonly ConcurrentDictionary<string, LiveTradingProbeBot> _bots = new();

    /// <summary>
    /// Creates a probe-bot manager over the streaming runtime and the host's snapshot store.
    /// </summary>
    public LiveTradingBotManager(
        ILiveTradingRuntime runtime,
        LiveTradingBotSnapshotStore snapshotStore)
    {
        _runtime = runtime;
        _snapshotStore = snapshotStore;
    }

    public async ValueTask<LiveTradingBotSnapshot> RegisterAsync(
        string botId,
        IReadOnlyCollection<LiveCandleSubscription> subscriptions,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(botId))
        {
            throw new ArgumentException("BotId is required.", nameof(botId));
        }
        if (subscriptions.Count == 0)
        {
            throw new ArgumentException("At least one subscription is required.", nameof(subscriptions));
        }

        // The trimmed id is the key everywhere below, so " bot1 " and "bot1" count as the same
        // bot.
        var normalizedBotId = botId.Trim();
        // Repeated subscription keys are collapsed with a case-insensitive match, keeping the
        // first; keys "A" and "a" become one subscription.
        var normalizedSubscriptions = subscriptions
            .DistinctBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Building the probe bot resets the snapshot kept under its id, so a live id is refused first.
        if (_bots.ContainsKey(normalizedBotId))
        {
            throw new InvalidOperationException($"Bot '{normalizedBotId}' is already registered.");
        }

        var bot = new LiveTradingProbeBot(normalizedBotId, normalizedSubscriptions, _snapshotStore);

        // The dictionary insert comes before runtime registration, so a second registration under
        // the same id fails here and never reaches the runtime.
        if (!_bots.TryAdd(normalizedBotId, bot))
        {
            throw new InvalidOperationException($"Bot '{normalizedBotId}' is already registered.");
        }

        try
        {
            await _runtime.RegisterBotAsync(bot, cancellationToken);
        }
        catch
        {
            // Rolls back the insert so a failed runtime registration leaves no entry and the same
            // id can be registered again.
            _bots.TryRemove(normalizedBotId, out _);
            _snapshotStore.Remove(normalizedBotId);
            throw;
        }

        return _snapshotStore.Get(normalizedBotId);
    }

    /// <summary>
    /// Unregisters the named bot from the runtime and removes it from the
    /// observable snapshot list.
    /// Returns <c>false</c> when the bot id is unknown to the manager.
    /// </summary>
    public async ValueTask<bool> UnregisterAsync(string botId, CancellationToken cancellationToken = default)
    {
        // Removing from the dictionary first means that of two concurrent calls only one gets past
        // this point and unregisters from the runtime.
        if (!_bots.TryRemove(botId, out var bot))
        {
            return false;
        }

        try
        {
            await _runtime.UnregisterBotAsync(botId, cancellationToken);
        }
        catch
        {
            // Restores the entry so a failed runtime unregistration can be retried.
            _bots.TryAdd(botId, bot);
            throw;
        }
        _snapshotStore.Remove(botId);
        return true;
    }

    public IReadOnlyList<LiveTradingManagedBotView> GetBots()
    {
        // Bots with a snapshot but no runtime status are reported as not registered, with the
        // snapshot's own subscription count.
        var statuses = _runtime.GetBots().ToDictionary(item => item.BotId, StringComparer.OrdinalIgnoreCase);

        return _snapshotStore.GetAll()
            .Select(snapshot =>
            {
                statuses.TryGetValue(snapshot.BotId, out var status);
                return new LiveTradingManagedBotView(
                    snapshot.BotId,
                    status?.IsRegistered ?? false,
                    status?.SubscriptionCount ?? snapshot.Subscriptions.Count,
                    snapshot.Subscriptions,
                    snapshot.UpdateCount,
                    snapshot.LastReceivedAt,
                    snapshot.LastUpdate,
                    _bots.TryGetValue(snapshot.BotId, out var bot) ? bot.MarketHealth : null);
            })
            .OrderBy(item => item.BotId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public LiveTradingManagedBotView? GetBot(string botId)
    {
        var snapshot = _snapshotStore.Get(botId);
        if (snapshot is null)
        {
            return null;
        }

        var status = _runtime.GetBots().FirstOrDefault(item => string.Equals(item.BotId, botId, StringComparison.OrdinalIgnoreCase));
        return new LiveTradingManagedBotView(
            snapshot.BotId,
            status?.IsRegistered ?? false,
            status?.SubscriptionCount ?? snapshot.Subscriptions.Count,
            snapshot.Subscriptions,
            snapshot.UpdateCount,
            snapshot.LastReceivedAt,
            snapshot.LastUpdate,
            _bots.TryGetValue(snapshot.BotId, out var bot) ? bot.MarketHealth : null);
    }
}
