/*
 * Runs one strategy across several symbols by building one child bot per normalized subscription,
 * and all children share a single SharedPortfolioOrderExecutor, capital reservation manager and
 * funding tracker. A closed candle is routed to the child whose key matches its symbol. Before
 * that child runs, the shared executor is marked to the close, portfolio equity, peak and drawdown
 * are computed, and a portfolio risk decision is handed to the child under a one-slot semaphore.
 * Lifecycle calls such as stop, error marking, order refresh, reconcile and resume are passed to
 * each child in turn. Snapshots and runtime state are built by merging child results onto the
 * first child's values and overriding the totals.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Dalnono.Domain.Market.Entities;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;
using Dalnono.LiveTrading.Execution;
using Dalnono.LiveTrading.Streams;
using Microsoft.Extensions.Options;

namespace Dalnono.LiveTrading.Portfolio;

public sealed class LivePortfolioStrategyBot : ILiveStrategyRuntimeBot, IMarketHealthAwareBot
{
    /// <summary>
    /// Keyed by subscription symbol, ignoring case. Each child's own BotId is
    /// "&lt;BotId&gt;::&lt;symbol&gt;", as built in CreateChildBot.
    /// </summary>
    private readonly Dictionary<string, LiveStrategyBot> _children;
    /// <summary>
    /// Holds cash and positions for every child at once, so cash, equity and exposure read from it
    /// are portfolio-wide, not per symbol.
    /// </summary>
    private readonly SharedPortfolioOrderExecutor _portfolioExecutor;
    private readonly IReadOnlyList<LiveCandleSubscription> _subscriptions;
    private readonly PendingOrderStore? _pendingOrderStore;
    private readonly ILiveUserDataStream? _userDataStream;
    private readonly CapitalReservationManager? _capitalReservation;
    private readonly BotStateStore? _botStateStore;
    private readonly LiveTradingSafetySettingsStore? _safetySettingsStore;
    private readonly SymbolPrecisionCache? _precisionCache;
    private readonly IOptionsMonitor<LiveTradingExecutionOptions>? _executionOptions;
    private readonly ITimeProvider _timeProvider;
    private readonly IMarginCalculator? _marginCalculator;
    private readonly FundingCostTracker _fundingCostTracker;
    private readonly EventLogWriter? _eventLog;
    private readonly Domain.Risk.PortfolioRiskProfile? _portfolioRiskProfile;
    private readonly Domain.Risk.PortfolioRiskManager _portfolioRiskManager = new();
    /// <summary>
    /// Lets only one holder in at a time: either one child's candle evaluation or the emergency
    /// close pass.
    /// </summary>
    private readonly SemaphoreSlim _portfolioGate = new(1, 1);
    /// <summary>
    /// Starts at InitialCash and only rises, through Math.Max in OnCandleAsync. It is the reference
    /// for portfolio drawdown.
    /// </summary>
    private decimal _portfolioPeakEquity;
    /// <summary>
    /// Declared volatile so that readers on other threads see the latest snapshot reference written
    /// by SetMarketHealth.
    /// </summary>
    private volatile Abstractions.LiveMarketHealthSnapshot _marketHealth = Abstractions.LiveMarketHealthSnapshot.HealthyDefault;

    public LivePortfolioStrategyBot(
        LiveStrategyBotDefinition definition,
        ILiveOrderExecutor orderExecutor,
        IEnumerable<LiveTradeJournalEntry>? historicalTrades = null,
        Action<LiveTradeJournalEntry>? onTradeClosed = null,
        Func<LiveCandleSubscription, DateTimeOffset, int, CancellationToken, ValueTask<IReadOnlyList<Candle>>>? warmupLoader = null,
        int requiredWarmupCandles = 0,
        PendingOrderStore? pendingOrderStore = null,
        ILiveUserDataStream? userDataStream = null,
        CapitalReservationManager? capitalReservation = null,
        BotStateStore? botStateStore = null,
        LiveTradingSafetySettingsStore? safetySettingsStore = null,
        SymbolPrecisionCache? precisionCache = null,
        IOptionsMonitor<LiveTradingExecutionOptions>? executionOptions = null,
        ITimeProvider? timeProvider = null,
        IMarginCalculator? marginCalculator = null,
        FundingCostTracker? fundingCostTracker = null,
        EventLogWriter? eventLog = null)
    {
        ArgumentNullException.ThrowIfNull(definition, nameof(definition));
        ArgumentNullException.ThrowIfNull(orderExecutor, nameof(orderExecutor));

        Definition = definition;
        // Trimmed before any child is created, because CreateChildBot reads BotId to build the
        // child ids.
        BotId = definition.BotId.Trim();
        _portfolioPeakEquity = definition.InitialCash;
        // Null when RiskConfig has no usable "portfolioRisk" entry. The null profile is still
        // passed to the risk manager on every candle.
        _portfolioRiskProfile = ParsePortfolioRiskProfile(definition.RiskConfig);
        _subscriptions = Dalnono.LiveTrading.Abstractions.LiveStrategySymbolNormalizer.NormalizeSubscriptions(
            definition.Subscription,
            definition.Subscriptions);
        if (_subscriptions.Count == 0)
        {
            throw new ArgumentException("At least one subscription is required.", nameof(definition));
        }

        _pendingOrderStore = pendingOrderStore;
        _userDataStream = userDataStream;
        _capitalReservation = capitalReservation;
        _botStateStore = botStateStore;
        _safetySettingsStore = safetySettingsStore;
        _precisionCache = precisionCache;
        _executionOptions = executionOptions;
        _timeProvider = timeProvider ?? SystemTimeProvider.Instance;
        _marginCalculator = marginCalculator;
        _fundingCostTracker = fundingCostTracker ?? new FundingCostTracker();
        _eventLog = eventLog;
        // Must be created before the children in the next statement, since every child receives
        // this same executor instance. The fields assigned above are also read by CreateChildBot.
        _portfolioExecutor = new SharedPortfolioOrderExecutor(orderExecutor, definition.InitialCash, _capitalReservation);
        // ToDictionary throws ArgumentException if two normalized subscriptions share a symbol
        // that differs only in case.
        _children = _subscriptions.ToDictionary(
            item => item.Symbol,
            item => CreateChildBot(definition, item, historicalTrades, onTradeClosed, warmupLoader, requiredWarmupCandles, _eventLog),
            StringComparer.OrdinalIgnoreCase);
    }

    public string BotId { get; }

    /// <summary>
    /// Latest market-wide health snapshot. See <see cref="Abstractions.LiveMarketHealthSnapshot"/>.
    /// </summary>
    public Abstractions.LiveMarketHealthSnapshot MarketHealth => _marketHealth;

    /// <summary>
    /// Publish a new market health snapshot to every child bot. Snapshots are
    /// aggregates over all symbols, so the portfolio passes the same value down
    /// to each child rather than attempting per-symbol routing.
    /// </summary>
    public void SetMarketHealth(Abstractions.LiveMarketHealthSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot, nameof(snapshot));
        // The field is stored before the children are updated, so MarketHealth already shows the
        // new snapshot even if a child call throws.
        _marketHealth = snapshot;

        foreach (var child in _children.Values)
        {
            child.SetMarketHealth(snapshot);
        }
    }

    /// <summary>
    /// Sums child counts, so two children at 100 and 90 candles report 190. CaptureRuntimeState
    /// takes the maximum instead.
    /// </summary>
    public long ClosedCandleCount => _children.Values.Sum(child => child.ClosedCandleCount);

    /// <summary>
    /// These four come from the definition's primary Subscription, not from the normalized
    /// subscription list.
    /// </summary>
    public string Exchange => Definition.Subscription.Exchange;
    public string MarketType => Definition.Subscription.MarketType;
    public string Symbol => Definition.Subscription.Symbol;
    public string Timeframe => Definition.Subscription.Timeframe;

    /// <summary>
    /// Precedence runs Error, then Stopped, then Running, then Starting. One Running child and one
    /// Stopped child give Running. All children must be Stopped for Stopped.
    /// </summary>
    public LiveBotState State =>
        _children.Values.Any(item => item.State == LiveBotState.Error) ? LiveBotState.Error :
        _children.Values.All(item => item.State == LiveBotState.Stopped) ? LiveBotState.Stopped :
        _children.Values.Any(item => item.State == LiveBotState.Running) ? LiveBotState.Running :
        LiveBotState.Starting;

    public LiveStrategyBotDefinition Definition { get; }
    public IReadOnlyCollection<LiveCandleSubscription> Subscriptions => _subscriptions;

    public async ValueTask OnCandleAsync(LiveCandleUpdate update, CancellationToken cancellationToken = default)
    {
        // Candles for symbols without a child are dropped silently. The lookup ignores case.
        if (!_children.TryGetValue(update.Symbol, out var child))
        {
            return;
        }

        // Mark the just-closed candle's symbol to that bar's close so the
        // portfolio equity reflects this point in time, then run the
        // portfolio-wide risk check and hand its decision to the child.
        _portfolioExecutor.Mark(update.Symbol, update.Close);
        // Marking, equity, the peak update and the risk check all run before the gate is acquired.
        var totalEquity = _portfolioExecutor.ComputeEquity();
        _portfolioPeakEquity = Math.Max(_portfolioPeakEquity, totalEquity);

        var portfolioCtx = new Domain.Risk.PortfolioRiskContext(
            Timestamp: update.CloseTime,
            TotalEquity: totalEquity,
            TotalPeakEquity: _portfolioPeakEquity,
            CurrentDrawdownPercent: ComputePortfolioDrawdownPercent(totalEquity, _portfolioPeakEquity),
            TotalPositionNotional: _portfolioExecutor.ComputeGrossExposure(),
            TotalReserved: _capitalReservation?.TotalReserved ?? 0m,
            TotalCash: _portfolioExecutor.Cash,
            TotalFundingCost: _fundingCostTracker.TotalFundingCost,
            OpenPositionCount: _portfolioExecutor.OpenPositionCount,
            ChildCount: _children.Count);
        // The decision reflects the whole portfolio after this symbol's mark, not just the child
        // that receives it.
        var portfolioRiskDecision = _portfolioRiskManager.Check(portfolioCtx, _portfolioRiskProfile);

        // Holding the gate across the child's evaluation stops two children from trading against
        // the shared executor at once, and makes EmergencyStopAsync wait for it.
        await _portfolioGate.WaitAsync(cancellationToken);
        try
        {
            child.SetPortfolioRiskDecision(portfolioRiskDecision);
            await child.OnCandleAsync(update, cancellationToken);
        }
        finally
        {
            _portfolioGate.Release();
        }
    }

    /// <summary>
    /// Returns drawdown in percent. Peak 10,000 with equity 9,000 gives (1,000 / 10,000) × 100 =
    /// 10. Zero or negative peaks return 0 to avoid dividing by zero. Equity above peak clamps to
    /// 0.
    /// </summary>
    private static decimal ComputePortfolioDrawdownPercent(decimal totalEquity, decimal peakEquity)
    {
        if (peakEquity <= 0m)
        {
            return 0m;
        }
        var ddFraction = Math.Max(0m, (peakEquity - totalEquity) / peakEquity);
        return ddFraction * 100m;
    }

    public async ValueTask RefreshOrdersAsync(CancellationToken cancellationToken = default)
    {
        // Children are awaited one after another. An exception from one child leaves the later
        // children unrefreshed.
        foreach (var child in _children.Values)
        {
            await child.RefreshOrdersAsync(cancellationToken);
        }
    }

    public void MarkStopped()
    {
        foreach (var child in _children.Values)
        {
            child.MarkStopped();
        }
    }

    /// <summary>
    /// The same reason is recorded on each child, so State becomes Error as soon as any child holds
    /// it.
    /// </summary>
    public void MarkRuntimeError(string? reason = null)
    {
        foreach (var child in _children.Values)
        {
            child.MarkRuntimeError(reason);
        }
    }

    public async Task<EmergencyStopResult> EmergencyStopAsync(
        CancellationToken ct = default)
    {
        // Children are flagged Stopped before waiting on the gate, so State reports Stopped even
        // while an in-flight candle finishes.
        MarkStopped();

        // Serialize the portfolio's bulk-close pass against any concurrent
        // OnCandleAsync evaluation: while _portfolioGate is held, no candle
        // update can race the close pass.
        await _portfolioGate.WaitAsync(ct);
        try
        {
            // ToList captures the children before the stops start. The child stops run
            // concurrently. If any child throws, awaiting WhenAll rethrows after all of them
            // finish, and no aggregate is returned. Otherwise counts are summed, the flags are
            // true if any child reports them, and errors are flattened.
            var childResults = await Task.WhenAll(_children.Values.ToList().Select(c => c.EmergencyStopAsync(ct)));
            return new EmergencyStopResult(
                BotId,
                childResults.Sum(r => r.OrdersCancelled),
                childResults.Sum(r => r.OrdersFailed),
                childResults.Any(r => r.PositionClosed),
                childResults.Any(r => r.PositionCloseFailed),
                childResults.SelectMany(r => r.Errors).ToArray(),
                childResults);
        }
        finally
        {
            _portfolioGate.Release();
        }
    }

    public LiveStrategyBotRuntimeState CaptureRuntimeState()
    {
        var states = _children.Values.Select(c => c.CaptureRuntimeState()).ToList();
        // A guard for an empty child set, which the constructor's subscription check already
        // prevents.
        if (states.Count == 0)
            throw new InvalidOperationException("Portfolio bot has no children.");

        var totalCash = states.Sum(s => s.Cash);
        var totalRealizedPnl = states.Sum(s => s.RealizedPnl);
        var totalFees = states.Sum(s => s.TotalFees);
        // This is the sum of each child's own peak, which is not the same as the portfolio peak
        // kept in _portfolioPeakEquity.
        var totalPeakEquity = states.Sum(s => s.PeakEquity);
        var totalPositionQuantity = states.Sum(s => s.PositionQuantity);
        var totalTradeCount = states.Sum(s => s.TradeCount);
        var totalWinCount = states.Sum(s => s.WinCount);
        var totalLossCount = states.Sum(s => s.LossCount);
        // Uses the maximum, not the sum: children at 100 and 90 candles give 100 here.
        var totalClosedCandleCount = states.Max(s => s.ClosedCandleCount);
        // Keeps only the 50 newest events across all children. Behavior events are capped the same
        // way below.
        var allEvents = states.SelectMany(s => s.RecentEvents).OrderByDescending(e => e.OccurredAt).Take(50).ToList();
        var allBehaviorEvents = states.SelectMany(s => s.RecentBehaviorEvents)
            .OrderByDescending(e => e.Timestamp).Take(50).ToList();
        var allIdempotencyStates = states.SelectMany(s => s.OrderIdempotencyStates ?? [])
            .ToList();

        // Fields that are not overridden below come from whichever child the dictionary enumerates
        // first.
        var head = states[0];
        return head with
        {
            // Strip the child Symbol so the aggregate state belongs to the
            // portfolio BotId rather than a single symbol.
            Symbol = null,
            Cash = totalCash,
            RealizedPnl = totalRealizedPnl,
            TotalFees = totalFees,
            PeakEquity = totalPeakEquity,
            PositionQuantity = totalPositionQuantity,
            PositionAveragePrice = 0m,
            TradeCount = totalTradeCount,
            WinCount = totalWinCount,
            LossCount = totalLossCount,
            ClosedCandleCount = totalClosedCandleCount,
            RecentEvents = allEvents,
            RecentBehaviorEvents = allBehaviorEvents,
            OrderIdempotencyStates = allIdempotencyStates
        };
    }

    public void RestoreRuntimeState(LiveStrategyBotRuntimeState state)
    {
        ArgumentNullException.ThrowIfNull(state, nameof(state));
        // A null Symbol marks an aggregate state like the one CaptureRuntimeState returns. The
        // aggregate itself is not applied. Each child reloads its own saved state by its own
        // BotId, and without a BotStateStore nothing is restored.
        if (state.Symbol is null)
        {
            foreach (var child in _children.Values)
            {
                var childState = _botStateStore?.Load(child.BotId);
                if (childState is not null)
                    child.RestoreRuntimeState(childState);
            }
            return;
        }
        // A per-symbol state goes to the matching child. Unknown symbols are ignored.
        if (_children.TryGetValue(state.Symbol, out var actual))
            actual.RestoreRuntimeState(state);
    }

    public LiveStrategyBotSnapshot GetSnapshot()
    {
        // Sorting by symbol makes firstSnapshot, the base of the returned record, the
        // alphabetically first child.
        var childSnapshots = _children.Values
            .Select(item => item.GetSnapshot())
            .OrderBy(item => item.Subscription.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var firstSnapshot = childSnapshots[0];
        // Computed once and reused for every symbol row and the portfolio totals, so all rows show
        // the same equity.
        var equity = _portfolioExecutor.ComputeEquity();

        var symbolStates = childSnapshots.Select(item =>
        {
            var normalizedSymbol = item.Subscription.Symbol.Trim().ToUpperInvariant();
            decimal? lastTick = null;
            decimal? lastClose = null;
            DateTimeOffset? lastTickAt = null;

            // A tick counts only when it is positive. Its timestamp is the child's
            // LastEvaluatedAt.
            if (item.LastTickBySymbol is not null &&
                item.LastTickBySymbol.TryGetValue(normalizedSymbol, out var tickPrice) &&
                tickPrice is > 0m)
            {
                lastTick = tickPrice;
                lastTickAt = item.LastEvaluatedAt;
            }

            // A positive last close is kept as well. Its close time becomes the price timestamp
            // only when there was no usable tick.
            if (item.LastClosedCandle?.Close is > 0m and var closePrice)
            {
                lastClose = closePrice;
                lastTickAt ??= item.LastClosedCandle.CloseTime;
            }

            // The child's own status for the symbol wins. Without one, the status is "ready" if
            // any price was found, otherwise "warmingUp".
            var feedStatus = item.FeedStatusBySymbol is not null &&
                item.FeedStatusBySymbol.TryGetValue(normalizedSymbol, out var snapshotStatus)
                    ? snapshotStatus
                    : lastTick is not null || lastClose is not null ? "ready" : "warmingUp";

            // An unhealthy market snapshot overrides every symbol's status with "disconnected".
            if (!_marketHealth.IsHealthy)
            {
                feedStatus = "disconnected";
            }

            // Cash and Equity are the shared portfolio values, repeated on every symbol row.
            return new LiveSymbolRuntimeSnapshot(
                Symbol: normalizedSymbol,
                Cash: _portfolioExecutor.Cash,
                Equity: equity,
                PositionQuantity: item.PositionQuantity,
                PositionAveragePrice: item.PositionAveragePrice,
                LastSignalType: item.LastSignalType,
                LastSignalReason: item.LastSignalReason,
                LastDecisionAt: item.LastDecisionAt,
                LastEvaluatedAt: item.LastEvaluatedAt,
                LastTick: lastTick,
                LastClose: lastClose,
                PriceUpdatedAt: lastTickAt,
                FeedStatus: feedStatus);
        }).ToArray();
        // Each list merges children newest first. Trades and trade summaries are capped at 50,
        // while events and orders are capped at 100.
        var recentTrades = childSnapshots
            .SelectMany(item => item.RecentTrades)
            .OrderByDescending(item => item.ClosedAt)
            .Take(50)
            .ToArray();
        var tradeSummaries = childSnapshots
            .SelectMany(item => item.TradeSummaries)
            .OrderByDescending(item => item.ClosedAt)
            .Take(50)
            .ToArray();
        var recentEvents = childSnapshots
            .SelectMany(item => item.RecentEvents)
            .OrderByDescending(item => item.OccurredAt)
            .Take(100)
            .ToArray();
        var recentBehaviorEvents = childSnapshots
            .SelectMany(item => item.RecentBehaviorEvents)
            .OrderByDescending(item => item.Timestamp)
            .Take(100)
            .ToArray();
        var recentOrders = childSnapshots
            .SelectMany(item => item.RecentOrders)
            .OrderByDescending(item => item.UpdatedAt)
            .Take(100)
            .ToArray();
        var orderSummaries = childSnapshots
            .SelectMany(item => item.OrderSummaries)
            .OrderByDescending(item => item.UpdatedAt)
            .Take(100)
            .ToArray();
        var statistics = BuildPortfolioStatistics(childSnapshots);
        // Only non-zero positions are listed. The sign picks the side, and Quantity is the
        // absolute size, so -2 becomes Short with quantity 2.
        var currentPositions = childSnapshots
            .Where(item => item.PositionQuantity != 0m)
            .Select(item => new LiveCurrentPositionSnapshot(
                Symbol: item.Subscription.Symbol,
                CredentialId: item.CredentialId,
                Exchange: item.Subscription.Exchange,
                MarketType: item.Subscription.MarketType,
                Side: item.PositionQuantity > 0m ? "Long" : "Short",
                Quantity: Math.Abs(item.PositionQuantity),
                SignedQuantity: item.PositionQuantity,
                AveragePrice: item.PositionAveragePrice,
                MarkPrice: item.LastClosedCandle?.Close > 0m ? item.LastClosedCandle.Close : null,
                UnrealizedPnl: item.Statistics.UnrealizedPnl,
                OpenedAt: null,
                StopLossPrice: item.ActivePositionProtection?.StopLossPrice,
                TakeProfitPrice: item.ActivePositionProtection?.TakeProfitPrice,
                UpdatedAt: item.LastEvaluatedAt,
                TradeId: item.ActiveTradeId,
                PositionEpoch: item.ActiveTradeId is null ? null : item.ActiveTradeEpoch))
            .ToArray();

        // Fields not overridden here come from the alphabetically first child's snapshot.
        return firstSnapshot with
        {
            BotId = BotId,
            State = State,
            MarketHealth = _marketHealth,
            Cash = _portfolioExecutor.Cash,
            Equity = equity,
            PositionQuantity = symbolStates.Sum(item => Math.Abs(item.PositionQuantity)),
            PositionAveragePrice = 0m,
            Statistics = statistics,
            RecentTrades = recentTrades,
            TradeSummaries = tradeSummaries,
            RecentEvents = recentEvents,
            RecentBehaviorEvents = recentBehaviorEvents,
            RecentOrders = recentOrders,
            OrderSummaries = orderSummaries,
            Subscriptions = _subscriptions,
            SymbolStates = symbolStates,
            CurrentPositions = currentPositions,
            // Aggregated per-symbol last ticks.
            LastTickBySymbol = symbolStates
                .Where(item => item.LastTick.HasValue)
                .ToDictionary(item => item.Symbol, item => item.LastTick, StringComparer.OrdinalIgnoreCase),
            FeedStatusBySymbol = symbolStates.ToDictionary(
                item => item.Symbol,
                item => item.FeedStatus,
                StringComparer.OrdinalIgnoreCase)
        };
    }

    public IReadOnlyList<Candle> GetRecentCandles(int limit = 120, string? symbol = null)
    {
        // A blank symbol falls back to the first subscription. An unknown symbol returns an empty
        // list instead of throwing.
        var normalized = string.IsNullOrWhiteSpace(symbol)
            ? _subscriptions[0].Symbol
            : symbol.Trim().ToUpperInvariant();

        if (!_children.TryGetValue(normalized, out var child))
        {
            return [];
        }

        return child.GetRecentCandles(limit, normalized);
    }

    public void WarmUpHistory(IReadOnlyList<Candle> candles, string? symbol = null)
    {
        // Candles are grouped by their own symbol, ignoring case. When a symbol filter is given,
        // other groups are skipped. Groups with no child are dropped.
        foreach (var group in candles.GroupBy(candle => candle.Symbol, StringComparer.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(symbol) &&
                !string.Equals(symbol, group.Key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (_children.TryGetValue(group.Key, out var child))
            {
                child.WarmUpHistory(group.ToArray(), group.Key);
            }
        }
    }

    public async ValueTask<LiveOrderSnapshot?> CancelOrderAsync(string localOrderId, CancellationToken cancellationToken = default)
    {
        foreach (var child in _children.Values)
        {
            // Children are asked in turn, and the first non-null result is returned without asking
            // the rest. Null means no child owned the order id.
            var cancelled = await child.CancelOrderAsync(localOrderId, cancellationToken);
            if (cancelled is not null)
            {
                return cancelled;
            }
        }

        return null;
    }

    public async ValueTask<LiveExecutionReconciliation> ReconcileAsync(CancellationToken cancellationToken = default)
    {
        var last = (LiveExecutionReconciliation?)null;
        foreach (var child in _children.Values)
        {
            // Every child is reconciled, but only the last child's result is returned.
            last = await child.ReconcileAsync(cancellationToken);
        }

        return last ?? throw new InvalidOperationException("Portfolio bot has no child bot to reconcile.");
    }

    public async ValueTask TryReconcileOnStartupAsync(CancellationToken cancellationToken = default)
    {
        foreach (var child in _children.Values)
        {
            await child.TryReconcileOnStartupAsync(cancellationToken);
        }
    }

    public async ValueTask<bool> ResumeAfterProtectionAsync(CancellationToken cancellationToken = default)
    {
        var resumed = false;
        foreach (var child in _children.Values)
        {
            // A compound | never short-circuits, so every child attempts to resume. The result is
            // true if any child resumed.
            resumed |= await child.ResumeAfterProtectionAsync(cancellationToken);
        }

        return resumed;
    }

    /// <summary>
    /// Looks for a "portfolioRisk" key, ignoring case. Its value may be a typed dictionary or a
    /// JSON object, and nested values stay as JsonElement. Any other value shape is skipped and the
    /// search continues. The result is null if nothing matches.
    /// </summary>
    private static Domain.Risk.PortfolioRiskProfile? ParsePortfolioRiskProfile(
        IReadOnlyDictionary<string, object?>? riskConfig)
    {
        if (riskConfig is null)
        {
            return null;
        }

        foreach (var pair in riskConfig)
        {
            if (!string.Equals(pair.Key, "portfolioRisk", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (pair.Value is IReadOnlyDictionary<string, object?> typed)
            {
                return Domain.Risk.PortfolioRiskProfile.FromDictionary(typed);
            }

            if (pair.Value is JsonElement element && element.ValueKind == JsonValueKind.Object)
            {
                var dictionary = element.EnumerateObject()
                    .ToDictionary(
                        property => property.Name,
                        property => (object?)property.Value,
                        StringComparer.OrdinalIgnoreCase);
                return Domain.Risk.PortfolioRiskProfile.FromDictionary(dictionary);
            }
        }

        return null;
    }

    private LiveStrategyBot CreateChildBot(
        LiveStrategyBotDefinition definition,
        LiveCandleSubscription subscription,
        IEnumerable<LiveTradeJournalEntry>? historicalTrades,
        Action<LiveTradeJournalEntry>? onTradeClosed,
        Func<LiveCandleSubscription, DateTimeOffset, int, CancellationToken, ValueTask<IReadOnlyList<Candle>>>? warmupLoader,
        int requiredWarmupCandles,
        EventLogWriter? eventLog)
    {
        // The child copy carries a single subscription, and Subscriptions is cleared so the child
        // sees only its own symbol. Example id: "abc::XYZ".
        var childDefinition = definition with
        {
            BotId = $"{BotId}::{subscription.Symbol}",
            Subscription = subscription,
            Subscriptions = null
        };

        // Every child shares the portfolio executor and the same reservation, store and
        // funding-tracker instances, so their fills and costs add up in one place.
        return new LiveStrategyBot(
            childDefinition,
            _portfolioExecutor,
            historicalTrades,
            onTradeClosed,
            warmupLoader,
            requiredWarmupCandles,
            pendingOrderStore: _pendingOrderStore,
            userDataStream: _userDataStream,
            capitalReservation: _capitalReservation,
            botStateStore: _botStateStore,
            safetySettingsStore: _safetySettingsStore,
            precisionCache: _precisionCache,
            executionOptions: _executionOptions,
            timeProvider: _timeProvider,
            marginCalculator: _marginCalculator,
            fundingCostTracker: _fundingCostTracker,
            eventLog: eventLog);
    }

    private LiveStrategyBotStatistics BuildPortfolioStatistics(IReadOnlyList<LiveStrategyBotSnapshot> snapshots)
    {
        var totalRealizedPnl = snapshots.Sum(item => item.Statistics.RealizedPnl);
        var totalUnrealizedPnl = snapshots.Sum(item => item.Statistics.UnrealizedPnl);
        var totalClosedTradeCount = snapshots.Sum(item => item.Statistics.TradeCount);
        var totalWinCount = snapshots.Sum(item => item.Statistics.WinCount);
        var totalLossCount = snapshots.Sum(item => item.Statistics.LossCount);
        var totalFees = snapshots.Sum(item => item.Statistics.TotalFees);
        // Win rate is a fraction, not a percent: 3 wins in 4 trades give 0.75. It is 0 when there
        // are no closed trades, to avoid dividing by zero.
        var winRate = totalClosedTradeCount <= 0 ? 0m : (decimal)totalWinCount / totalClosedTradeCount;
        return new LiveStrategyBotStatistics(
            totalRealizedPnl,
            totalUnrealizedPnl,
            totalClosedTradeCount,
            totalWinCount,
            totalLossCount,
            snapshots.DefaultIfEmpty().Max(item => item?.Statistics.ConsecutiveLossCount ?? 0),
            winRate,
            totalClosedTradeCount <= 0 ? 0m : totalRealizedPnl / totalClosedTradeCount,
            totalFees,
            Math.Max(Definition.InitialCash, _portfolioExecutor.ComputeEquity()),
            0m);
    }
}
