/*
 * Handles streaming candle updates for one live trading bot and exposes its state as snapshots.
 * OnCandleAsync runs under a gate so that only one update is processed at a time. Unclosed candles
 * are used only for intraday protection checks. Closed candles are filtered for duplicates,
 * ordering, gaps and staleness, then evaluated by the strategy (and an optional shadow strategy),
 * checked against position protection and finally applied as a signal. A portfolio risk decision
 * set through SetPortfolioRiskDecision is cleared after every candle, so it must be set just
 * before the candle it is meant for. GetSnapshot and CaptureRuntimeState copy the current fields
 * into records.
 */
using Dalnono.Backtest.Backtest;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Signals;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.Strategies;
using Dalnono.Strategies.Abstractions;

namespace Dalnono.LiveTrading;

public sealed partial class LiveStrategyBot
{
    public LiveStrategyBotDefinition Definition { get; }
    public StrategyExecutionCompatibilityReport? StartupCompatibilityReport => _startupReport;

    /// <summary>
    /// Picks the AST strategy only when the evaluator mode is Ast and a pipeline is available;
    /// otherwise it builds the strategy from the mapped template id and config. For example, mode
    /// Ast with neither pipeline set falls back to the template strategy.
    /// </summary>
    internal static IStrategy SelectStrategyForBot(
        LiveStrategyBotDefinition definition,
        LegacyExecutionMappingResult mappedExecution,
        IReadOnlyDictionary<string, object> strategyConfig,
        StrategyPipelineDefinition? resolvedPipeline = null)
    {
        // A pipeline on the definition itself takes precedence over the resolved pipeline passed
        // in.
        var astPipeline = definition.StrategyDefinition ?? resolvedPipeline;
        if (definition.EvaluatorMode == StrategyEvaluatorMode.Ast && astPipeline is not null)
        {
            return StrategyFactory.CreateAstStrategy(astPipeline);
        }

        return LiveStrategyFactory.Create(mappedExecution.StrategyTemplateId, strategyConfig);
    }

    public IReadOnlyCollection<LiveCandleSubscription> Subscriptions { get; }

    /// <summary>
    /// The stored decision lasts for at most one candle, because OnCandleAsync resets it to null in
    /// its finally block whether or not the candle succeeded. Passing null clears it immediately.
    /// </summary>
    public void SetPortfolioRiskDecision(PortfolioRiskCheckResult? decision)
    {
        _portfolioRiskDecision = decision;
    }

    public LiveBotState State => _state;

    public LiveMarketHealthSnapshot MarketHealth => _marketHealth;

    /// <summary>
    /// Null is rejected; the snapshot is replaced as a whole and drives the feed status reported by
    /// BuildSingleBotFeedStatusBySymbol.
    /// </summary>
    public void SetMarketHealth(LiveMarketHealthSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _marketHealth = snapshot;
    }

    /// <summary>
    /// When a portfolio cash source is attached its Cash is used, even if that value is zero; the
    /// bot's own cash is the fallback only when no source exists.
    /// </summary>
    private decimal ReconciliationCash => _portfolioCashSource?.Cash ?? _cash;

    /// <summary>
    /// Returns true if the User Data Stream is connected and has received
    /// a heartbeat within the last 120 seconds.
    /// </summary>
    public bool IsUserDataStreamHealthy
    {
        get
        {
            // The "!= true" check also covers a missing stream, so a null stream, a disconnected
            // one and one that never sent a heartbeat all report unhealthy.
            if (_userDataStream?.IsConnected != true || !_userDataStream.LastHeartbeat.HasValue)
            {
                return false;
            }
            // The comparison is strict, so a heartbeat exactly 120 seconds old counts as
            // unhealthy. Current time comes from the injected time provider.
            return _timeProvider.UtcNow - _userDataStream.LastHeartbeat.Value < TimeSpan.FromSeconds(120);
        }
    }

