/*
 * Restores a bot from a saved runtime snapshot into a fresh, flat instance. The position is
 * rebuilt through one synthetic fill, and accounting, protection, money-management and
 * order-idempotency data are copied back, with the rolling lists trimmed. The file also turns the
 * rolling trade and order lists into summaries, which are newest first. It serves recent candles
 * with the in-progress streaming candle merged in. It warms up candle history either from a loader
 * anchored on a realtime candle or from a supplied batch. Both warm-up paths leave
 * `_lastClosedCandle` and `_lastEvaluatedAt` pointing at the end of `_history`.
 */
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Trading;
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading;

public sealed partial class LiveStrategyBot : ILiveStrategyRuntimeBot, ILiveTradingBot, IMarketHealthAwareBot
{
    public void RestoreRuntimeState(LiveStrategyBotRuntimeState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // The guard requires a flat position, because the restore path adds the saved position
        // with `ApplyFill`, which would stack on top of any quantity already held.
        if (_position.Quantity != decimal.Zero)
        {
            throw new InvalidOperationException(
                "Runtime state can only be restored into a flat fresh bot instance.");
        }

        if (state.PositionQuantity != decimal.Zero)
        {
            // The saved average price becomes the fill price of the synthetic fill, so an open
            // quantity cannot be rebuilt without a positive one.
            if (state.PositionAveragePrice <= decimal.Zero)
            {
                throw new InvalidOperationException(
                    "Cannot restore an open position without a positive average price.");
            }

            // The position is rebuilt as a single fee-free fill whose side comes from the sign of
            // the quantity. For example, a saved quantity of -0.5 becomes a Sell fill of 0.5 at
            // the saved average price. The timestamp falls back from the trade open time to the
            // last closed candle's close time, then to the Unix epoch. The order id is empty when
            // no active trade id was saved.
            _position = _position.ApplyFill(new Fill
            {
                OrderId = state.ActiveTradeId ?? string.Empty,
                Market = Definition.Subscription.MarketType,
                Symbol = Definition.Subscription.Symbol,
                Side = state.PositionQuantity > decimal.Zero
                    ? OrderSide.Buy
                    : OrderSide.Sell,
                Quantity = Math.Abs(state.PositionQuantity),
                Price = state.PositionAveragePrice,
                Fee = decimal.Zero,
                Timestamp = state.ActiveTradeOpenedAt
                    ?? state.LastClosedCandle?.CloseTime
                    ?? DateTimeOffset.UnixEpoch,
            });
        }

        _cash = state.Cash;
        _realizedPnl = state.RealizedPnl;
        _totalFees = state.TotalFees;
        _peakEquity = state.PeakEquity;
        // The drawdown ratio is clamped into the range 0 to 1, so a saved 1.3 restores as 1 and a
        // negative value restores as 0.
        _maxDrawdownRatio = Math.Clamp(state.MaxDrawdownRatio, decimal.Zero, decimal.One);
        _activeTradeRealizedGrossPnl = state.ActiveTradeRealizedGrossPnl;
        _activeTradeAccumulatedFees = state.ActiveTradeAccumulatedFees;
        _activeTradeId = state.ActiveTradeId;
        _activeTradeDirection = state.ActiveTradeDirection;
        _activeTradeEntryQuantity = state.ActiveTradeEntryQuantity;
        _activeTradeEntryPrice = state.ActiveTradeEntryPrice;
        _activeTradeOpenedAt = state.ActiveTradeOpenedAt;
        _activeTradeOpenReason = state.ActiveTradeOpenReason;
        _activeTradeProtection = state.ActiveTradeProtection;
        _activeTradeEpoch = state.ActiveTradeEpoch;
        _consecutiveLossPauseState.Restore(
            state.ConsecutiveLossPauseLossCount,
            state.ConsecutiveLossCooldownExpiresAt);
        _moneyManagementState.AfterMaxStepCooldownUntilUtc =
            state.AfterMaxStepCooldownUntilUtc;
        // The enum is parsed ignoring case. Null or unrecognised text falls back to `Continue`
        // rather than failing the restore.
        _moneyManagementState.LastAfterMaxStepAction =
            Enum.TryParse<AfterMaxStepAction>(
                state.LastAfterMaxStepAction,
                true,
                out var restoredAfterMaxStepAction)
                ? restoredAfterMaxStepAction
                : AfterMaxStepAction.Continue;
        _moneyManagementState.LastAfterMaxStepTriggeredAtUtc =
            state.LastAfterMaxStepTriggeredAtUtc;
        _moneyManagementState.LastAfterMaxStepReason =
            state.LastAfterMaxStepReason;
        _isTradeProtected = state.IsTradeProtected;
        _protectionKind = state.ProtectionKind;
        _protectionReason = state.ProtectionReason;
        _protectionCanResume = state.ProtectionCanResume;

        // Overlay protection checkpoint if available. Only update in the
        // movement direction to avoid stale restored states from degrading
        // the protection level on bot restart.
        if (_activeTradeProtection != null && _botStateStore != null)
        {
            var checkpoint = _botStateStore.LoadProtectionCheckpoint(BotId);
            if (checkpoint != null && checkpoint.BestPrice != _activeTradeProtection.BestPrice)
            {
                var position = _position;
                // `isLong` is true only for a positive restored quantity, and it decides which
                // direction counts as an improvement of the best price.
                bool isLong = position.Quantity > 0;
                bool isCheckpointBestBetter = isLong
                    ? checkpoint.BestPrice > _activeTradeProtection.BestPrice
                    : checkpoint.BestPrice < _activeTradeProtection.BestPrice;

                // Only a checkpoint that moved the best price in the trade's favour replaces the
                // snapshot. For a long with snapshot best 100, a checkpoint at 105 is taken and
                // one at 98 is ignored. Null checkpoint prices keep the snapshot values, while the
                // moving-average breach bar count is always taken from the checkpoint.
                if (isCheckpointBestBetter)
                {
                    _activeTradeProtection = _activeTradeProtection with
                    {
                        BestPrice = checkpoint.BestPrice,
                        TrailingStopPrice = checkpoint.TrailingStopPrice ?? _activeTradeProtection.TrailingStopPrice,
                        StopLossPrice = checkpoint.StopLossPrice ?? _activeTradeProtection.StopLossPrice,
                        StructureReferencePrice = checkpoint.StructureReferencePrice ?? _activeTradeProtection.StructureReferencePrice,
                        MovingAverageStopLossBreachBars = checkpoint.MovingAverageStopLossBreachBars,
                    };
                }
            }
        }

        _tradeCount = state.TradeCount;
        _winCount = state.WinCount;
        _lossCount = state.LossCount;
        _closedCandleCount = state.ClosedCandleCount;
        _activeTradeEntryClosedCandleCount = state.ActiveTradeEntryClosedCandleCount;

        // When an open position has no saved entry candle count, the current closed-candle count
        // is used. Holding-bar counting then effectively restarts at the restore point.
        if (_position.Quantity != decimal.Zero &&
            !_activeTradeEntryClosedCandleCount.HasValue)
        {
            _activeTradeEntryClosedCandleCount = _closedCandleCount;
        }

        // A restored protection saved without a holding-bar limit picks up the currently
        // configured `MaxHoldingBars`, if one is set.
        if (_activeTradeProtection != null && _activeTradeProtection.MaxHoldingBars == null)
        {
            var protectionSettings = Definition.PositionProtection;
            var configuredMaxHoldingBars = protectionSettings?.MaxHoldingBars;
            if (configuredMaxHoldingBars != null)
            {
                _activeTradeProtection = _activeTradeProtection with
                {
                    MaxHoldingBars = configuredMaxHoldingBars,
                };
            }
        }

        // An open position restored without any protection gets a new one, but only when
        // `MaxHoldingBars` is configured. The entry price prefers the saved trade entry price and
        // otherwise uses the rebuilt position's average price. Direction is long for a positive
        // quantity.
        if (_activeTradeProtection == null &&
            _position.Quantity != decimal.Zero)
        {
            var protectionSettings = Definition.PositionProtection;
            var configuredMaxHoldingBars = protectionSettings?.MaxHoldingBars;
            if (configuredMaxHoldingBars != null)
            {
                var entryPrice = state.ActiveTradeEntryPrice > decimal.Zero
                    ? state.ActiveTradeEntryPrice
                    : _position.AveragePrice;

                if (entryPrice > decimal.Zero)
                {
                    var creationResult = _positionManager.CreateProtection(
                        entryPrice,
                        _position.Quantity > decimal.Zero,
                        protectionSettings!,
                        entryTime: state.ActiveTradeOpenedAt);
                    if (creationResult.Protection != null)
                    {
                        _activeTradeProtection = creationResult.Protection;
                    }
                }
            }
        }
        _lastClosedCandle = state.LastClosedCandle;
        _lastStreamingCandle = state.LastStreamingCandle;
        // `_lastEvaluatedAt` follows the last closed candle's close time, or becomes null when the
        // snapshot has no closed candle.
        _lastEvaluatedAt = state.LastClosedCandle?.CloseTime;

        _history.Clear();
        _history.AddRange(state.History);
        _recentTrades.Clear();
        // Each rolling list is cleared, then refilled with the last entries of the snapshot up to
        // its cap: 50 trades, 500 journal trades, 30 orders, 50 events and 50 behaviour events.
        _recentTrades.AddRange(state.RecentTrades.TakeLast(50));
        _journalTrades.Clear();
        _journalTrades.AddRange(state.JournalTrades.TakeLast(500));
        _recentOrders.Clear();
        _recentOrders.AddRange(state.RecentOrders.TakeLast(30));
        _recentEvents.Clear();
        _recentEvents.AddRange(state.RecentEvents.TakeLast(50));
        _recentBehaviorEvents.Clear();
        _recentBehaviorEvents.AddRange(state.RecentBehaviorEvents.TakeLast(50));
        // The behaviour-event sequence resumes from the highest sequence among the kept events, or
        // 0 when none were kept.
        _behaviorEventSequence = _recentBehaviorEvents.Count == 0
            ? 0
            : _recentBehaviorEvents.Max(static item => item.Sequence);

        // Snapshots without money-management progress are rebuilt from the
        // trade journal instead.
        if (state.CurrentMoneyStep > 0 ||
            !string.Equals(state.LastTradeResult, "None", StringComparison.OrdinalIgnoreCase))
        {
            // The snapshot's money-management fields are used as-is when they show progress: a
            // step above zero or a last result other than "None".
            _moneyManagementState.CurrentMoneyStep = state.CurrentMoneyStep;
            _moneyManagementState.LastTradePnL = state.LastTradePnL;
            // This parse is case-sensitive, unlike the after-max-step parse above. Unparseable
            // text becomes `None`.
            _moneyManagementState.LastTradeResult = Enum.TryParse<MoneyManagementTradeResult>(
                state.LastTradeResult,
                out var parsedTradeResult)
                ? parsedTradeResult
                : MoneyManagementTradeResult.None;
            _moneyManagementState.LastCalculatedOrderSize = state.LastCalculatedOrderSize;
            _moneyManagementState.CumulativeRoundingShortfall = state.CumulativeRoundingShortfall;
            _moneyManagementState.CumulativeSequenceCost = state.CumulativeSequenceCost;
        }
        else
        {
            // Without saved progress, money-management state is rebuilt from the full snapshot
            // journal, not the trimmed 500-entry copy.
            RehydrateMoneyManagementState(state.JournalTrades);
        }

        // The idempotency cache and the broker-to-local id map are rebuilt from scratch. Entries
        // with a blank local id are dropped. Later entries with the same local id or broker id
        // overwrite earlier ones. Only entries carrying a broker id get a reverse mapping.
        _idempotencyCache.Clear();
        _brokerIdToLocalId.Clear();
        if (state.OrderIdempotencyStates is not null)
        {
            foreach (var item in state.OrderIdempotencyStates)
            {
                if (!string.IsNullOrWhiteSpace(item.LocalOrderId))
                {
                    _idempotencyCache[item.LocalOrderId] = item;
                    if (!string.IsNullOrWhiteSpace(item.BrokerOrderId))
                    {
                        _brokerIdToLocalId[item.BrokerOrderId!] = item.LocalOrderId;
                    }
                    BackfillCumulativeCost(item);
                }
            }
        }

        // Operational state is recomputed once, after every field above has been restored.
        RefreshOperationalState();
    }

