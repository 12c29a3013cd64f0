/*
 * Takes one order from a strategy decision through to the exchange executor and books what comes
 * back, together with the entry gates, audit trails, emergency stop and reconnect catch-up around
 * that path. ExecuteOrderAsync runs the entry gates, floors the quantity to the lot step, reserves
 * an idempotency key in the pending store, holds capital, checks margin, submits, then tracks the
 * order and books any fill once. _recentOrders, the pending store, _submittingOrderIds, _position
 * and _cash are the state shared with the fill and refresh paths. EmergencyStopAsync takes _gate
 * itself and then calls ExecuteOrderAsync inside it, which keeps the rule that callers of the
 * order path hold the gate.
 */
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Signals;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;
using Dalnono.LiveTrading.Abstractions;
namespace Dalnono.LiveTrading;

public sealed partial class LiveStrategyBot : ILiveStrategyRuntimeBot, ILiveTradingBot, IMarketHealthAwareBot
{
    /// <summary>
    /// Re-placement after a dead order (rejected, cancelled, not found) takes the next attempt
    /// number, so its key differs; this caps how many re-placements one candle can make.
    /// </summary>
    private const int MaxOrderKeyAttempts = 5;

    /// <summary>Audit trails kept in memory, newest last.</summary>
    private const int MaxRecentAuditTrails = 24;

    /// <summary>
    /// Static, so every bot instance shares this one pipeline with its single SimpleMarketFilter.
    /// Each bot passes its own _tradeFilterOptions at evaluation time. TryBlockEntryByFilter
    /// consults it only after the strategy's own filter node has passed.
    /// </summary>
    private static readonly TradeFilterPipeline EntryFilterPipeline = new([new SimpleMarketFilter()]);