    public async ValueTask OnCandleAsync(LiveCandleUpdate update, CancellationToken cancellationToken = default)
    {
        // This state check runs before the gate is taken, so updates for a stopped or errored bot
        // return without waiting.
        if (_state is LiveBotState.Stopped or LiveBotState.Error)
        {
            return;
        }

        // If cancellation fires while waiting, the exception is thrown before the try block, so
        // the finally does not release a gate that was never acquired.
        await _gate.WaitAsync(cancellationToken);
        // Only controls whether RefreshOperationalState runs; an exception skips the refresh but
        // still clears the risk decision and releases the gate.
        var completedSuccessfully = false;
        try
        {
            var candle = ToCandle(update);
            // Recorded before the closed check, so even unclosed updates count as a realtime price
            // for feed status and mark price.
            _lastStreamingCandle = candle;

            // Unclosed candles never enter history or reach the strategy; they only trigger
            // intraday protection, and only while a position is open and protection is active.
            if (!update.IsClosed)
            {
                if (_position.Quantity != 0m && _activeTradeProtection is not null)
                {
                    await EvaluatePositionProtectionAsync(candle, cancellationToken, isIntraday: true);
                    completedSuccessfully = true;
                    return;
                }

                completedSuccessfully = true;
                return;
            }

            if (_history.Count == 0)
            {
                // With empty history the first closed candle anchors a warm-up; if the warm-up
                // loads a bar with this same open time, the duplicate check below drops the live
                // candle.
                await WarmUpFromRealtimeAnchorAsync(candle, cancellationToken);
            }

            if (_history.Count > 0 && _history[^1].OpenTime == candle.OpenTime)
            {
                AddEvent("duplicate_candle_ignored", LiveTradingMessages.DuplicateCandle(candle.Symbol, candle.Interval, candle.OpenTime.ToString("O")), candle.CloseTime, price: candle.Close);
                completedSuccessfully = true;
                return;
            }

            if (_history.Count > 0 && candle.OpenTime < _history[^1].OpenTime)
            {
                AddEvent("out_of_order_candle", LiveTradingMessages.OutOfOrderCandle(candle.Symbol, candle.Interval, candle.OpenTime.ToString("O")), candle.CloseTime, price: candle.Close);
                completedSuccessfully = true;
                return;
            }

            if (_history.Count > 0)
            {
                // The gap is measured between open times. For example, if the interval resolves to
                // one minute, a last open of 10:00 and a new open of 10:03 give three minutes,
                // which exceeds one minute and logs a data gap; exactly one minute is the normal
                // case.
                var expected = candle.OpenTime - _history[^1].OpenTime;
                var fallback = ResolveCandleInterval(candle.Interval);
                if (expected > fallback)
                {
                    AddEvent("data_gap", LiveTradingMessages.CandleDataGap(_history[^1].CloseTime.ToString("O"), candle.OpenTime.ToString("O")), candle.CloseTime, price: candle.Close);
                    // With an open position history is kept and only a warning is logged; when
                    // flat, history is cleared, so indicators start again from the new candle.
                    if (_position.Quantity != 0m)
                    {
                        AddEvent("data_gap_active_position", LiveTradingMessages.DataGapActivePosition(_history[^1].CloseTime.ToString("O"), candle.OpenTime.ToString("O")), candle.CloseTime, price: candle.Close);
                    }
                    else
                    {
                        _history.Clear();
                    }
                }
            }

            _history.Add(candle);
            // Captured before being overwritten so that the stale check below compares against the
            // previous close time.
            var previousEvaluatedAt = _lastEvaluatedAt;
            _lastEvaluatedAt = candle.CloseTime;
            // External updates and the margin call check run for every accepted closed candle,
            // including ones later skipped as stale.
            ApplyExternalUpdates();
            await EvaluateMarginCallAsync(candle, cancellationToken);

            if (previousEvaluatedAt.HasValue)
            {
                // The stale limit is three intervals between close times. With a one-minute
                // interval, a previous close of 10:00:59 and a new close of 10:04:59 give 240
                // seconds, which exceeds 180, so the candle is skipped. A skipped candle stays in
                // history and updates equity stats, but it is not counted and not evaluated.
                var maxClosedCandleAge = ResolveCandleInterval(candle.Interval) * 3d;
                var closedCandleAge = candle.CloseTime - previousEvaluatedAt.Value;
                if (closedCandleAge > maxClosedCandleAge)
                {
                    AddEvent(
                        "stale_skip",
                        $"Stale candle skipped: {candle.Symbol} {candle.Interval} gap={(int)closedCandleAge.TotalSeconds}s > max={(int)maxClosedCandleAge.TotalSeconds}s.",
                        candle.CloseTime,
                        price: candle.Close);
                    _lastClosedCandle = candle;
                    UpdateEquityStats(candle.Close);
                    completedSuccessfully = true;
                    return;
                }
            }

            // Counts only candles that reach strategy evaluation.
            _closedCandleCount++;
            UpdateEquityStats(candle.Close);
            _pipelineState = new PipelineNodeRuntimeState(LiveTradingMessages.PipelineRunning, LiveTradingMessages.PipelineKlineUpdated, candle.CloseTime);
            // BarIndex is the index of the current bar, which is always the last one added to
            // history.
            var context = new StrategyContext
            {
                CurrentBar = candle,
                History = _history,
                CurrentPosition = _position,
                Cash = _cash,
                Equity = ComputeEquity(candle.Close),
                BarIndex = _history.Count - 1
            };
            // The indicators and series cache created for this evaluation are kept so that other
            // members can read the values the strategy computed.
            _currentIndicators = context.Indicators;
            _currentSeriesCache = context.SeriesCache;
            var signal = _strategy.Evaluate(context);
            // The shadow strategy sees the same context, but its signal is never traded; only a
            // difference in signal type is logged.
            if (_astShadowStrategy is not null)
            {
                var shadowSignal = _astShadowStrategy.Evaluate(context);
                if (shadowSignal.Type != signal.Type)
                {
                    AddEvent("shadow_divergence", LiveTradingMessages.ShadowDivergence(signal.Type.ToString(), shadowSignal.Type.ToString(), signal.Reason, shadowSignal.Reason, context.BarIndex), candle.CloseTime, signalType: signal.Type.ToString(), price: candle.Close);
                }
            }

            _lastSignal = signal;
            _lastDecisionAt = candle.CloseTime;
            // A Hold signal is shown as "no signal" and "no trade decision"; any other type is
            // shown by its name.
            _signalState = new PipelineNodeRuntimeState(signal.Type == SignalType.Hold ? LiveTradingMessages.NoSignal : signal.Type.ToString(), signal.Reason, candle.CloseTime);
            _lastDecision = signal.Type == SignalType.Hold ? LiveTradingMessages.NoTradeDecision : signal.Type.ToString();
            _lastDecisionReason = signal.Reason ?? LiveTradingMessages.SignalEvaluationComplete;
            if (signal.Type != SignalType.Hold)
            {
                AddEvent("signal", signal.Reason ?? signal.Type.ToString(), candle.CloseTime, signalType: signal.Type.ToString(), price: candle.Close);
            }

            // A true result means protection handled this candle, so the strategy signal is not
            // applied.
            if (await EvaluatePositionProtectionAsync(candle, cancellationToken, isIntraday: false))
            {
                _lastClosedCandle = candle;
                completedSuccessfully = true;
                return;
            }

            MaybeAddTimeStopImminentEvent(candle);

            // While protection is active, every signal is withheld except in paper execution mode.
            // Hold signals also stop here, but they log no blocked or pause event.
            if (_isTradeProtected && _orderExecutor.ExecutionMode != "paper")
            {
                if (signal.Type != SignalType.Hold)
                {
                    AddEvent("signal_blocked", _protectionReason ?? LiveTradingMessages.ProtectionTemporarilyProtected, candle.CloseTime, signalType: signal.Type.ToString(), price: candle.Close);
                    AddBehaviorEvent(StrategyBehaviorActionType.Pause, BuildProtectionPauseSummary(), candle.CloseTime, riskState: StrategyBehaviorRiskState.Danger);
                }

                _lastClosedCandle = candle;
                completedSuccessfully = true;
                return;
            }

            // Passive behavior is recorded before the signal is applied.
            MaybeAddPassiveBehavior(signal, candle);

            await ApplySignalAsync(signal, candle, cancellationToken);

            // The duplicate, out-of-order and unclosed paths leave the last closed candle
            // unchanged.
            _lastClosedCandle = candle;
            completedSuccessfully = true;
        }
        finally
        {
            if (completedSuccessfully)
            {
                // Runs only on paths that reached completion; an exception leaves operational
                // state as it was.
                RefreshOperationalState();
            }
            // Reset on every path, including failures, so a decision cannot carry over to a later
            // candle.
            _portfolioRiskDecision = null;
            _gate.Release();
        }
    }

