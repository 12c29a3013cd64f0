/*
 * Tracks how fresh and continuous each live trading bot's market data is, and turns that into a
 * LiveMarketHealthSnapshot that is stored per bot and pushed to bots implementing
 * IMarketHealthAwareBot. Candle updates feed per-subscription observations through OnMarketData,
 * stream connection events are kept per subscription key through OnConnectionEvent, and
 * EvaluateFreshness re-derives health on demand. RefreshHealth ranks problems in order: detected
 * gap, connection gate, missing or stale data, then healthy. A per-bot recovery flag stops these
 * refreshes so health set during recovery is not overwritten. State lives in concurrent
 * dictionaries, and each observation is locked on its own.
 */
using System.Collections.Concurrent;
using Dalnono.Domain.Market.ValueObjects;
using Dalnono.LiveTrading.Abstractions;
using Microsoft.Extensions.Logging;

namespace Dalnono.LiveTrading.Internal;

internal sealed class MarketHealthTracker
{
    private readonly ILogger<MarketHealthTracker>? _logger;
    private readonly TimeSpan _transportFreshnessThreshold;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Keyed by bot id, ignoring case; each entry owns that bot's observations and current health.
    /// </summary>
    private readonly ConcurrentDictionary<string, TrackedBot> _bots =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by subscription key, not by bot, so one stored event affects every bot subscribed to
    /// that key, including bots tracked after it arrived.
    /// </summary>
    private readonly ConcurrentDictionary<string, LiveKlineStreamConnectionEvent> _latestConnectionEvents =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used as a set of bot ids under recovery; the byte value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _recoveriesInProgress =
        new(StringComparer.OrdinalIgnoreCase);

    internal static readonly TimeSpan DefaultMinFreshnessThreshold = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Transport older than this counts as stale; it also serves as the grace period after tracking
    /// and the slack added to the candle interval.
    /// </summary>
    internal static readonly TimeSpan DefaultTransportFreshnessThreshold = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The utcNow delegate supplies tracking times, freshness ages and snapshot timestamps; it
    /// defaults to the system UTC clock.
    /// </summary>
    public MarketHealthTracker(
        TimeSpan? minFreshnessThreshold = null,
        Func<DateTimeOffset>? utcNow = null,
        TimeSpan? transportFreshnessThreshold = null,
        ILogger<MarketHealthTracker>? logger = null)
    {
        _transportFreshnessThreshold = transportFreshnessThreshold ?? DefaultTransportFreshnessThreshold;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _logger = logger;
    }

    /// <summary>
    /// Re-tracking an existing bot id replaces its entry, which drops its observations, gap flags
    /// and health and restarts TrackedSince. ToDictionary throws if two subscriptions share a key
    /// ignoring case. OnMarketData only accepts updates whose built key appears here, so
    /// subscription keys must use the same exchange:marketType:symbol:timeframe form.
    /// </summary>
    public void TrackBot(ILiveTradingBot bot)
    {
        var intervals = bot.Subscriptions.ToDictionary(
            subscription => subscription.Key,
            subscription => ResolveInterval(subscription.Timeframe),
            StringComparer.OrdinalIgnoreCase);

        _bots[bot.BotId] = new TrackedBot
        {
            Bot = bot,
            IntervalsByKey = intervals,
            TrackedSince = _utcNow(),
        };
    }

    /// <summary>
    /// The recovery flag is cleared as well, so a later TrackBot with the same id does not start
    /// with refreshes suppressed. Stored connection events stay, because other bots may share them.
    /// </summary>
    public void UntrackBot(string botId)
    {
        _bots.TryRemove(botId, out _);
        _recoveriesInProgress.TryRemove(botId, out _);
    }

    /// <summary>
    /// Unknown bots report the healthy default rather than failing.
    /// </summary>
    public LiveMarketHealthSnapshot GetHealth(string botId)
    {
        if (!_bots.TryGetValue(botId, out var tracked))
        {
            return LiveMarketHealthSnapshot.HealthyDefault;
        }

        return tracked.Health;
    }