    /// <summary>
    /// The single order path. The order gets a deterministic idempotency key (bot, symbol, candle,
    /// reason, side), which is also its client and local order id, and is written to the
    /// PendingOrderStore before it is sent, so a crash between submit and answer leaves a record
    /// that RefreshOrdersAsync can query. Fills go through ApplyOrderFillIdempotently, so a later
    /// report of the same order is never booked twice. Callers hold the gate.
    /// </summary>
    private async Task ExecuteOrderAsync(
        OrderSide side,
        decimal quantity,
        Candle candle,
        string? reason,
        CancellationToken cancellationToken,
        decimal? triggerPrice = null)
    {
        // Zero or negative quantities end here silently: no event is written, no key is reserved
        // and nothing reaches the store.
        if (quantity <= 0m)
        {
            return;
        }

        // A blank reason falls back to the side name, for example "Buy". The reason is part of the
        // idempotency key, so trimming makes " TP" and "TP" map to the same key.
        var orderReason = string.IsNullOrWhiteSpace(reason) ? side.ToString() : reason.Trim();
        // A positive trigger price (a protection level) replaces the candle close. Null, zero or a
        // negative trigger uses the close. This one price then feeds the quantity-unit gate, the
        // capital reservation, the margin check and the request.
        var referencePrice = triggerPrice is > 0m ? triggerPrice.Value : candle.Close;
        // The intent decides which checks apply. Only Open and Reverse count as entries; reducing
        // and closing orders skip both the entry gates and the capital hold.
        var intent = ResolveOrderIntent(side, quantity, orderReason);
        var isEntry = intent is LiveOrderIntent.Open or LiveOrderIntent.Reverse;
        var executionMode = _orderExecutor.ExecutionMode;

        // The gates run before a key is reserved, so a blocked entry leaves no pending record
        // behind that could block later orders.
        if (isEntry && !TryPassEntryOrderGates(side, quantity, referencePrice, candle))
        {
            return;
        }

        // Live quantities are floored to the exchange lot step; paper fills locally and needs none.
        if (executionMode != "paper")
        {
            // When the precision cannot be resolved (null), the quantity goes out unchanged. With
            // a step of 0.001, for example, a quantity of 0.0157 is floored to 0.015.
            var precision = await ResolveSymbolPrecisionAsync(candle, cancellationToken);
            if (precision is not null)
            {
                var normalized = precision.NormalizeQuantity(quantity);
                // A quantity below one step floors to zero and is blocked before any key exists.
                // With a step of 0.001, for example, 0.0004 becomes 0.
                if (normalized <= 0m)
                {
                    EmitOrderSizingBlocked("quantity_below_exchange_minimum", $"Order quantity {quantity:0.########} is below the exchange minimum for {Definition.Subscription.Symbol}.");
                    return;
                }

                // From here on the floored amount is used, so the pending record, the capital
                // reservation and the request all carry the same quantity.
                quantity = normalized;
            }
        }

        // The store is captured once, so the reservation failure, the submit failure handling and
        // the final update all act on the same instance.
        var store = _pendingOrderStore;
        // Null means the key is a duplicate or the attempts ran out. ReserveOrderKeyAsync has
        // already written the event for that, so nothing more is logged here.
        var key = await ReserveOrderKeyAsync(side, quantity, candle, orderReason, intent, cancellationToken);
        if (key is null)
        {
            return;
        }

        var reserved = false;
        // Only entries hold capital. Any positive amount returned by TryReserveAsync counts as
        // success; a zero amount computed for the order skips the hold entirely.
        if (_capitalReservation is not null && isEntry)
        {
            var amount = ComputeReservationAmount(side, quantity, referencePrice);
            if (amount > 0m)
            {
                reserved = await _capitalReservation.TryReserveAsync(BotId, amount, _cash, cancellationToken) > 0m;
                if (!reserved)
                {
                    AddEvent("order_capital_reservation_failed", $"Order {key} not sent: {amount:0.########} could not be reserved from cash {_cash:0.########}.", candle.CloseTime, null, referencePrice, key, null, key, null, "rejected", "insufficient_capital");
                    if (store is not null)
                    {
                        // The key was already inserted as pending and no submit follows, so the
                        // record gets a final status here instead of being left for
                        // RefreshOrdersAsync.
                        await store.UpdateAsync(key, "insufficient_capital", 0m, 0m, cancellationToken);
                    }

                    return;
                }
            }
        }

        if (!await TryValidateMarginSafetyAsync(side, quantity, referencePrice, candle.CloseTime, key, cancellationToken))
        {
            return;
        }

        // The key is normalized for the exchange's client id format. The original is kept and
        // passed as OriginalClientOrderId, and EmergencyStopAsync later hands it back in cancel
        // requests. The reduce-only flag below is set when the UM setting asks for it or when this
        // order shrinks the current position.
        var clientOrderId = NormalizeClientOrderId(key, Definition.Subscription.Exchange, out var originalClientOrderId);
        var request = new LiveOrderRequest(
            BotId,
            Definition.CredentialId,
            clientOrderId,
            Definition.Subscription.Exchange,
            Definition.Subscription.MarketType,
            Definition.Subscription.Symbol,
            Definition.Subscription.Timeframe,
            side,
            quantity,
            referencePrice,
            candle.CloseTime,
            IsPaperRealismEnabled(),
            GetPaperFeeRatePercent(),
            GetPaperSlippageBps(),
            GetUmLeverage(),
            GetUmReduceOnly() || IsReducingPosition(side),
            orderReason,
            OriginalClientOrderId: originalClientOrderId,
            Intent: intent);

        // The trail is captured before the submit, so it records the state the decision was made
        // in. _currentTrail is a field: HandleOrderSubmitFailureAsync and the final lifecycle step
        // below both append to it.
        _currentTrail = BeginAuditTrail(side, quantity, referencePrice, candle, key, orderReason);
        AddEvent("order_submit", LiveTradingMessages.OrderSubmit(side.ToString(), $"{quantity:0.########}", executionMode), candle.CloseTime, null, referencePrice, key, null, key, null, "submitted", orderReason);

        // The key is marked as in submission only for the length of the executor call. The set is
        // locked on itself both here and in the finally, and the finally removes the key whatever
        // the outcome.
        lock (_submittingOrderIds)
        {
            _submittingOrderIds.Add(key);
        }

        LiveOrderExecution execution;
        try
        {
            using var cts = LinkOrderCancellation(cancellationToken);
            execution = await _orderExecutor.ExecuteAsync(request, cts.Token);
            // A call that returns resets the clock-drift counter, which
            // HandleOrderSubmitFailureAsync increments on exchange error -1021.
            _consecutiveTimeSyncFailures = 0;
        }
        catch (Exception ex)
        {
            // The failure is recorded first, whatever its kind. The exception is then rethrown
            // only when the caller's own token was cancelled. A cancel from the linked token
            // alone, or any other error, ends the method here, with the order left as uncertain or
            // rejected.
            await HandleOrderSubmitFailureAsync(key, ex, referencePrice, candle, store);
            if (ex is OperationCanceledException && cancellationToken.IsCancellationRequested)
            {
                throw;
            }

            return;
        }
        finally
        {
            lock (_submittingOrderIds)
            {
                _submittingOrderIds.Remove(key);
            }

            // reserved is true only for an entry whose reservation succeeded. The release uses
            // CancellationToken.None, so a cancelled caller still frees the hold.
            if (reserved)
            {
                // Cash is booked by the fill itself, so the hold is released whatever the outcome.
                await _capitalReservation!.ReleaseAsync(BotId, null, CancellationToken.None);
            }
        }

        // TrackOrder records the order in _recentOrders. The entry gates and ReserveOrderKeyAsync
        // read that list to find orders that are in flight or already done.
        TrackOrder(key, side, orderReason, candle.CloseTime, execution, intent);
        // A fill needs both a positive quantity and a positive price. A report that carries a
        // quantity but a zero price is treated as not filled.
        var filled = execution.FilledQuantity > 0m && execution.Fill.Price > 0m;
        var terminal = IsTerminalOrderStatus(execution.Status);

        // Partial fills that are not terminal also take this branch. The filled part is booked
        // now, while the store record stays pending so that RefreshOrdersAsync can follow the
        // rest.
        if (filled)
        {
            ApplyOrderFillIdempotently(
                key,
                execution.BrokerOrderId,
                execution.Status,
                execution.FilledQuantity,
                execution.Fill.Price,
                execution.Fill.Fee,
                side,
                execution.Fill.Timestamp,
                orderReason,
                execution.ExecutionMode);
        }
        else if (terminal)
        {
            // The order ended with nothing filled, so it is logged as rejected and the signal is
            // recorded as ignored at Attention level.
            AddEvent("order_rejected", BuildOrderStatusMessage(key, execution, quantity), candle.CloseTime, null, referencePrice, key, execution.BrokerOrderId, key, "submitted", execution.Status, orderReason);
            AddBehaviorEvent(StrategyBehaviorActionType.IgnoreSignal, execution.Message, candle.CloseTime, side == OrderSide.Buy ? "Long" : "Short", StrategyBehaviorRiskState.Attention);
        }
        else
        {
            // Accepted but not (fully) filled: the record stays pending and RefreshOrdersAsync
            // follows the order until it ends.
            AddEvent("order_update", BuildOrderStatusMessage(key, execution, quantity), candle.CloseTime, null, referencePrice, key, execution.BrokerOrderId, key, "submitted", execution.Status, orderReason);
        }

        // Only terminal outcomes resolve the record here. Acknowledged orders and partial fills
        // are left pending.
        if (store is not null && terminal)
        {
            // Resolved here rather than only by the fire-and-forget update of the fill path, so the
            // next order on this candle (a reversal) does not see this one as still pending.
            await store.UpdateAsync(key, execution.Status, execution.FilledQuantity, filled ? execution.Fill.Price : 0m, CancellationToken.None);
        }

        // The lifecycle label comes from two flags: filled and terminal gives Filled, filled and
        // open gives PartialFill, unfilled and terminal gives Rejected, unfilled and open gives
        // Acknowledged.
        _currentTrail?.AddLifecycleStep(new OrderLifecycleStep(
            filled ? (terminal ? "Filled" : "PartialFill") : terminal ? "Rejected" : "Acknowledged",
            execution.FilledQuantity,
            filled ? execution.Fill.Price : 0m,
            execution.Fill.Fee,
            null,
            execution.Message,
            _timeProvider.UtcNow));
    }