    /// <summary>
    /// Trade summaries are built newest-closed first. All of them share one resolved leverage and
    /// the subscription's symbol, and direction and close reason are normalised.
    /// </summary>
    private IReadOnlyList<TradeSummary> BuildTradeSummaries()
    {
        var leverage = ResolveTradeSummaryLeverage();

        return _recentTrades
            .OrderByDescending(item => item.ClosedAt)
            .Select(item => new TradeSummary(
                TradeId: item.TradeId,
                Symbol: Definition.Subscription.Symbol,
                Direction: TradeSummarySemantics.NormalizeDirection(item.Direction),
                Quantity: item.EntryQuantity,
                EntryPrice: item.EntryPrice,
                ExitPrice: item.ExitPrice,
                Leverage: leverage,
                OpenedAt: item.OpenedAt,
                ClosedAt: item.ClosedAt,
                HoldingMinutes: item.HoldingMinutes,
                RealizedPnl: item.RealizedPnl,
                ReturnOnEntryRatio: item.ReturnOnEntryRatio,
                Fees: item.Fees,
                OpenReason: item.OpenReason,
                CloseReason: TradeSummarySemantics.NormalizeCloseReason(item.CloseReason)))
            .ToList();
    }

    private IReadOnlyList<OrderSummary> BuildOrderSummaries()
    {
        // Order summaries are built most-recently-updated first. The status is normalised once and
        // reused for the cancel flag and the open-like flag.
        return _recentOrders
            .OrderByDescending(item => item.UpdatedAt)
            .Select(item =>
            {
                var normalizedStatus = OrderSummarySemantics.NormalizeStatus(item.Status);
                return new OrderSummary(
                    LocalOrderId: item.LocalOrderId,
                    ClientOrderId: item.ClientOrderId,
                    ExecutionMode: item.ExecutionMode,
                    Side: OrderSummarySemantics.NormalizeSide(item.Side),
                    RequestedQuantity: item.RequestedQuantity,
                    FilledQuantity: item.FilledQuantity,
                    AveragePrice: item.AveragePrice,
                    Fee: item.Fee,
                    Status: normalizedStatus,
                    BrokerOrderId: item.BrokerOrderId,
                    Message: item.Message,
                    RequestedAt: item.RequestedAt,
                    UpdatedAt: item.UpdatedAt,
                    Reason: item.Reason,
                    CanRequestCancel: OrderSummarySemantics.CanRequestCancel(normalizedStatus),
                    IsOpenLikeStatus: OrderSummarySemantics.IsOpenLikeStatus(normalizedStatus),
                    FillRatio: OrderSummarySemantics.CalculateFillRatio(item.RequestedQuantity, item.FilledQuantity));
            })
            .ToList();
    }