    public LiveStrategyBotSnapshot GetSnapshot()
    {
        // A single mark price read is reused for equity, unrealized PnL, statistics, the last tick
        // and diagnostics, so these parts of the snapshot agree with each other.
        var currentMarkPrice = GetCurrentMarkPrice();
        // There is always exactly one entry, even when the bot is flat. For example, a signed
        // quantity of -0.5 gives Side "Short", Quantity 0.5 and SignedQuantity -0.5. The epoch is
        // reported only while a trade id exists.
        var currentPositions = new List<LiveCurrentPositionSnapshot>
        {
            new(
                Definition.Subscription.Symbol,
                Definition.CredentialId,
                Definition.Subscription.Exchange,
                Definition.Subscription.MarketType,
                Side: _position.Quantity > 0m ? "Long" : _position.Quantity < 0m ? "Short" : "Flat",
                Quantity: Math.Abs(_position.Quantity),
                SignedQuantity: _position.Quantity,
                AveragePrice: _position.AveragePrice,
                MarkPrice: currentMarkPrice > 0m ? currentMarkPrice : null,
                UnrealizedPnl: ComputeUnrealizedPnl(currentMarkPrice),
                OpenedAt: _activeTradeOpenedAt,
                StopLossPrice: _activeTradeProtection?.StopLossPrice,
                TakeProfitPrice: _activeTradeProtection?.TakeProfitPrice,
                UpdatedAt: _lastEvaluatedAt,
                TradeId: _activeTradeId,
                PositionEpoch: _activeTradeId is null ? null : _activeTradeEpoch)
        };
        // Config dictionaries are copied into new case-insensitive dictionaries, recent lists are
        // sorted newest first, and the multi-symbol fields Subscriptions and SymbolStates are null
        // for this single-symbol bot.
        return new LiveStrategyBotSnapshot(
            BotId: BotId,
            State: _state,
            Subscription: Definition.Subscription,
            StrategyTemplateId: Definition.StrategyTemplateId,
            StrategyConfig: new Dictionary<string, object?>(_strategyConfig, StringComparer.OrdinalIgnoreCase),
            RiskConfig: new Dictionary<string, object?>(_riskConfig, StringComparer.OrdinalIgnoreCase),
            RiskProfile: _riskProfile,
            PositionProtection: _positionProtectionSettings,
            TradeFilter: _tradeFilterOptions,
            ActivePositionProtection: _activeTradeProtection,
            CapitalConfig: new Dictionary<string, object?>(_capitalConfig, StringComparer.OrdinalIgnoreCase),
            CredentialId: Definition.CredentialId,
            CredentialLabel: Definition.CredentialLabel,
            ExecutionMode: _orderExecutor.ExecutionMode,
            InitialCash: Definition.InitialCash,
            Cash: _cash,
            Equity: ComputeEquity(currentMarkPrice),
            OrderQuantity: Definition.OrderQuantity,
            CurrentMoneyStep: _moneyManagementState.CurrentMoneyStep,
            LastTradePnL: _moneyManagementState.LastTradePnL,
            LastTradeResult: _moneyManagementState.LastTradeResult.ToString(),
            LastCalculatedOrderSize: _moneyManagementState.LastCalculatedOrderSize,
            MoneyManagement: _moneyManagementSummary,
            PositionQuantity: _position.Quantity,
            PositionAveragePrice: _position.AveragePrice,
            ClosedCandleCount: _closedCandleCount,
            LastSignalType: _lastSignal?.Type.ToString(),
            LastSignalReason: _lastSignal?.Reason,
            LastDecisionAt: _lastDecisionAt,
            LastClosedCandle: _lastClosedCandle,
            IsTradeProtected: _isTradeProtected,
            ProtectionKind: _protectionKind,
            ProtectionReason: _protectionReason,
            ProtectionCanResume: _protectionCanResume,
            Statistics: BuildStatisticsSnapshot(currentMarkPrice),
            DailyPnl: BuildDailyPnlSummary(),
            WeeklyPnl: BuildWeeklyPnlSummary(),
            RecentTrades: _recentTrades.OrderByDescending(item => item.ClosedAt).ToList(),
            TradeSummaries: BuildTradeSummaries(),
            RecentEvents: _recentEvents.OrderByDescending(item => item.OccurredAt).ToList(),
            RecentBehaviorEvents: _recentBehaviorEvents.OrderByDescending(item => item.Timestamp).ToList(),
            OrderSummaries: BuildOrderSummaries(),
            RecentOrders: _recentOrders.OrderByDescending(item => item.UpdatedAt).ToList(),
            LastReconciliation: _lastReconciliation,
            StrategyName: _strategyPipeline.Name ?? _strategyPipeline.SourceAst?.Name ?? Definition.StrategyTemplateId,
            StrategyVersion: _strategyPipeline.SourceAst?.SchemaVersion.ToString(),
            StrategySummary: _executablePipeline.Summary,
            PipelineState: _pipelineState,
            FilterState: _filterState,
            SignalState: _signalState,
            RiskState: _riskState,
            PositionSizingState: _positionSizingState,
            LastDecision: _lastDecision,
            LastDecisionReason: _lastDecisionReason,
            LastEvaluatedAt: _lastEvaluatedAt,
            ActiveTradeId: _activeTradeId,
            ActiveTradeEpoch: _activeTradeEpoch,
            PositionDiagnostic: BuildPositionDiagnostic(currentMarkPrice),
            Subscriptions: null,
            SymbolStates: null,
            CurrentPositions: currentPositions,
            LastTickBySymbol: BuildSingleBotLastTickBySymbol(currentMarkPrice),
            FeedStatusBySymbol: BuildSingleBotFeedStatusBySymbol(),
            StrategyEntrySummary: _executablePipeline.EntrySummary,
            StrategyExitSummary: _executablePipeline.ExitSummary,
            ConfiguredAfterMaxStepAction: _moneyManagementConfig.AfterMaxStepAction.ToString()) { MarketHealth = _marketHealth };
    }