    /// <summary>
    /// Checks that only concern a new or larger position: an open order or pending record, the
    /// global real-trading switch and the order quantity unit. Closing orders never stop here.
    /// </summary>
    private bool TryPassEntryOrderGates(OrderSide side, decimal quantity, decimal referencePrice, Candle candle)
    {
        // Any non-terminal tracked order blocks a new entry, whatever its side or reason; an
        // acknowledged limit order, for example, holds back the next entry until it ends. The
        // store is read only when no tracked order is in flight, and then any pending record of
        // this bot blocks.
        var inFlight = _recentOrders.FirstOrDefault(order => !IsTerminalOrderStatus(order.Status));
        var pendingRecord = inFlight is null ? _pendingOrderStore?.GetPending(BotId).FirstOrDefault() : null;
        if (inFlight is not null || pendingRecord is not null)
        {
            var localOrderId = inFlight?.LocalOrderId ?? pendingRecord!.Key;
            var status = inFlight?.Status ?? pendingRecord!.Status;
            AddEvent("order_skipped_pending", LiveTradingMessages.PendingOrderBlocksSignal(localOrderId, status), candle.CloseTime, null, candle.Close, localOrderId);
            return false;
        }

        // Paper mode skips this check. A missing settings store makes the comparison null rather
        // than false, so in that case real trading is not blocked here.
        if (_orderExecutor.ExecutionMode != "paper" && _safetySettingsStore?.Get().AllowRealTrading == false)
        {
            AddEvent("safety_real_trading_blocked", LiveTradingMessages.RealTradingDisabled, candle.CloseTime, null, candle.Close);
            AddBehaviorEvent(StrategyBehaviorActionType.RiskBlocked, LiveTradingMessages.RealTradingDisabled, candle.CloseTime, side == OrderSide.Buy ? "Long" : "Short", StrategyBehaviorRiskState.Danger);
            return false;
        }

        // When the gate gives no code or reason of its own, generic fallbacks are used for the
        // event.
        var gate = EvaluateOrderQuantityUnitGate(quantity, referencePrice);
        if (!gate.IsAllowed)
        {
            EmitOrderSizingBlocked(gate.BlockCode ?? "quantity_unit_invalid", gate.BlockReason ?? "Order quantity unit check failed.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Finds the idempotency key for this order and records it as pending. Returns null when the
    /// same order is already in flight or done (a repeated candle or signal); a dead earlier
    /// attempt moves on to the next attempt number.
    /// </summary>
    private async Task<string?> ReserveOrderKeyAsync(
        OrderSide side,
        decimal quantity,
        Candle candle,
        string orderReason,
        LiveOrderIntent intent,
        CancellationToken cancellationToken)
    {
        var store = _pendingOrderStore;
        // Attempts 0 to 4 each give a different key. A dead attempt moves the loop on to the next
        // number instead of blocking.
        for (var attempt = 0; attempt < MaxOrderKeyAttempts; attempt++)
        {
            // The key is built from the candle close ticks, the reason and the side. The same
            // signal on the same candle therefore yields the same key for a given attempt. If
            // attempt 0 is rejected unfilled, for example, the re-placement uses the key of
            // attempt 1.
            var key = PendingOrderStore.ComputeIdempotencyKey(BotId, Definition.Subscription.Symbol, candle.CloseTime.UtcTicks, orderReason, side, attempt);
            var tracked = _recentOrders.FirstOrDefault(order => string.Equals(order.LocalOrderId, key, StringComparison.OrdinalIgnoreCase));
            if (tracked is not null)
            {
                // Only a terminal attempt with zero fill is skipped over. A terminal attempt that
                // filled anything counts as done and blocks, so a filled order is not placed again
                // on the same candle.
                if (IsTerminalOrderStatus(tracked.Status) && tracked.FilledQuantity <= 0m)
                {
                    continue;
                }

                AddEvent("order_duplicate_blocked", LiveTradingMessages.DuplicateOrderBlocked(key), candle.CloseTime, null, candle.Close, key, tracked.BrokerOrderId, key, tracked.Status, tracked.Status, "duplicate");
                return null;
            }

            // Without a store, the key is returned unrecorded, and duplicates are caught only
            // through _recentOrders.
            if (store is null)
            {
                return key;
            }

            // A false result means the store already holds this key.
            if (await store.TryInsertAsync(key, BotId, Definition.Subscription.Symbol, side, quantity, intent, cancellationToken))
            {
                return key;
            }

            // The store knows the key but the bot does not track it: still pending means in
            // flight, otherwise it was resolved (for example not found) and may be placed again.
            if (store.GetPending(BotId).Any(record => string.Equals(record.Key, key, StringComparison.OrdinalIgnoreCase)))
            {
                // The key is still pending in the store, so it is treated as in flight. A key that
                // is stored but not pending falls through, and the loop tries the next attempt
                // number.
                AddEvent("order_duplicate_blocked", LiveTradingMessages.DuplicateOrderBlocked(key), candle.CloseTime, null, candle.Close, key, null, key, null, null, "duplicate");
                return null;
            }
        }

        // After all attempts the event carries a composite description in place of a key, with
        // max_attempts as the reason.
        AddEvent("order_duplicate_blocked", LiveTradingMessages.DuplicateOrderBlocked($"{BotId}/{candle.CloseTime:O}/{orderReason}/{side}"), candle.CloseTime, null, candle.Close, null, null, null, null, null, "max_attempts");
        return null;
    }

    /// <summary>
    /// A submit that threw may still have reached the exchange, so the record is kept and marked
    /// uncertain; RefreshOrdersAsync queries it, and only an authoritative terminal error releases it.
    /// </summary>
    private async Task HandleOrderSubmitFailureAsync(string key, Exception ex, decimal referencePrice, Candle candle, PendingOrderStore? store)
    {
        // An exception that is not an ExchangeException has no category and is treated as
        // NeedsStatusQuery. In that case its type name stands in as the error code and its message
        // as the error message.
        var exchangeError = ex as ExchangeException;
        _lastExchangeErrorCode = exchangeError?.ExchangeErrorCode ?? ex.GetType().Name;
        _lastExchangeErrorMessage = exchangeError?.ExchangeErrorMessage ?? ex.Message;
        _lastExchangeErrorCategory = (exchangeError?.Category ?? ExchangeErrorCategory.NeedsStatusQuery).ToString();
        _lastExchangeErrorAt = _timeProvider.UtcNow;
        if (exchangeError?.ExchangeErrorCode == "-1021")
        {
            // Binance: timestamp outside recvWindow, i.e. the local clock drifted.
            _consecutiveTimeSyncFailures++;
        }

        // Only Terminal and OrderNotFound release the record, as rejected, which lets
        // ReserveOrderKeyAsync move on to the next attempt. NeedsCancelFirst and unknown failures
        // stay uncertain until they are queried.
        var isTerminal = exchangeError?.Category is ExchangeErrorCategory.Terminal or ExchangeErrorCategory.OrderNotFound;
        var message = exchangeError?.Category switch
        {
            ExchangeErrorCategory.Terminal => LiveTradingMessages.ExchangeTerminalError(_lastExchangeErrorCode, _lastExchangeErrorMessage),
            ExchangeErrorCategory.NeedsCancelFirst => LiveTradingMessages.ExchangeNeedsCancelFirst(_lastExchangeErrorCode, _lastExchangeErrorMessage),
            ExchangeErrorCategory.OrderNotFound => LiveTradingMessages.ExchangeOrderNotFound(_lastExchangeErrorCode, key),
            _ => LiveTradingMessages.OrderTimeoutUncertain(key) + " " + ex.Message
        };

        AddEvent("order_error", message, candle.CloseTime, null, referencePrice, key, null, key, "submitted", isTerminal ? "rejected" : OrderLifecycleStatuses.UncertainTimeout, _lastExchangeErrorCategory);
        _currentTrail?.AddLifecycleStep(new OrderLifecycleStep("Error", 0m, 0m, 0m, _lastExchangeErrorCode, _lastExchangeErrorMessage, _timeProvider.UtcNow));
        if (store is null)
        {
            return;
        }

        // A store failure is caught and only logged, so the submit error handling still completes.
        // The record then keeps whatever state it had before.
        try
        {
            if (isTerminal)
            {
                await store.UpdateAsync(key, "rejected", 0m, 0m, CancellationToken.None);
            }
            else
            {
                await store.MarkUncertainAsync(key, OrderLifecycleStatuses.UncertainTimeout, CancellationToken.None);
            }
        }
        catch (Exception storeError)
        {
            AddEvent("order_store_update_failed", $"Pending record {key} could not be updated: {storeError.Message}", candle.CloseTime, null, referencePrice, key);
        }
    }

    private TradeAuditTrail BeginAuditTrail(OrderSide side, decimal quantity, decimal referencePrice, Candle candle, string key, string orderReason)
    {
        // The trail snapshots the signal, risk, capital, protection, stream health and last
        // exchange error at submit time. The bar index is _history.Count - 1, which is -1 when
        // there is no history. The decision chain records the notional as quantity times reference
        // price; for example 0.02 at 40000 gives 800.
        var risk = BuildRiskContext(candle);
        var trail = new TradeAuditTrail(
            BotId,
            Definition.Subscription.Symbol,
            side.ToString(),
            _timeProvider.UtcNow,
            key,
            new SignalSnapshot(_lastSignal?.Type.ToString() ?? SignalType.None.ToString(), orderReason, _history.Count - 1, _lastDecisionAt),
            new RiskContextSnapshot(risk.CurrentEquity, risk.PeakEquity, risk.DailyRealizedPnl, risk.DailyLossPercent, risk.CurrentDrawdownPercent, risk.ConsecutiveLosses, risk.ClosedTradeCount, risk.PendingPositionCount),
            new CapitalSnapshot(_cash, GetEffectiveCash(), _capitalReservation?.TotalReserved ?? 0m, _recentOrders.Count(order => !IsTerminalOrderStatus(order.Status)), _pendingOrderStore?.GetPending(BotId).Count ?? 0),
            new ProtectionSnapshot(_isTradeProtected, _protectionKind, _protectionReason, _protectionCanResume, _activeTradeProtection?.StopLossPrice, _activeTradeProtection?.TakeProfitPrice, _position.Quantity != 0m),
            new WsHealthSnapshot(_userDataStream?.IsConnected ?? false, _userDataStream?.LastHeartbeat, _wsReconnectCount),
            new ExchangeErrorSnapshot(_lastExchangeErrorCode, _lastExchangeErrorMessage, _lastExchangeErrorCategory, _lastExchangeErrorAt),
            new DecisionChain(
                $"{_filterState.Status}: {_filterState.Reason}",
                $"{_riskState.Status}: {_riskState.Reason}",
                ResolveEffectiveCapitalMode().ToString(),
                quantity,
                quantity * referencePrice),
            []);
        trail.AddLifecycleStep(new OrderLifecycleStep("New", 0m, 0m, 0m, null, null, _timeProvider.UtcNow));
        _recentAuditTrails.Add(trail);
        // Only the newest trails are kept. A 25th trail makes RemoveRange drop the single oldest
        // one.
        if (_recentAuditTrails.Count > MaxRecentAuditTrails)
        {
            _recentAuditTrails.RemoveRange(0, _recentAuditTrails.Count - MaxRecentAuditTrails);
        }

        return trail;
    }

    /// <summary>
    /// Spot holds the bought asset, so equity is cash plus the marked position; derivatives keep
    /// margin in cash (ComputeCashDelta books only fees and realized PnL), so only the unrealized
    /// PnL is added. A missing mark falls back to the entry price.
    /// </summary>
    private decimal ComputeEquity(decimal markPrice)
    {
        // A flat position returns the cash alone, and the mark price is ignored.
        if (_position.Quantity == 0m)
        {
            return _cash;
        }

        if (IsDerivativeMarket())
        {
            // On derivatives an unpriced or implausible mark contributes zero, leaving just the
            // cash.
            return _cash + ComputeUnrealizedPnl(markPrice);
        }

        // On spot, a mark of zero falls back to the average entry price. For example, cash 1000
        // with 0.5 held at an average of 2000 gives 1000 + 0.5 × 2000 = 2000.
        var price = markPrice > 0m ? markPrice : _position.AveragePrice;
        return _cash + _position.Quantity * price;
    }

    /// <summary>Zero when flat, unpriced or implausible (see ComputeUnrealizedPnlSanitized).</summary>
    private decimal ComputeUnrealizedPnl(decimal markPrice)
        => ComputeUnrealizedPnlSanitized(_position.Quantity, _position.AveragePrice, markPrice) ?? 0m;

    /// <summary>New positions wait while market data is not healthy; closes are never held here.</summary>
    private bool TryBlockEntryByStaleMarket(Signal signal, Candle candle)
    {
        // The health value is read once, so the check and the message describe the same snapshot.
        var health = _marketHealth;
        if (health.CanOpenNewPosition)
        {
            return false;
        }

        // When BlockReason is null, the reason code is shown in its place.
        var reason = $"Market data {health.Status} ({health.BlockReason ?? health.ReasonCode}); new entries are paused.";
        AddEvent("market_health_entry_blocked", reason, candle.CloseTime, signal.Type.ToString(), candle.Close, null, null, null, null, null, health.ReasonCode);
        AddBehaviorEvent(StrategyBehaviorActionType.RiskBlocked, reason, candle.CloseTime, signal.Type == SignalType.Sell ? "Short" : "Long", StrategyBehaviorRiskState.Attention);
        _lastDecision = LiveTradingMessages.RiskBlockedDecision;
        _lastDecisionReason = reason;
        return true;
    }

    /// <summary>
    /// The strategy's filter node (its condition, evaluated on the caches of this candle) and the
    /// market filter options both have to let the entry through, as in the backtest.
    /// </summary>
    private bool TryBlockEntryByFilter(Signal signal, Candle candle, bool isLong, IndicatorCache? indicators, IndicatorSeriesCache? seriesCache)
    {
        string? blockReason = null;
        var filterNode = _strategyPipeline?.Filter;
        // The node is evaluated only when it is enabled and has a condition. If it blocks, the
        // market filter pipeline is not run, and the block gets the fixed filter message.
        if (filterNode is { Enabled: true, Condition: not null }
            && !StrategyConditionEvaluator.Evaluate(filterNode.Condition, _history, indicators, seriesCache, BuildEvaluationState(candle)))
        {
            blockReason = LiveTradingMessages.FilterBlockedMessage;
        }
        else
        {
            // The market filter sees equity marked at this candle's close.
            var decision = EntryFilterPipeline.Evaluate(
                new TradeFilterContext(signal, Definition.Subscription.Symbol, Definition.Subscription.Timeframe, _history, _position, ComputeEquity(candle.Close)),
                _tradeFilterOptions);
            if (!decision.IsAllowed)
            {
                blockReason = decision.Reason;
            }
        }

        if (blockReason is null)
        {
            // A pass resets the filter node state to passed but leaves _lastDecision untouched.
            _filterState = new PipelineNodeRuntimeState(LiveTradingMessages.FilterPassed, LiveTradingMessages.FilterAllowed, candle.CloseTime);
            return false;
        }

        _filterState = new PipelineNodeRuntimeState(LiveTradingMessages.FilterNotPassed, blockReason, candle.CloseTime);
        _lastDecision = LiveTradingMessages.FilterBlockedDecision;
        _lastDecisionReason = blockReason;
        AddEvent("filter_blocked", blockReason, candle.CloseTime, signal.Type.ToString(), candle.Close);
        AddBehaviorEvent(StrategyBehaviorActionType.FilterBlocked, blockReason, candle.CloseTime, isLong ? "Long" : "Short", StrategyBehaviorRiskState.Normal);
        return true;
    }

    /// <summary>The decision set by the portfolio bot for this update (SetPortfolioRiskDecision).</summary>
    private bool TryBlockEntryByPortfolioRisk(Signal signal, Candle candle)
    {
        // A null decision, or one that allows the entry, does not block. The risk state is changed
        // only when the entry is blocked.
        if (_portfolioRiskDecision is not { IsAllowed: false } decision)
        {
            return false;
        }

        var reason = decision.Reason ?? LiveTradingMessages.RiskLimitReached;
        _riskState = new PipelineNodeRuntimeState(LiveTradingMessages.RiskBlocked, reason, candle.CloseTime);
        _lastDecision = LiveTradingMessages.RiskBlockedDecision;
        _lastDecisionReason = reason;
        AddEvent("portfolio_risk_blocked", LiveTradingMessages.PortfolioRiskBlockedEvent(decision.RuleName ?? "portfolio", reason), candle.CloseTime, signal.Type.ToString(), candle.Close, null, null, null, null, null, decision.RuleName);
        AddBehaviorEvent(StrategyBehaviorActionType.RiskBlocked, reason, candle.CloseTime, signal.Type == SignalType.Sell ? "Short" : "Long", StrategyBehaviorRiskState.Danger);
        return true;
    }

    /// <summary>The bot's own risk rules (RiskManager) against its risk profile; no profile means no limits.</summary>
    private bool TryBlockEntryByRisk(Signal signal, Candle candle)
    {
        // The check time is recorded even when there is no profile, so the check counts as having
        // run.
        _lastRiskCheckAt = candle.CloseTime;
        if (_riskProfile is null)
        {
            return false;
        }

        var result = _riskManager.Check(BuildRiskContext(candle), _riskProfile);
        if (result.IsAllowed)
        {
            // Each allowed check resets the risk node to normal, clearing a block left by an
            // earlier candle.
            _riskState = new PipelineNodeRuntimeState(LiveTradingMessages.RiskNormal, null, candle.CloseTime);
            return false;
        }

        var reason = result.Reason ?? LiveTradingMessages.RiskLimitReached;
        _riskState = new PipelineNodeRuntimeState(LiveTradingMessages.RiskBlocked, reason, candle.CloseTime);
        _lastDecision = LiveTradingMessages.RiskBlockedDecision;
        _lastDecisionReason = reason;
        AddEvent("risk_blocked", LiveTradingMessages.RiskBlockedEvent(reason), candle.CloseTime, signal.Type.ToString(), candle.Close, null, null, null, null, null, result.RuleName);
        AddBehaviorEvent(StrategyBehaviorActionType.RiskBlocked, BuildRiskBlockedSummary(candle), candle.CloseTime, signal.Type == SignalType.Sell ? "Short" : "Long", StrategyBehaviorRiskState.Danger);
        return true;
    }

    /// <summary>
    /// Releases the gate while the exchange call runs and always takes it back, ignoring
    /// cancellation, so the caller's finally releases exactly once.
    /// </summary>
    private static async Task<T> ExecuteWithLockReleasedAsync<T>(
        Func<ValueTask<T>> operation,
        SemaphoreSlim gate,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before the release, so a cancelled call throws while still
        // holding the gate and the caller's release stays balanced. If the operation throws, the
        // gate is still taken back before the exception propagates.
        cancellationToken.ThrowIfCancellationRequested();
        gate.Release();
        try
        {
            return await operation.Invoke();
        }
        finally
        {
            await gate.WaitAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Stops the bot: no more candles are taken, every open order is cancelled and the position is
    /// closed with a market order through the executor. FullyStopped on the result is true only when
    /// no cancel failed and no position is left open.
    /// </summary>
    public async Task<EmergencyStopResult> EmergencyStopAsync(CancellationToken cancellationToken = default)
    {
        // MarkStopped is called before waiting on the gate, so it takes effect while any candle
        // step that currently holds the gate is still finishing.
        MarkStopped();
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var now = _timeProvider.UtcNow;
            var errors = new List<string>();
            var cancelled = 0;
            var failed = 0;
            // A single linked token covers every cancel and status query in the loop below.
            using var cts = LinkOrderCancellation(cancellationToken);

            // An index loop is used because entries are replaced in place, both by
            // ApplyOrderStatusUpdate and by the assignment in the terminal branch.
            for (var index = 0; index < _recentOrders.Count; index++)
            {
                var order = _recentOrders[index];
                if (IsTerminalOrderStatus(order.Status))
                {
                    continue;
                }

                try
                {
                    var result = await _orderExecutor.CancelAsync(new LiveOrderCancelRequest(
                        BotId,
                        Definition.CredentialId,
                        order.LocalOrderId,
                        order.BrokerOrderId,
                        order.ClientOrderId,
                        Definition.Subscription.Exchange,
                        Definition.Subscription.MarketType,
                        Definition.Subscription.Symbol,
                        order.OriginalClientOrderId), cts.Token);
                    // When the cancel lost a race, the order counts as cancelled, but only after
                    // its queried status has been applied.
                    if (IsCancelRaceConditionStatus(result.Status))
                    {
                        // The order ended before the cancel: its real outcome is fetched so a fill
                        // is booked before the position is closed below.
                        var status = await _orderExecutor.QueryOrderAsync(new LiveOrderStatusRequest(
                            BotId, Definition.CredentialId, order.LocalOrderId, order.BrokerOrderId, order.ClientOrderId,
                            string.Equals(order.Side, "Buy", StringComparison.OrdinalIgnoreCase) ? OrderSide.Buy : OrderSide.Sell,
                            order.RequestedQuantity, order.AveragePrice, IsPaperRealismEnabled(), GetPaperFeeRatePercent(), GetPaperSlippageBps(),
                            Definition.Subscription.Exchange, Definition.Subscription.MarketType, Definition.Subscription.Symbol), cts.Token);
                        ApplyOrderStatusUpdate(index, order, status);
                        cancelled++;
                    }
                    else if (IsTerminalOrderStatus(result.Status))
                    {
                        _recentOrders[index] = order with { Status = result.Status, Message = result.Message, UpdatedAt = result.UpdatedAt };
                        cancelled++;
                    }
                    else
                    {
                        failed++;
                        errors.Add($"Cancel of {order.LocalOrderId} returned '{result.Status}': {result.Message}");
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    failed++;
                    errors.Add($"Cancel of {order.LocalOrderId} failed: {ex.Message}");
                }
            }

            // Bracket orders are cancelled after the regular orders and before the position is
            // closed.
            CancelAllBracketOrders(now);

            var positionClosed = false;
            var positionCloseFailed = false;
            if (_position.Quantity != 0m)
            {
                var quantityBefore = _position.Quantity;
                // In live mode a derivative position is left open when derivative trading is
                // switched off, and the result asks for a manual close. Spot and paper positions
                // go on to the close below.
                if (_orderExecutor.ExecutionMode != "paper" && IsDerivativeMarket() && _safetySettingsStore?.Get().AllowDerivativeTrading == false)
                {
                    positionCloseFailed = true;
                    errors.Add($"Derivative trading is disabled; the {Math.Abs(quantityBefore):0.########} position must be closed by hand.");
                }
                else
                {
                    var candle = BuildEmergencyStopCandle(now);
                    try
                    {
                        // The close goes through the normal order path with reason
                        // "EmergencyStop". _gate is already held here, as that path requires. The
                        // close is not an entry, so it skips the entry gates.
                        await ExecuteOrderAsync(quantityBefore > 0m ? OrderSide.Sell : OrderSide.Buy, Math.Abs(quantityBefore), candle, "EmergencyStop", cancellationToken);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                    {
                        errors.Add($"Position close failed: {ex.Message}");
                    }

                    // The position is read back after the call. The close counts only if its fill
                    // was booked within ExecuteOrderAsync; an order that was accepted but not yet
                    // filled, or not sent at all, is reported as failed.
                    positionClosed = _position.Quantity == 0m;
                    positionCloseFailed = !positionClosed;
                    if (positionCloseFailed)
                    {
                        var lastOrder = _recentOrders.LastOrDefault();
                        errors.Add($"Position {_position.Quantity:0.########} still open after close order ({lastOrder?.Status ?? "not sent"}: {lastOrder?.Message}).");
                    }
                    else
                    {
                        UpdateEquityStats(candle.Close);
                    }
                }
            }

            // Reservations are cleared whatever happened to the cancels and the close.
            if (_capitalReservation is not null)
            {
                await _capitalReservation.ClearAsync(BotId, CancellationToken.None);
            }

            // "flat" means there was no position at the start; "NOT closed" covers both the
            // disabled-derivative case and a failed close.
            var summary = $"Emergency stop: {cancelled} order(s) cancelled, {failed} failed, position {(positionClosed ? "closed" : positionCloseFailed ? "NOT closed" : "flat")}.";
            AddEvent("emergency_stop", summary, now, null, GetCurrentMarkPrice() > 0m ? GetCurrentMarkPrice() : null, null, null, null, null, LiveBotState.Stopped.ToString(), "emergency_stop");
            AddBehaviorEvent(StrategyBehaviorActionType.Pause, summary, now, riskState: positionCloseFailed || failed > 0 ? StrategyBehaviorRiskState.Danger : StrategyBehaviorRiskState.Normal);
            if (_botStateStore is not null)
            {
                // The save is forced and not awaited, so the result is returned without waiting
                // for it.
                _ = _botStateStore.SaveAsync(BotId, CaptureRuntimeState(), force: true, CancellationToken.None);
            }

            return new EmergencyStopResult(
                BotId,
                cancelled,
                failed,
                positionClosed,
                positionCloseFailed,
                errors.ToArray(),
                Symbol: Definition.Subscription.Symbol,
                Exchange: Definition.Subscription.Exchange);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The close needs a reference price and time: the newest candle seen, re-stamped to now so the
    /// order key differs from orders placed on that candle; the entry price when no candle exists.
    /// </summary>
    private Candle BuildEmergencyStopCandle(DateTimeOffset now)
    {
        // The streaming candle is preferred over the last closed one. The mark price falls back to
        // the average entry price. With no candle, a mark of 0 and an average of 25000, for
        // example, all prices are 25000 and OpenTime equals CloseTime, both now.
        var source = _lastStreamingCandle ?? _lastClosedCandle;
        var price = GetCurrentMarkPrice() > 0m ? GetCurrentMarkPrice() : _position.AveragePrice;
        return new Candle
        {
            Market = Definition.Subscription.MarketType,
            Symbol = Definition.Subscription.Symbol,
            Interval = source?.Interval ?? Definition.Subscription.Timeframe,
            OpenTime = source?.OpenTime ?? now,
            Open = source?.Open ?? price,
            High = source?.High ?? price,
            Low = source?.Low ?? price,
            Close = price,
            CloseTime = now
        };
    }

    /// <summary>
    /// Events may have been missed while the private stream was down, so open orders are queried
    /// again once it is back (the ILiveUserDataStream contract). Runs off the stream's thread.
    /// </summary>
    private void OnUserDataStreamReconnected()
    {
        // The counter is raised with Interlocked because this runs on the stream's thread. It
        // still counts while the bot is stopped.
        Interlocked.Increment(ref _wsReconnectCount);
        if (_state is LiveBotState.Stopped)
        {
            return;
        }

        // The gate is held only while the event is written and is released before
        // RefreshOrdersAsync is called. Every exception is swallowed, including cancellation
        // through _orderCts.
        _ = Task.Run(async () =>
        {
            try
            {
                await _gate.WaitAsync(_orderCts.Token);
                try
                {
                    AddEvent("user_data_stream_reconnected", $"User data stream reconnected (#{_wsReconnectCount}); refreshing open orders.", _timeProvider.UtcNow, null, GetCurrentMarkPrice() > 0m ? GetCurrentMarkPrice() : null);
                }
                finally
                {
                    _gate.Release();
                }

                await RefreshOrdersAsync(_orderCts.Token);
            }
            catch (Exception)
            {
                // The runtime refreshes orders every few seconds anyway; a failed catch-up is not fatal.
            }
        });
    }

    private string BuildProtectionTriggeredMessage(string closeReason, decimal triggerPrice)
    {
        // Any reason not listed here, including a null-like default, gets the stop-loss behavior
        // text.
        var behavior = closeReason switch
        {
            "TakeProfit" => LiveTradingMessages.BehaviorTakeProfit,
            "TrailingStop" => LiveTradingMessages.BehaviorTrailingStop,
            "TimeStop" => LiveTradingMessages.BehaviorTimeStop,
            _ => LiveTradingMessages.BehaviorStopLoss
        };
        // The direction comes from the sign of the position, so a flat position reads as short.
        // The message reflects _position at the moment of the call.
        var direction = _position.Quantity > 0m ? "long" : "short";
        return $"[{closeReason}] {behavior} {direction} {Math.Abs(_position.Quantity):0.########} @ {triggerPrice:0.########} (entry {_position.AveragePrice:0.########}).";
    }

    /// <summary>
    /// A rejected protection close may have carried a quantity off the lot step: it is floored to
    /// the exchange step (0.001 when the precision is unknown) and never exceeds the position.
    /// </summary>
    private async Task<decimal> NormalizeProtectionCloseQuantityAsync(decimal quantity, Candle candle, CancellationToken cancellationToken)
    {
        // The requested quantity is capped at the absolute position. For example, a request of 1.2
        // against a position of -1.0 becomes 1.0, and that value is then floored to the step.
        var capped = Math.Min(quantity, Math.Abs(_position.Quantity));
        var precision = await ResolveSymbolPrecisionAsync(candle, cancellationToken);
        return precision is { IsKnown: true }
            ? precision.NormalizeQuantity(capped)
            : NormalizeProtectionCloseQuantityFallback(capped);
    }

    /// <summary>Keeps the newest 64 traces and writes each to the event log.</summary>
    private void EmitMartingaleTrace(MartingaleDecisionTrace trace)
    {
        // The trim works like the audit trail cap: a 65th trace drops the single oldest one.
        _martingaleTraces.Add(trace);
        if (_martingaleTraces.Count > 64)
        {
            _martingaleTraces.RemoveRange(0, _martingaleTraces.Count - 64);
        }

        // The event log write is not awaited, and it is skipped when there is no event log.
        _ = _eventLog?.WriteEventAsync(BotId, "martingale_trace", trace, CancellationToken.None);
    }

    /// <summary>
    /// Traces how a money-managed entry or add-on was sized and filled. Fills that reduce or close
    /// the position are traced by CloseTrackedTrade, so they are skipped here.
    /// </summary>
    private void EmitMartingaleExecutionTrace(decimal quantityBefore, Fill fill)
    {
        // Nothing is traced when money management is off, or when the fill left the position flat.
        if (!ShouldUseMoneyManagementService() || _position.Quantity == 0m)
        {
            return;
        }

        // An increase means starting from flat, or keeping the same sign with a larger size. For
        // example, 0.01 to 0.03 is traced; 0.03 to 0.01 and 0.01 to -0.02 are not.
        var isIncrease = quantityBefore == 0m
            || (Math.Sign(quantityBefore) == Math.Sign(_position.Quantity) && Math.Abs(_position.Quantity) > Math.Abs(quantityBefore));
        if (!isIncrease)
        {
            return;
        }

        var config = _moneyManagementConfig;
        var step = _moneyManagementState.CurrentMoneyStep;
        var theoretical = config.BaseOrderSize;
        // The theoretical size is the base times the multiplier raised to the current step. For
        // example, base 100, multiplier 2 and step 3 give 800.
        for (var i = 0; i < step; i++)
        {
            theoretical *= config.Multiplier;
        }

        var equity = ComputeEquity(fill.Price);
        var adjusted = _moneyManagementState.LastCalculatedOrderSize;
        var maxAllowedByRatio = equity * config.MaxTotalPositionRatio;
        var positionNotional = Math.Abs(_position.Quantity) * fill.Price;
        // HitMaxSteps is true from step MaxSteps - 1 onward; with MaxSteps 5, for example, from
        // step 4. Both ratio flags are true only when the ratio limit is positive. The theoretical
        // coin quantity is the adjusted size divided by the fill price, so 800 at 40000 gives
        // 0.02. Both order id fields carry the fill's OrderId.
        EmitMartingaleTrace(new MartingaleDecisionTrace(
            BotId: BotId,
            Symbol: Definition.Subscription.Symbol,
            SequenceId: _martingaleSequenceId,
            StepIndex: step,
            SequenceTradeCount: _martingaleSequenceTradeCount,
            OccurredAt: fill.Timestamp,
            Kind: MartingaleDecisionKind.OrderSized,
            TriggerDescription: $"Step {step} order filled: {fill.Quantity:0.########} @ {fill.Price:0.########}",
            PreviousTradeRealizedPnl: step == 0 ? null : _moneyManagementState.LastTradePnL,
            PreviousTradeResult: step == 0 ? "N/A" : _moneyManagementState.LastTradeResult.ToString(),
            CumulativeSequencePnl: _martingaleCumulativeSequencePnl,
            SizingMode: config.Mode.ToString(),
            BaseOrderSize: config.BaseOrderSize,
            Multiplier: config.Multiplier,
            TheoreticalDollarSize: theoretical,
            CumulativeShortfall: _moneyManagementState.CumulativeRoundingShortfall,
            AdjustedDollarSize: adjusted,
            EquityUsed: equity,
            UnrealizedPnl: ComputeUnrealizedPnl(fill.Price),
            MaxAllowedByRatio: maxAllowedByRatio,
            HitMaxPositionRatio: maxAllowedByRatio > 0m && adjusted >= maxAllowedByRatio,
            MaxSteps: config.MaxSteps,
            HitMaxSteps: config.MaxSteps > 0 && step >= config.MaxSteps - 1,
            MaxSequenceNotional: config.MaxSequenceNotional,
            HitMaxSequenceNotional: config.MaxSequenceNotional > 0m && _moneyManagementState.CumulativeSequenceCost >= config.MaxSequenceNotional,
            MaxTotalPositionRatio: config.MaxTotalPositionRatio,
            HitMaxTotalPositionRatio: maxAllowedByRatio > 0m && positionNotional >= maxAllowedByRatio,
            CoinQuantityTheoretical: fill.Price > 0m ? adjusted / fill.Price : 0m,
            CoinQuantityActual: fill.Quantity,
            FillPrice: fill.Price,
            ActualDollarInvested: fill.Price * fill.Quantity,
            FeePaid: fill.Fee,
            PositionQuantityAfter: Math.Abs(_position.Quantity),
            PositionAvgPriceAfter: _position.AveragePrice,
            CashAfter: _cash,
            EquityAfter: equity,
            StopLossPrice: _activeTradeProtection?.StopLossPrice,
            TakeProfitPrice: _activeTradeProtection?.TakeProfitPrice,
            TrailingStopPrice: _activeTradeProtection?.TrailingStopPrice,
            OrderIdempotencyKey: fill.OrderId,
            BrokerOrderId: fill.OrderId,
            StrategySignalReason: _lastSignal?.Reason ?? string.Empty,
            BarIndex: _history.Count - 1));
    }
}