    /// <summary>
    /// `contractLeverage` is read first, then `umLeverage`, else 1. If `contractLeverage` is
    /// present but invalid, `umLeverage` is not consulted. Non-positive or unparseable values give
    /// 1, and decimals and doubles are truncated, so 3.9 gives 3.
    /// </summary>
    private int ResolveTradeSummaryLeverage()
    {
        var rawLeverage = _capitalConfig.TryGetValue("contractLeverage", out var previewLeverage)
            ? previewLeverage
            : _capitalConfig.TryGetValue("umLeverage", out var standardLeverage)
                ? standardLeverage
                : 1;

        return rawLeverage switch
        {
            int i when i > 0 => i,
            long l when l > 0 => (int)l,
            decimal d when d > 0 => (int)d,
            double db when db > 0 => (int)db,
            string s when int.TryParse(s, out var parsed) && parsed > 0 => parsed,
            _ => 1,
        };
    }

    /// <summary>
    /// A non-blank symbol other than the subscription's yields an empty list. A limit of zero or
    /// below means 120, and larger limits are capped at 500, so a limit of 800 returns at most 500
    /// candles. History candles are copied field by field, so callers cannot alter `_history`.
    /// </summary>
    public IReadOnlyList<Candle> GetRecentCandles(int limit = 120, string? symbol = null)
    {
        if (!string.IsNullOrWhiteSpace(symbol) &&
            !string.Equals(symbol, Definition.Subscription.Symbol, StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<Candle>();
        }

        var normalizedLimit = limit <= 0
            ? 120
            : Math.Min(limit, 500);

        if (_history.Count == 0 && _lastStreamingCandle == null)
        {
            return Array.Empty<Candle>();
        }
        var candles = _history
            .TakeLast(normalizedLimit)
            .Select(candle => new Candle
            {
                Market = candle.Market,
                Symbol = candle.Symbol,
                Interval = candle.Interval,
                OpenTime = candle.OpenTime,
                Open = candle.Open,
                High = candle.High,
                Low = candle.Low,
                Close = candle.Close,
                Volume = candle.Volume,
                CloseTime = candle.CloseTime,
                QuoteAssetVolume = candle.QuoteAssetVolume,
                TradeCount = candle.TradeCount,
                TakerBuyBaseAssetVolume = candle.TakerBuyBaseAssetVolume,
                TakerBuyQuoteAssetVolume = candle.TakerBuyQuoteAssetVolume
            })
            .ToList();

        // The streaming candle replaces the last history candle when their open times match.
        // Otherwise it is appended, dropping the oldest when the list is already at the limit.
        // With limit 3 and three history candles, a new streaming candle drops the first and 3 are
        // returned.
        if (_lastStreamingCandle != null)
        {
            var cloned = CloneCandle(_lastStreamingCandle);
            if (candles.Count == 0)
            {
                candles.Add(cloned);
            }
            else if (candles[^1].OpenTime == cloned.OpenTime)
            {
                candles[^1] = cloned;
            }
            else
            {
                if (candles.Count >= normalizedLimit)
                {
                    candles.RemoveAt(0);
                }
                candles.Add(cloned);
            }
        }

        return candles;
    }

    /// <summary>
    /// The loader is asked for the required count minus one candles, ending at the anchor's open
    /// time. Only candles strictly before the anchor with the subscription's symbol and timeframe
    /// are kept. The anchor itself is not added here.
    /// </summary>
    private async ValueTask WarmUpFromRealtimeAnchorAsync(Candle anchorCandle, CancellationToken cancellationToken)
    {
        var loader = _warmupLoader;
        // A requirement of one candle or fewer is met by the anchor alone, so nothing is loaded.
        if (loader is null || _requiredWarmupCandles <= 1)
        {
            return;
        }

        var beforeAnchor = (await loader(Definition.Subscription, anchorCandle.OpenTime, _requiredWarmupCandles - 1, cancellationToken))
            .Where(candle =>
                candle.OpenTime < anchorCandle.OpenTime
                && string.Equals(candle.Symbol, Definition.Subscription.Symbol, StringComparison.OrdinalIgnoreCase)
                && string.Equals(candle.Interval, Definition.Subscription.Timeframe, StringComparison.OrdinalIgnoreCase))
            .OrderBy(candle => candle.OpenTime)
            .TakeLast(_requiredWarmupCandles - 1)
            .ToList();
        // If too few candles come back, history is left untouched and warm-up is skipped rather
        // than partially filled.
        if (beforeAnchor.Count < _requiredWarmupCandles - 1)
        {
            return;
        }

        var latest = beforeAnchor[^1];
        // The newest loaded candle must close within 2 seconds of the anchor opening. A larger gap
        // means the series is not continuous, so a `warmup_gap` event is logged and the loaded
        // candles are discarded.
        if (anchorCandle.OpenTime > latest.CloseTime.AddSeconds(2))
        {
            AddEvent(
                "warmup_gap",
                LiveTradingMessages.WarmupDisconnect(latest.CloseTime.ToString("O"), anchorCandle.OpenTime.ToString("O")),
                anchorCandle.CloseTime,
                null,
                anchorCandle.Close);
            return;
        }

        // The loaded candles are appended without de-duplication or the 500 cap used by
        // `WarmUpHistory`.
        _history.AddRange(beforeAnchor);
        _lastClosedCandle = _history.LastOrDefault();
        _lastEvaluatedAt = _lastClosedCandle?.CloseTime;
    }

    /// <summary>
    /// A non-blank symbol other than the subscription's is ignored. Incoming candles of other
    /// symbols or timeframes are filtered out, and an empty result leaves state unchanged.
    /// </summary>
    public void WarmUpHistory(IReadOnlyList<Candle> candles, string? symbol = null)
    {
        if (!string.IsNullOrWhiteSpace(symbol) &&
            !string.Equals(symbol, Definition.Subscription.Symbol, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var normalized = candles
            .Where(candle =>
                string.Equals(candle.Symbol, Definition.Subscription.Symbol, StringComparison.OrdinalIgnoreCase)
                && string.Equals(candle.Interval, Definition.Subscription.Timeframe, StringComparison.OrdinalIgnoreCase))
            .OrderBy(candle => candle.OpenTime)
            .ToList();

        if (normalized.Count == 0)
        {
            return;
        }

        // Merge with the existing history, keeping the latest candle per open time.
        var merged = _history
            .Concat(normalized)
            .GroupBy(candle => candle.OpenTime)
            .Select(group => group.Last())
            .OrderBy(candle => candle.OpenTime)
            .TakeLast(500)
            .ToList();

        _history.Clear();
        _history.AddRange(merged);
        _lastClosedCandle = _history.LastOrDefault();
        _lastEvaluatedAt = _lastClosedCandle?.CloseTime;

        // Operational state is refreshed only after a merge actually replaced the history.
        RefreshOperationalState();
    }
}