    /// <summary>
    /// In this class the gap flag is set only by OnMarketData and reset only when TrackBot creates
    /// a fresh entry, so a gap keeps the bot degraded until then.
    /// </summary>
    public bool HasUnresolvedGap(string botId)
    {
        if (!_bots.TryGetValue(botId, out var tracked))
        {
            return false;
        }

        foreach (var observation in tracked.Observations.Values)
        {
            // OnMarketData mutates observation fields under this same lock.
            lock (observation)
            {
                if (observation.HasDetectedGap)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// While a bot's flag is set, OnMarketData, OnConnectionEvent and EvaluateFreshness skip
    /// RefreshHealth, so whatever health recovery applied stays in place.
    /// </summary>
    public bool IsRecoveryInProgress(string botId)
        => _recoveriesInProgress.ContainsKey(botId);

    /// <summary>
    /// Returns false if a recovery is already running for the bot, so only one caller wins; that
    /// caller must later call EndRecovery.
    /// </summary>
    public bool TryBeginRecovery(string botId)
        => _recoveriesInProgress.TryAdd(botId, 0);

    public void EndRecovery(string botId)
        => _recoveriesInProgress.TryRemove(botId, out _);

    /// <summary>
    /// Unlike TryBeginRecovery, the indexer sets the flag even when a recovery is already running.
    /// Untracked bots are skipped and left out of the returned list, which is the list to hand to
    /// EndSharedRecovery. All flagged bots share one timestamp.
    /// </summary>
    public IReadOnlyList<string> BeginSharedRecovery(IEnumerable<ILiveTradingBot> bots)
    {
        var now = _utcNow();
        var blockedBotIds = new List<string>();
        foreach (var bot in bots)
        {
            if (!_bots.TryGetValue(bot.BotId, out var tracked))
            {
                continue;
            }

            _recoveriesInProgress[bot.BotId] = 0;
            blockedBotIds.Add(bot.BotId);
            ApplyHealth(
                tracked,
                Degraded(
                    tracked,
                    status: "reconnecting",
                    reason: "marketStreamDisconnected",
                    now: now));
        }

        return blockedBotIds;
    }

    /// <summary>
    /// Only clears flags; health is not recomputed until the next market data, connection event or
    /// EvaluateFreshness call.
    /// </summary>
    public void EndSharedRecovery(IEnumerable<string> botIds)
    {
        foreach (var botId in botIds)
        {
            EndRecovery(botId);
        }
    }

    /// <summary>
    /// Degraded input is stored as given, but a healthy input is replaced by the connection gate's
    /// degraded status while the stream is not confirmed. This path ignores the recovery flag.
    /// </summary>
    public void SetHealth(string botId, LiveMarketHealthSnapshot health)
    {
        if (!_bots.TryGetValue(botId, out var tracked))
        {
            return;
        }

        var connectionGate = GetConnectionGate(tracked);
        ApplyHealth(
            tracked,
            health.IsHealthy && connectionGate is not null
                ? Degraded(tracked, connectionGate.Status, connectionGate.Reason, _utcNow())
                : health);
    }

    /// <summary>
    /// Updates for untracked bots or for keys the bot did not subscribe to are dropped without any
    /// effect.
    /// </summary>
    public void OnMarketData(ILiveTradingBot bot, LiveCandleUpdate update)
    {
        if (!_bots.TryGetValue(bot.BotId, out var tracked))
        {
            return;
        }

        var key = BuildKey(update);
        if (!tracked.IntervalsByKey.TryGetValue(key, out var interval))
        {
            return;
        }

        var now = _utcNow();
        var observation = tracked.Observations.GetOrAdd(key, _ => new Observation());
        lock (observation)
        {
            // A gap is an open-time jump larger than one interval plus one second. With a 1m
            // interval, opens 10:00 then 10:02 differ by 120s > 61s, so a gap is flagged; 10:00
            // then 10:01 is 60s, no gap. The first candle (default open time) and older or
            // repeated candles are never checked.
            if (observation.LatestCandleOpenTime != default &&
                update.OpenTime > observation.LatestCandleOpenTime &&
                update.OpenTime - observation.LatestCandleOpenTime > interval + TimeSpan.FromSeconds(1))
            {
                observation.HasDetectedGap = true;
            }

            // Set on every update, including repeats of the same candle, because it measures local
            // receipt rather than candle time.
            observation.LastTransportReceivedAt = now;
            // Latest times only move forward, so out-of-order candles cannot pull them back.
            if (update.CloseTime > observation.LatestCandleCloseTime)
            {
                observation.LatestCandleCloseTime = update.CloseTime;
            }

            if (update.OpenTime > observation.LatestCandleOpenTime)
            {
                observation.LatestCandleOpenTime = update.OpenTime;
            }
        }

        // Observations are still recorded during recovery; only the health recomputation is held
        // back.
        if (IsRecoveryInProgress(bot.BotId))
        {
            return;
        }

        RefreshHealth(tracked, now);
    }

    public void OnConnectionEvent(LiveKlineStreamConnectionEvent connectionEvent)
    {
        // Keeps the newest event per key by OccurredAt; a tie takes the incoming event and a late,
        // older event is discarded.
        _latestConnectionEvents.AddOrUpdate(
            connectionEvent.SubscriptionKey,
            connectionEvent,
            (_, current) => connectionEvent.OccurredAt >= current.OccurredAt ? connectionEvent : current);

        foreach (var tracked in _bots.Values)
        {
            if (!tracked.IntervalsByKey.ContainsKey(connectionEvent.SubscriptionKey) ||
                IsRecoveryInProgress(tracked.Bot.BotId))
            {
                continue;
            }

            // The event time, not the clock, is used as now for this refresh.
            RefreshHealth(tracked, connectionEvent.OccurredAt);
        }
    }

    /// <summary>
    /// Staleness is only noticed when something calls RefreshHealth, so without calls here a feed
    /// that goes silent would keep its last healthy snapshot.
    /// </summary>
    public void EvaluateFreshness()
    {
        var now = _utcNow();
        foreach (var tracked in _bots.Values)
        {
            if (IsRecoveryInProgress(tracked.Bot.BotId))
            {
                continue;
            }

            RefreshHealth(tracked, now);
        }
    }

    private void RefreshHealth(TrackedBot tracked, DateTimeOffset now)
    {
        // A gap outranks connection problems and stale data.
        if (HasUnresolvedGap(tracked.Bot.BotId))
        {
            ApplyHealth(
                tracked,
                Degraded(
                    tracked,
                    status: "delayed",
                    reason: "marketDataGap",
                    now: now));
            return;
        }

        var connectionGate = GetConnectionGate(tracked);
        if (connectionGate is not null)
        {
            ApplyHealth(
                tracked,
                Degraded(
                    tracked,
                    connectionGate.Status,
                    connectionGate.Reason,
                    now));
            return;
        }

        // Each subscribed key is checked in turn; the first failing key decides the health and
        // returns.
        foreach (var (key, interval) in tracked.IntervalsByKey)
        {
            if (!tracked.Observations.TryGetValue(key, out var observation))
            {
                // A key with no data yet gets a grace period. With a 30s threshold and tracking at
                // 10:00:00, a refresh at 10:00:20 changes nothing and keeps the previous health,
                // while one at 10:00:31 marks the bot delayed. In both cases the return skips the
                // remaining keys.
                if (now - tracked.TrackedSince > _transportFreshnessThreshold)
                {
                    ApplyHealth(
                        tracked,
                        Degraded(
                            tracked,
                            status: "delayed",
                            reason: "noRecentMarketData",
                            now: now));
                }

                return;
            }

            DateTimeOffset lastTransportReceivedAt;
            DateTimeOffset latestCandleCloseTime;
            bool hasDetectedGap;
            lock (observation)
            {
                lastTransportReceivedAt = observation.LastTransportReceivedAt;
                latestCandleCloseTime = observation.LatestCandleCloseTime;
                hasDetectedGap = observation.HasDetectedGap;
            }

            var transportAge = now - lastTransportReceivedAt;
            // No close time yet yields MaxValue, which always fails the lag check below.
            var candleLag = latestCandleCloseTime == default ? TimeSpan.MaxValue : now - latestCandleCloseTime;

            if (hasDetectedGap)
            {
                ApplyHealth(
                    tracked,
                    Degraded(
                        tracked,
                        status: "delayed",
                        reason: "marketDataGap",
                        now: now));
                return;
            }

            // With a 1m interval and 30s threshold, a last close at 10:01:00 checked at 10:02:31
            // gives 91s lag, over the 90s limit, so the bot is delayed even if transport is
            // recent.
            if (transportAge > _transportFreshnessThreshold ||
                candleLag > interval + _transportFreshnessThreshold)
            {
                ApplyHealth(
                    tracked,
                    Degraded(
                        tracked,
                        status: "delayed",
                        reason: "noRecentMarketData",
                        now: now));
                return;
            }
        }

        // Only reached when every key passed; with no observations the transport time falls back
        // to now, giving an age of zero.
        var observations = tracked.Observations.Values.ToList();
        var lastTransport = observations
            .Select(x => x.LastTransportReceivedAt)
            .DefaultIfEmpty(now)
            .Max();

        var latestCandle = observations
            .Select(x => x.LatestCandleCloseTime)
            .DefaultIfEmpty(default(DateTimeOffset))
            .Max();

        // The with block sets the freshness fields explicitly, and LastRecovery is carried over
        // from the previous health.
        ApplyHealth(
            tracked,
            new LiveMarketHealthSnapshot(
                "healthy",
                lastTransport,
                null,
                now,
                "none",
                false,
                Array.Empty<string>(),
                tracked.Health.LastRecovery) with
            {
                LastTransportReceivedAt = lastTransport,
                LatestCandleCloseTime = latestCandle == default ? null : latestCandle,
                TransportAgeSeconds = Math.Max(0, (now - lastTransport).TotalSeconds),
                CandleLagSeconds = latestCandle == default ? null : Math.Max(0, (now - latestCandle).TotalSeconds),
                ConnectionState = LatestConnectionState(tracked),
                HasDetectedGap = false,
            });
    }

    /// <summary>
    /// Builds a degraded snapshot from the newest transport and candle times across observations,
    /// skipping ones that were never set. Without any transport, age counts from TrackedSince:
    /// tracked at 10:00:00 and evaluated at 10:00:45 gives 45 seconds.
    /// </summary>
    private LiveMarketHealthSnapshot Degraded(
        TrackedBot tracked,
        string status,
        string reason,
        DateTimeOffset now)
    {
        var observations = tracked.Observations.Values.ToList();
        var lastTransport = observations
            .Select(x => x.LastTransportReceivedAt)
            .Where(x => x != default)
            .DefaultIfEmpty(default)
            .Max();
        var latestCandle = observations
            .Select(x => x.LatestCandleCloseTime)
            .Where(x => x != default)
            .DefaultIfEmpty(default)
            .Max();
        var transportAge = lastTransport == default
            ? (now - tracked.TrackedSince).TotalSeconds
            : (now - lastTransport).TotalSeconds;
        var candleLag = latestCandle == default
            ? (double?)null
            : Math.Max(0, (now - latestCandle).TotalSeconds);

        return LiveMarketHealthSnapshot.Degraded(status, reason, now, lastTransport == default ? null : lastTransport, transportAge, tracked.Health.LastRecovery) with
        {
            LastTransportReceivedAt = lastTransport == default ? null : lastTransport,
            LatestCandleCloseTime = latestCandle == default ? null : latestCandle,
            TransportAgeSeconds = transportAge,
            CandleLagSeconds = candleLag,
            ConnectionState = LatestConnectionState(tracked),
            HasDetectedGap = observations.Any(x => x.HasDetectedGap),
        };
    }

    /// <summary>
    /// Prefers the newest non-Connected event across the bot's keys and falls back to the newest
    /// event of any state, or null. With key A Connected at 10:05 and key B Reconnecting at 10:01,
    /// the result is Reconnecting.
    /// </summary>
    private string? LatestConnectionState(TrackedBot tracked)
    {
        var events = tracked.IntervalsByKey.Keys
            .Select(key => _latestConnectionEvents.TryGetValue(key, out var value) ? value : null)
            .Where(value => value is not null)
            .Cast<LiveKlineStreamConnectionEvent>()
            .ToList();

        return events
            .Where(value => value.State != LiveKlineStreamConnectionState.Connected)
            .OrderByDescending(value => value.OccurredAt)
            .Concat(events.OrderByDescending(value => value.OccurredAt))
            .Select(value => value.State.ToString())
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns the first blocking problem found in key order, or null when every key with an event
    /// is connected and has received data since connecting.
    /// </summary>
    private ConnectionGate? GetConnectionGate(TrackedBot tracked)
    {
        foreach (var key in tracked.IntervalsByKey.Keys)
        {
            if (!_latestConnectionEvents.TryGetValue(key, out var connectionEvent))
            {
                continue;
            }

            switch (connectionEvent.State)
            {
                case LiveKlineStreamConnectionState.Disconnected:
                case LiveKlineStreamConnectionState.Reconnecting:
                    // A circuitBreaker reason escalates the status to unavailable; any other
                    // disconnect reads as reconnecting.
                    return new ConnectionGate(
                        Status: string.Equals(connectionEvent.Reason, "circuitBreaker", StringComparison.OrdinalIgnoreCase)
                            ? "unavailable"
                            : "reconnecting",
                        Reason: "marketStreamDisconnected",
                        OccurredAt: connectionEvent.OccurredAt);
                case LiveKlineStreamConnectionState.SubscribeFailed:
                    return new ConnectionGate(
                        Status: "reconnecting",
                        Reason: "marketSubscriptionFailed",
                        OccurredAt: connectionEvent.OccurredAt);
                case LiveKlineStreamConnectionState.RateLimited:
                    return new ConnectionGate(
                        Status: "delayed",
                        Reason: "exchangeRateLimited",
                        OccurredAt: connectionEvent.OccurredAt);
                case LiveKlineStreamConnectionState.Connected:
                    // A connection counts as confirmed only once data arrives after it, so the bot
                    // stays degraded from reconnect until the first subsequent update.
                    if (!tracked.Observations.TryGetValue(key, out var observation))
                    {
                        return new ConnectionGate(
                            Status: "reconnecting",
                            Reason: "marketStreamDisconnected",
                            OccurredAt: connectionEvent.OccurredAt);
                    }

                    lock (observation)
                    {
                        if (observation.LastTransportReceivedAt < connectionEvent.OccurredAt)
                        {
                            return new ConnectionGate(
                                Status: "reconnecting",
                                Reason: "marketStreamDisconnected",
                                OccurredAt: connectionEvent.OccurredAt);
                        }
                    }
                    // Leaves the switch, not the loop, so the remaining keys are still checked.
                    // States not listed here produce no gate.
                    break;
            }
        }

        return null;
    }

    /// <summary>
    /// The bot is notified on every call, even when nothing changed, but logging happens only on a
    /// status change or when a gap first appears.
    /// </summary>
    private void ApplyHealth(TrackedBot tracked, LiveMarketHealthSnapshot health)
    {
        var previous = tracked.Health;
        tracked.Health = health;
        if (tracked.Bot is IMarketHealthAwareBot healthAwareBot)
        {
            healthAwareBot.SetMarketHealth(health);
        }

        if (previous.Status != health.Status)
        {
            LogHealthChange(tracked, previous, health);
        }

        if (!previous.HasDetectedGap && health.HasDetectedGap)
        {
            LogGapDetected(tracked, previous, health);
        }
    }

    /// <summary>
    /// Healthy transitions log at information level and degraded ones at warning level; with no
    /// logger nothing is written.
    /// </summary>
    private void LogHealthChange(TrackedBot tracked, LiveMarketHealthSnapshot previous, LiveMarketHealthSnapshot health)
    {
        var (exchange, symbol, interval) = GetSubscriptionContext(tracked);
        if (health.IsHealthy)
        {
            _logger?.LogInformation(
                "Market health changed. BotId={BotId} Exchange={Exchange} Symbol={Symbol} Interval={Interval} " +
                "PreviousStatus={PreviousStatus} Status={Status} ReasonCode={ReasonCode} " +
                "BlockReason={BlockReason} CanOpenNewPosition={CanOpenNewPosition} " +
                "HasDetectedGap={HasDetectedGap} LastTransportReceivedAt={LastTransportReceivedAt} " +
                "LatestCandleCloseTime={LatestCandleCloseTime} TransportAgeSeconds={TransportAgeSeconds} " +
                "CandleLagSeconds={CandleLagSeconds} ConnectionState={ConnectionState}",
                tracked.Bot.BotId,
                exchange,
                symbol,
                interval,
                previous.Status,
                health.Status,
                health.ReasonCode,
                health.BlockReason,
                health.CanOpenNewPosition,
                health.HasDetectedGap,
                health.LastTransportReceivedAt,
                health.LatestCandleCloseTime,
                health.TransportAgeSeconds,
                health.CandleLagSeconds,
                health.ConnectionState);
            return;
        }

        _logger?.LogWarning(
            "Market health changed. BotId={BotId} Exchange={Exchange} Symbol={Symbol} Interval={Interval} " +
            "PreviousStatus={PreviousStatus} Status={Status} ReasonCode={ReasonCode} " +
            "BlockReason={BlockReason} CanOpenNewPosition={CanOpenNewPosition} " +
            "HasDetectedGap={HasDetectedGap} LastTransportReceivedAt={LastTransportReceivedAt} " +
            "LatestCandleCloseTime={LatestCandleCloseTime} TransportAgeSeconds={TransportAgeSeconds} " +
            "CandleLagSeconds={CandleLagSeconds} ConnectionState={ConnectionState}",
            tracked.Bot.BotId,
            exchange,
            symbol,
            interval,
            previous.Status,
            health.Status,
            health.ReasonCode,
            health.BlockReason,
            health.CanOpenNewPosition,
            health.HasDetectedGap,
            health.LastTransportReceivedAt,
            health.LatestCandleCloseTime,
            health.TransportAgeSeconds,
            health.CandleLagSeconds,
            health.ConnectionState);
    }

    private void LogGapDetected(TrackedBot tracked, LiveMarketHealthSnapshot previous, LiveMarketHealthSnapshot health)
    {
        var (exchange, symbol, interval) = GetSubscriptionContext(tracked);
        _logger?.LogWarning(
            "Market data gap detected. BotId={BotId} Exchange={Exchange} Symbol={Symbol} Interval={Interval} " +
            "PreviousStatus={PreviousStatus} Status={Status} ReasonCode={ReasonCode} " +
            "BlockReason={BlockReason} CanOpenNewPosition={CanOpenNewPosition} " +
            "HasDetectedGap={HasDetectedGap} LastTransportReceivedAt={LastTransportReceivedAt} " +
            "LatestCandleCloseTime={LatestCandleCloseTime} TransportAgeSeconds={TransportAgeSeconds} " +
            "CandleLagSeconds={CandleLagSeconds} ConnectionState={ConnectionState}",
            tracked.Bot.BotId,
            exchange,
            symbol,
            interval,
            previous.Status,
            health.Status,
            health.ReasonCode,
            health.BlockReason,
            health.CanOpenNewPosition,
            health.HasDetectedGap,
            health.LastTransportReceivedAt,
            health.LatestCandleCloseTime,
            health.TransportAgeSeconds,
            health.CandleLagSeconds,
            health.ConnectionState);
    }

    /// <summary>
    /// Joins the distinct exchanges, symbols and timeframes of all subscriptions with commas, so
    /// one log line covers a bot with several feeds.
    /// </summary>
    private static (string Exchange, string Symbol, string Interval) GetSubscriptionContext(TrackedBot tracked)
    {
        var subscriptions = tracked.Bot.Subscriptions;
        return (
            string.Join(',', subscriptions.Select(subscription => subscription.Exchange).Distinct(StringComparer.OrdinalIgnoreCase)),
            string.Join(',', subscriptions.Select(subscription => subscription.Symbol).Distinct(StringComparer.OrdinalIgnoreCase)),
            string.Join(',', subscriptions.Select(subscription => subscription.Timeframe).Distinct(StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Timeframes the parser cannot read fall back to one minute, which then drives gap and lag
    /// limits.
    /// </summary>
    private static TimeSpan ResolveInterval(string timeframe)
        => IntervalParser.TryParse(timeframe) ?? TimeSpan.FromMinutes(1);

    /// <summary>
    /// Lowercased so the key matches subscription keys regardless of the update's casing.
    /// </summary>
    private static string BuildKey(LiveCandleUpdate update)
        => $"{update.Exchange}:{update.MarketType}:{update.Symbol}:{update.Timeframe}".ToLowerInvariant();

    private sealed record ConnectionGate(
        string Status,
        string Reason,
        DateTimeOffset OccurredAt);

    /// <summary>
    /// One entry per tracked bot; observations are added per key on that key's first update.
    /// </summary>
    private sealed class TrackedBot
    {
        public required ILiveTradingBot Bot { get; init; }
        public required IReadOnlyDictionary<string, TimeSpan> IntervalsByKey { get; init; }
        public required DateTimeOffset TrackedSince { get; init; }
        public ConcurrentDictionary<string, Observation> Observations { get; } =
            new(StringComparer.OrdinalIgnoreCase);
        public LiveMarketHealthSnapshot Health { get; set; } = LiveMarketHealthSnapshot.HealthyDefault;
    }

    /// <summary>
    /// Fields are read and written under a lock on the instance; a default DateTimeOffset means the
    /// value has not been seen yet.
    /// </summary>
    private sealed class Observation
    {
        public DateTimeOffset LastTransportReceivedAt;
        public DateTimeOffset LatestCandleCloseTime;
        public DateTimeOffset LatestCandleOpenTime;
        public bool HasDetectedGap;
    }
}