    private IReadOnlyDictionary<string, decimal?> BuildSingleBotLastTickBySymbol(decimal currentMarkPrice)
    {
        // The key is trimmed and upper-cased, and lookups on the dictionary ignore case.
        var symbolKey = Definition.Subscription.Symbol.Trim().ToUpperInvariant();
        // A mark price of zero or less is reported as null rather than as a price.
        var lastTick = currentMarkPrice > 0m ? currentMarkPrice : (decimal?)null;
        var result = new Dictionary<string, decimal?>(StringComparer.OrdinalIgnoreCase)
        {
            [symbolKey] = lastTick
        };
        return result;
    }

    private IReadOnlyDictionary<string, string> BuildSingleBotFeedStatusBySymbol()
    {
        var symbolKey = Definition.Subscription.Symbol.Trim().ToUpperInvariant();
        var hasRealtimePrice = (_lastStreamingCandle?.Close ?? 0m) > 0m;
        var hasClosedPrice = (_lastClosedCandle?.Close ?? 0m) > 0m;
        // An unhealthy market reports "disconnected" whatever prices are known. Otherwise a
        // positive close on either the streaming or the last closed candle reports "ready"; with
        // neither it reports "warmingUp".
        var status = !_marketHealth.IsHealthy
            ? "disconnected"
            : hasRealtimePrice || hasClosedPrice
                ? "ready"
                : "warmingUp";
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [symbolKey] = status
        };
        return result;
    }

    /// <summary>
    /// Lists are copied with ToList, so later additions to the bot's lists do not change the
    /// captured state. Enum values are stored as strings, and only the values of the idempotency
    /// cache are kept, not its keys.
    /// </summary>
    public LiveStrategyBotRuntimeState CaptureRuntimeState() => new(
        Cash: _cash,
        RealizedPnl: _realizedPnl,
        TotalFees: _totalFees,
        PeakEquity: _peakEquity,
        MaxDrawdownRatio: _maxDrawdownRatio,
        PositionQuantity: _position.Quantity,
        PositionAveragePrice: _position.AveragePrice,
        ActiveTradeRealizedGrossPnl: _activeTradeRealizedGrossPnl,
        ActiveTradeAccumulatedFees: _activeTradeAccumulatedFees,
        ActiveTradeId: _activeTradeId,
        ActiveTradeDirection: _activeTradeDirection,
        ActiveTradeEntryQuantity: _activeTradeEntryQuantity,
        ActiveTradeEntryPrice: _activeTradeEntryPrice,
        ActiveTradeOpenedAt: _activeTradeOpenedAt,
        ActiveTradeOpenReason: _activeTradeOpenReason,
        ActiveTradeProtection: _activeTradeProtection,
        ActiveTradeEpoch: _activeTradeEpoch,
        TradeCount: _tradeCount,
        WinCount: _winCount,
        LossCount: _lossCount,
        ClosedCandleCount: _closedCandleCount,
        LastClosedCandle: _lastClosedCandle,
        LastStreamingCandle: _lastStreamingCandle,
        History: _history.ToList(),
        RecentTrades: _recentTrades.ToList(),
        JournalTrades: _journalTrades.ToList(),
        RecentOrders: _recentOrders.ToList(),
        RecentEvents: _recentEvents.ToList(),
        RecentBehaviorEvents: _recentBehaviorEvents.ToList(),
        Symbol: Definition.Subscription.Symbol,
        CurrentMoneyStep: _moneyManagementState.CurrentMoneyStep,
        LastTradePnL: _moneyManagementState.LastTradePnL,
        LastTradeResult: _moneyManagementState.LastTradeResult.ToString(),
        LastCalculatedOrderSize: _moneyManagementState.LastCalculatedOrderSize,
        CumulativeRoundingShortfall: _moneyManagementState.CumulativeRoundingShortfall,
        CumulativeSequenceCost: _moneyManagementState.CumulativeSequenceCost,
        OrderIdempotencyStates: _idempotencyCache.Values.ToList(),
        ConsecutiveLossCooldownExpiresAt: _consecutiveLossPauseState.CooldownExpiresAt,
        AfterMaxStepCooldownUntilUtc: _moneyManagementState.AfterMaxStepCooldownUntilUtc,
        LastAfterMaxStepAction: _moneyManagementState.LastAfterMaxStepAction.ToString(),
        LastAfterMaxStepTriggeredAtUtc: _moneyManagementState.LastAfterMaxStepTriggeredAtUtc,
        LastAfterMaxStepReason: _moneyManagementState.LastAfterMaxStepReason,
        ConfiguredAfterMaxStepAction: _moneyManagementConfig.AfterMaxStepAction.ToString(),
        IsTradeProtected: _isTradeProtected,
        ProtectionKind: _protectionKind,
        ProtectionReason: _protectionReason,
        ProtectionCanResume: _protectionCanResume,
        ActiveTradeEntryClosedCandleCount: _activeTradeEntryClosedCandleCount,
        ConsecutiveLossPauseLossCount: _consecutiveLossPauseState.ConsecutiveLosses);
}
