/*
 * Keeps the bot's recent orders in step with the exchange and checks local cash and position
 * against it. ReconcileAsync, CancelOrderAsync and RefreshOrdersAsync take the _gate semaphore
 * before touching _recentOrders, the position or the protection fields, and release it in a
 * finally block. CancelOrderAsync is the only one of them that lets go of the gate while exchange
 * calls run. RefreshOrdersAsync walks the non-terminal orders, auto-cancelling those past their
 * timeout and querying the rest, then recovers orphan records from the pending order store and
 * saves runtime state. TryReconcileOnStartupAsync runs ReconcileAsync, adjusts a restored trade
 * protection, and keeps the bot paused while uncertain pending orders remain.
 */
using Dalnono.LiveTrading.Abstractions;
using System.Collections.Concurrent;
using System.Text.Json;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Market.Entities;
using CandleEntity = Dalnono.Domain.Market.Entities.Candle;
namespace Dalnono.LiveTrading;

public sealed partial class LiveStrategyBot : ILiveStrategyRuntimeBot, IMarketHealthAwareBot
{
    /// <summary>
    /// Cancels one tracked order, found by case-insensitive local id, and returns its updated
    /// snapshot. It returns null when no such order is tracked, whether before the exchange calls
    /// or after them. Callers must not hold _gate, because this method takes it itself and releases
    /// it in finally.
    /// </summary>
    public async ValueTask<LiveOrderSnapshot?> CancelOrderAsync(
        string localOrderId,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A local function is used instead of a stored index, so the position is looked up
            // again each time the gate is reacquired. It returns -1 when the id is absent.
            int FindOrderIndex() => _recentOrders.FindIndex(item => string.Equals(item.LocalOrderId, localOrderId, StringComparison.OrdinalIgnoreCase));

            var index = FindOrderIndex();
            if (index < 0)
            {
                return null;
            }

            var order = _recentOrders[index];
            // Terminal orders are not sent to the exchange. A skip event is logged and the stored
            // snapshot is returned unchanged. The event price is null unless the order has a
            // positive average price.
            if (IsTerminalOrderStatus(order.Status))
            {
                AddEvent("order_cancel_skip", LiveTradingMessages.CancelSkipped(order.LocalOrderId, order.Status), _timeProvider.UtcNow, null, order.AveragePrice > 0 ? order.AveragePrice : null);
                return order;
            }

            // The linked token source covers both exchange calls below and is disposed when the
            // method returns.
            using var cts = LinkOrderCancellation(cancellationToken);
            var cancelRequest = new LiveOrderCancelRequest(
                BotId,
                Definition.CredentialId,
                order.LocalOrderId,
                order.BrokerOrderId,
                order.ClientOrderId,
                Definition.Subscription.Exchange,
                Definition.Subscription.MarketType,
                Definition.Subscription.Symbol,
                order.OriginalClientOrderId);

            // The gate is released while the exchange call runs so other bot work is not blocked
            // on network latency. The index and order are looked up again after the gate is taken
            // back, because _recentOrders may have changed in the meantime.
            var result = await ExecuteWithLockReleasedAsync(
                () => _orderExecutor.CancelAsync(cancelRequest, cts.Token),
                _gate,
                cancellationToken);

            // If the order was removed while the gate was released, the cancel result is dropped
            // and null is returned.
            index = FindOrderIndex();
            if (index < 0)
            {
                return null;
            }

            order = _recentOrders[index];

            // When IsCancelRaceConditionStatus flags the reply, the cancel reply is not taken as
            // the order's state. The exchange is queried instead, and that answer is applied.
            if (IsCancelRaceConditionStatus(result.Status))
            {
                // Side is rebuilt from the stored string. Only a case-insensitive "Buy" maps to
                // OrderSide.Buy; any other value, including null, becomes Sell.
                var statusRequest = new LiveOrderStatusRequest(
                    BotId,
                    Definition.CredentialId,
                    order.LocalOrderId,
                    order.BrokerOrderId,
                    order.ClientOrderId,
                    string.Equals(order.Side, "Buy", StringComparison.OrdinalIgnoreCase) ? OrderSide.Buy : OrderSide.Sell,
                    order.RequestedQuantity,
                    order.AveragePrice,
                    IsPaperRealismEnabled(),
                    GetPaperFeeRatePercent(),
                    GetPaperSlippageBps(),
                    Definition.Subscription.Exchange,
                    Definition.Subscription.MarketType,
                    Definition.Subscription.Symbol);

                // This second exchange call also runs with the gate released, so the order is
                // looked up a third time afterwards.
                var status = await ExecuteWithLockReleasedAsync(
                    () => _orderExecutor.QueryOrderAsync(statusRequest, cts.Token),
                    _gate,
                    cancellationToken);

                index = FindOrderIndex();
                if (index < 0)
                {
                    return null;
                }

                order = _recentOrders[index];
                ApplyOrderStatusUpdate(index, order, status);
            }
            else
            {
                // Without a race status, only Status, Message and UpdatedAt come from the cancel
                // result. Fill quantity, price and fee keep their stored values.
                var updated = order with
                {
                    Status = result.Status,
                    Message = result.Message,
                    UpdatedAt = result.UpdatedAt
                };
                _recentOrders[index] = updated;
            }

            // The event text falls back to a generic status message when the exchange sent none.
            // The price is read from the entry as it stands after the update.
            AddEvent("order_cancel", result.Message ?? LiveTradingMessages.OrderStatusUpdate(order.LocalOrderId, result.Status), result.UpdatedAt, null,
                _recentOrders[index].AveragePrice > 0 ? _recentOrders[index].AveragePrice : null);
            return _recentOrders[index];
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Updates every non-terminal order in _recentOrders, then recovers orphan pending-store
    /// records, prunes caches and saves state. The whole pass, including its exchange calls, runs
    /// with _gate held, so other gated work waits until the pass ends.
    /// </summary>
    public async ValueTask RefreshOrdersAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        // This flag is set only at the end of the try block, so RefreshOperationalState is skipped
        // when any step throws. The gate is released either way.
        var completedSuccessfully = false;
        try
        {
            using var cts = LinkOrderCancellation(cancellationToken);

            // Order ages are measured against the exchange clock when the time provider exposes
            // one, and against local UtcNow otherwise. The same value stamps every event in this
            // pass.
            var now = _timeProvider is ISkewedTimeProvider skewed ? skewed.ExchangeUtcNow : _timeProvider.UtcNow;
            // The loop iterates by index so ApplyOrderStatusUpdate can be told which entry to
            // replace.
            for (var index = 0; index < _recentOrders.Count; index++)
            {
                var order = _recentOrders[index];
                if (!IsTerminalOrderStatus(order.Status))
                {
                    var age = now - order.RequestedAt;
                    // A configured timeout of zero or less falls back to 30 seconds. Example:
                    // OrderTimeoutSeconds = 0 with a skewed provider whose ClockSkew is null gives
                    // 30 × 2 = 60 seconds, so an order aged 75 seconds is past its timeout.
                    var timeoutSec = _runtimeConfig.OrderTimeoutSeconds > 0
                        ? _runtimeConfig.OrderTimeoutSeconds
                        : 30;

                    // Expand timeout window by 2x when clock sync was unavailable so a
                    // skewed local clock doesn't trigger false-positive "uncertain" states.
                    if (_timeProvider is ISkewedTimeProvider skewedTimeProvider && skewedTimeProvider.ClockSkew is null)
                        timeoutSec *= 2;

                    var timeout = TimeSpan.FromSeconds(timeoutSec);

                    // Auto-cancel needs both an expired age and a true CanAutoCancel. An order
                    // that fails either check goes on to the cancel_rejected check and the plain
                    // status query below.
                    if (age > timeout && CanAutoCancel(order))
                    {
                        AddEvent("order_timeout", LiveTradingMessages.OrderTimeoutAutoCancel(order.LocalOrderId, (int)age.TotalSeconds, (int)timeout.TotalSeconds), now, null, order.AveragePrice, order.LocalOrderId, order.BrokerOrderId, order.LocalOrderId, order.Status, "cancel_requested", "auto_cancel_timeout");
                        try
                        {
                            var cancelRequest = new LiveOrderCancelRequest(BotId, Definition.CredentialId, order.LocalOrderId, order.BrokerOrderId, order.ClientOrderId, Definition.Subscription.Exchange, Definition.Subscription.MarketType, Definition.Subscription.Symbol, order.OriginalClientOrderId);
                            // This cancel runs with the gate still held, unlike in
                            // CancelOrderAsync.
                            var result = await _orderExecutor.CancelAsync(cancelRequest, cts.Token);

                            // As in CancelOrderAsync, a race-condition status triggers a status
                            // query, and the queried result replaces the entry. The continue then
                            // skips the later checks for this order.
                            if (IsCancelRaceConditionStatus(result.Status))
                            {
                                var statusRequest = new LiveOrderStatusRequest(BotId, Definition.CredentialId, order.LocalOrderId, order.BrokerOrderId, order.ClientOrderId, string.Equals(order.Side, "Buy", StringComparison.OrdinalIgnoreCase) ? Domain.Trading.OrderSide.Buy : Domain.Trading.OrderSide.Sell, order.RequestedQuantity, order.AveragePrice, IsPaperRealismEnabled(), GetPaperFeeRatePercent(), GetPaperSlippageBps(), Definition.Subscription.Exchange, Definition.Subscription.MarketType, Definition.Subscription.Symbol, order.OriginalClientOrderId);
                                var status = await _orderExecutor.QueryOrderAsync(statusRequest, cts.Token);
                                ApplyOrderStatusUpdate(index, order, status);
                                continue;
                            }

                            // A plain cancel result is wrapped as a status result that keeps the
                            // stored fill quantity, average price and fee. ApplyOrderStatusUpdate
                            // therefore receives the new status together with the existing fill
                            // data.
                            ApplyOrderStatusUpdate(index, order, new LiveOrderStatusResult(
                                _orderExecutor.ExecutionMode,
                                order.LocalOrderId,
                                result.Status,
                                order.BrokerOrderId,
                                result.Message,
                                order.FilledQuantity,
                                order.AveragePrice,
                                order.Fee,
                                result.UpdatedAt));
                            continue;
                        }
                        catch
                        {
                            // Any exception from the cancel or from the follow-up query ends up
                            // here and is logged. The order then falls through to the status
                            // checks below in the same pass.
                            AddEvent("order_timeout_cancel_failed", LiveTradingMessages.OrderTimeoutCancelFailed(order.LocalOrderId), now, null, order.AveragePrice, order.LocalOrderId, order.BrokerOrderId, order.LocalOrderId, null, null, "auto_cancel_failed");
                        }
                    }

                    // A cancel_rejected order older than 10 seconds is queried again to learn its
                    // real state. The 10 seconds are counted from RequestedAt, not from the
                    // rejection. Whether the query succeeds or fails, the continue skips the
                    // general refresh query.
                    if (string.Equals(order.Status, "cancel_rejected", StringComparison.OrdinalIgnoreCase)
                        && age > TimeSpan.FromSeconds(10))
                    {
                        try
                        {
                            var statusReq = new LiveOrderStatusRequest(
                                BotId, Definition.CredentialId, order.LocalOrderId, order.BrokerOrderId,
                                order.ClientOrderId,
                                string.Equals(order.Side, "Buy", StringComparison.OrdinalIgnoreCase) ? Domain.Trading.OrderSide.Buy : Domain.Trading.OrderSide.Sell,
                                order.RequestedQuantity, order.AveragePrice,
                                IsPaperRealismEnabled(), GetPaperFeeRatePercent(), GetPaperSlippageBps(),
                                Definition.Subscription.Exchange, Definition.Subscription.MarketType, Definition.Subscription.Symbol);
                            var statusResult = await _orderExecutor.QueryOrderAsync(statusReq, cts.Token);
                            ApplyOrderStatusUpdate(index, order, statusResult);
                            // The event records the move from cancel_rejected to the queried
                            // status.
                            AddEvent("cancel_rejected_resolved", $"Resolved cancel_rejected order {order.LocalOrderId}: {statusResult.Status}.", now, null, order.AveragePrice, order.LocalOrderId, statusResult.BrokerOrderId, order.LocalOrderId, "cancel_rejected", statusResult.Status, "query_after_cancel_rejected");
                        }
                        catch (Exception ex)
                        {
                            AddEvent("cancel_rejected_query_failed", $"Failed to resolve cancel_rejected order {order.LocalOrderId}: {ex.Message}", now, null, order.AveragePrice, order.LocalOrderId, null, null, null, null, null);
                        }
                        continue;
                    }

                    // This is the default path: each remaining non-terminal order gets one status
                    // query per pass.
                    try
                    {
                        var statusRequest = new LiveOrderStatusRequest(BotId, Definition.CredentialId, order.LocalOrderId, order.BrokerOrderId, order.ClientOrderId, string.Equals(order.Side, "Buy", StringComparison.OrdinalIgnoreCase) ? Domain.Trading.OrderSide.Buy : Domain.Trading.OrderSide.Sell, order.RequestedQuantity, order.AveragePrice, IsPaperRealismEnabled(), GetPaperFeeRatePercent(), GetPaperSlippageBps(), Definition.Subscription.Exchange, Definition.Subscription.MarketType, Definition.Subscription.Symbol);
                        var status = await _orderExecutor.QueryOrderAsync(statusRequest, cts.Token);
                        ApplyOrderStatusUpdate(index, order, status);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested || _orderCts.IsCancellationRequested)
                    {
                        // A cancellation on the caller's token or on _orderCts aborts the whole
                        // refresh, and completedSuccessfully stays false. Any other exception,
                        // including an OperationCanceledException raised while neither token is
                        // cancelled, is logged, and the loop moves on to the next order.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        AddEvent("order_refresh_query_failed", $"Failed to refresh order {order.LocalOrderId}: {ex.Message}", now, null, order.AveragePrice, order.LocalOrderId, order.BrokerOrderId, order.LocalOrderId, null, null, "refresh_query_failed");
                    }
                }
            }

            // Orphan recovery runs after the tracked orders are refreshed and uses the same now
            // value.
            await RecoverPendingStoreOrdersAsync(now, cancellationToken);
            PruneIdempotencyCache();

            if (_pendingOrderStore is not null)
            {
                try
                {
                    // Records older than seven days are pruned. Any exception from the store is
                    // swallowed, so a pruning error does not fail the refresh.
                    await _pendingOrderStore.PruneAsync(TimeSpan.FromDays(7), cancellationToken);
                }
                catch
                {
                }
            }

            if (_botStateStore is not null)
            {
                var runtimeState = CaptureRuntimeState();
                // The save is not awaited and uses CancellationToken.None. The refresh returns
                // without waiting for it, the caller's cancellation does not stop it, and its
                // outcome is not observed here.
                _ = _botStateStore.SaveAsync(BotId, runtimeState, false, CancellationToken.None);
            }
            completedSuccessfully = true;
        }
        finally
        {
            if (completedSuccessfully)
            {
                RefreshOperationalState();
            }

            _gate.Release();
        }
    }

    /// <summary>
    /// Finds this bot's pending-store records that are missing from _recentOrders and asks the
    /// exchange what became of them. Known statuses are tracked and their fills applied, and
    /// repeated not-found answers resolve the record. Queries that stay unanswered past 60 seconds
    /// pause trading. Runs from RefreshOrdersAsync while the gate is held.
    /// </summary>
    private async Task RecoverPendingStoreOrdersAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (_pendingOrderStore is null)
            return;

        using var cts = LinkOrderCancellation(cancellationToken);
        var pendingRecords = _pendingOrderStore.GetPending(BotId);
        if (pendingRecords.Count == 0)
            return;

        // Tracked ids are compared case-insensitively, matching the lookup in CancelOrderAsync.
        var trackedKeys = new HashSet<string>(
            _recentOrders.Select(o => o.LocalOrderId),
            StringComparer.OrdinalIgnoreCase);

        lock (_submittingOrderIds)
        {
            // Records whose keys are in _submittingOrderIds are left out, so an order still being
            // submitted is not queried as an orphan. The set is read under its own lock.
            if (_submittingOrderIds.Count > 0)
                pendingRecords = pendingRecords.Where(r => !_submittingOrderIds.Contains(r.Key)).ToList();
        }

        foreach (var record in pendingRecords)
        {
            if (trackedKeys.Contains(record.Key))
                continue;

            // Records younger than 5 seconds are skipped. For example, a record created 3 seconds
            // ago is tried on a later pass.
            var age = now - record.CreatedAtUtc;
            if (age.TotalSeconds < 5)
                continue;

            LiveOrderStatusResult? statusResult = null;
            try
            {
                var side = string.Equals(record.Side, "Buy", StringComparison.OrdinalIgnoreCase)
                    ? Domain.Trading.OrderSide.Buy : Domain.Trading.OrderSide.Sell;
                // The record key is sent as both the local and the client order id, with no broker
                // id. The last closed candle's close is passed as the price, or 0 when there is no
                // candle.
                var statusRequest = new LiveOrderStatusRequest(
                    BotId, Definition.CredentialId, record.Key, null, record.Key, side,
                    record.Quantity, _lastClosedCandle?.Close ?? 0m,
                    IsPaperRealismEnabled(), GetPaperFeeRatePercent(), GetPaperSlippageBps(),
                    Definition.Subscription.Exchange, Definition.Subscription.MarketType, Definition.Subscription.Symbol);
                statusResult = await _orderExecutor.QueryOrderAsync(statusRequest, cts.Token);
            }
            catch (Exception)
            {
                // A failed query is logged on every pass, with the record's age in whole seconds.
                var ageSec = (int)age.TotalSeconds;
                AddEvent("order_store_recovery_failed", LiveTradingMessages.OrderStoreRecoveryFailed(record.Key, ageSec), now, null, _lastClosedCandle?.Close, record.Key);
                // After 60 seconds of unanswered queries the order's fate is treated as unknown
                // and trading is paused. This is marked not resumable here.
                if (ageSec > 60)
                {
                    // The protection fields are set directly. The exception is not rethrown, so
                    // the loop goes on to the next record.
                    _isTradeProtected = true;
                    _protectionKind = "order_uncertain";
                    _protectionCanResume = false;
                    _protectionReason = LiveTradingMessages.OrderTimeoutUncertain(record.Key);
                    AddBehaviorEvent(
                        StrategyBehaviorActionType.Pause,
                        _protectionReason,
                        now,
                        riskState: StrategyBehaviorRiskState.Danger);
                }
                continue;
            }

            // A null result is skipped without an event, and the record stays pending.
            if (statusResult is null)
                continue;

            // Statuses are trimmed and lowercased before matching. For example, " Filled " becomes
            // "filled", and null becomes an empty string.
            var exchangeStatus = (statusResult.Status ?? "").Trim().ToLowerInvariant();

            if (IsKnownOrderStatus(exchangeStatus))
            {
                // A known status clears any not-found streak for this key, so the three-answer
                // count starts over if the order later goes missing.
                lock (_pendingOrderNotFoundCounts) _pendingOrderNotFoundCounts.Remove(record.Key);

                // The execution is rebuilt from the exchange answer. OrderId uses the broker id
                // when there is one and the record key otherwise.
                var recoveredExecution = new LiveOrderExecution(
                    _orderExecutor.ExecutionMode,
                    exchangeStatus,
                    new Fill
                    {
                        OrderId = statusResult.BrokerOrderId ?? record.Key,
                        Market = Definition.Subscription.MarketType,
                        Symbol = Definition.Subscription.Symbol,
                        Side = string.Equals(record.Side, "Buy", StringComparison.OrdinalIgnoreCase)
                            ? Domain.Trading.OrderSide.Buy : Domain.Trading.OrderSide.Sell,
                        Quantity = statusResult.FilledQuantity,
                        Price = statusResult.AveragePrice,
                        Fee = statusResult.Fee,
                        Timestamp = statusResult.UpdatedAt
                    },
                    record.Key,
                    statusResult.BrokerOrderId,
                    "Recovered from persistent store: exchange reports " + statusResult.Status + ".",
                    record.Quantity,
                    statusResult.FilledQuantity);

                // TrackOrder adds the record to the tracked orders with source
                // pending_store_recovery, keeping its original creation time and intent.
                TrackOrder(record.Key, string.Equals(record.Side, "Buy", StringComparison.OrdinalIgnoreCase)
                    ? Domain.Trading.OrderSide.Buy : Domain.Trading.OrderSide.Sell, "pending_store_recovery", record.CreatedAtUtc, recoveredExecution, record.Intent);
                AddEvent("order_store_recovered", $"Recovered orphan order {record.Key}: status={statusResult.Status}, fillQty={statusResult.FilledQuantity}", now, null, statusResult.AveragePrice > 0 ? statusResult.AveragePrice : _lastClosedCandle?.Close, record.Key);

                // Only filled or partially filled answers with a positive quantity and price
                // change the position. They do so through ApplyOrderFillIdempotently, followed by
                // a fill event.
                if (exchangeStatus == "filled" || exchangeStatus == "partially_filled")
                {
                    if (statusResult.FilledQuantity > 0 && statusResult.AveragePrice > 0)
                    {
                        var expectedPositionSide = string.Equals(record.Side, "Buy", StringComparison.OrdinalIgnoreCase)
                            ? Domain.Trading.OrderSide.Buy : Domain.Trading.OrderSide.Sell;
                        ApplyOrderFillIdempotently(
                            record.Key,
                            statusResult.BrokerOrderId,
                            exchangeStatus,
                            statusResult.FilledQuantity,
                            statusResult.AveragePrice,
                            statusResult.Fee,
                            expectedPositionSide,
                            statusResult.UpdatedAt,
                            "pending_store_recovery",
                            _orderExecutor.ExecutionMode);
                        AddEvent("fill", BuildFillMessage(recoveredExecution, "pending_store_recovery"), statusResult.UpdatedAt, null, statusResult.AveragePrice, record.Key);
                    }
                }
            }
            else if (exchangeStatus == "order_not_found" || exchangeStatus == "not_found")
            {
                // Consecutive not-found answers are counted per key under a lock. TryGetValue
                // leaves pendingCount at 0 for a new key, so the first answer stores 1.
                var pendingCount = 0;
                lock (_pendingOrderNotFoundCounts)
                {
                    _pendingOrderNotFoundCounts.TryGetValue(record.Key, out pendingCount);
                    pendingCount++;
                    _pendingOrderNotFoundCounts[record.Key] = pendingCount;
                }

                const int PendingOrderNotFoundThreshold = 3;
                // On the third not-found answer the counter is removed and the store record is
                // resolved as not_found with two zero amounts. The first two answers only log an
                // event. Example: answers on passes 1, 2 and 3 give counts 1, 2 and 3, and pass 3
                // resolves the record.
                if (pendingCount >= PendingOrderNotFoundThreshold)
                {
                    lock (_pendingOrderNotFoundCounts) _pendingOrderNotFoundCounts.Remove(record.Key);
                    await _pendingOrderStore.ResolveUncertainAsync(record.Key, "not_found", 0m, 0m, cancellationToken);
                    AddEvent("order_store_pruned", $"Pending record {record.Key} resolved after {pendingCount} not_found confirmations. Safe to re-submit.", now, null, _lastClosedCandle?.Close, record.Key);
                }
                else
                {
                    AddEvent("order_store_not_found_pending", $"Pending record {record.Key} returned not_found ({pendingCount}/{PendingOrderNotFoundThreshold}); will retry before marking re-submittable.", now, null, _lastClosedCandle?.Close, record.Key);
                }
            }
            else
            {
                // Any other status, including an empty one, leaves the record in place for the
                // next pass.
                AddEvent("order_store_ambiguous", $"Pending record {record.Key} returned ambiguous status '{statusResult.Status}' from exchange; will retry on next cycle.", now, null, _lastClosedCandle?.Close, record.Key);
            }
        }
    }

    private static bool IsKnownOrderStatus(string normalizedStatus) =>
        OrderLifecycleStatuses.IsKnown(normalizedStatus);

    /// <summary>
    /// Sends the bot's local cash and position to the executor for comparison. The reply is stored
    /// as _lastReconciliation and passed to UpdateProtectionState, all while _gate is held.
    /// Exceptions reach the caller after the gate is released.
    /// </summary>
    public async ValueTask<LiveExecutionReconciliation> ReconcileAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        var completedSuccessfully = false;
        try
        {
            using var cts = LinkOrderCancellation(cancellationToken);
            // ReconciliationCash is read once, so the request and the logged difference use the
            // same value.
            var reconciliationCash = ReconciliationCash;
            var reconciliation = await _orderExecutor.ReconcileAsync(new LiveExecutionReconciliationRequest(
                BotId,
                Definition.CredentialId,
                Definition.Subscription.Exchange,
                Definition.Subscription.MarketType,
                Definition.Subscription.Symbol,
                reconciliationCash,
                _position.Quantity,
                _position.AveragePrice), cts.Token);

            _lastReconciliation = reconciliation;
            UpdateProtectionState(reconciliation);

            // Differences are exchange minus local, formatted with up to eight decimals, and shown
            // as 0 when the exchange value is null. Example: exchange cash 1000.5 against local
            // cash 1000 logs 0.5.
            AddEvent("reconcile", LiveTradingMessages.ReconcileCompleted(reconciliation.Message, ((reconciliation.ExchangeCash - reconciliationCash) ?? 0m).ToString("0.########"), ((reconciliation.ExchangePositionQuantity - _position.Quantity) ?? 0m).ToString("0.########")), reconciliation.ReconciledAt, null, _lastClosedCandle?.Close);
            completedSuccessfully = true;
            return reconciliation;
        }
        finally
        {
            if (completedSuccessfully)
            {
                RefreshOperationalState();
            }

            _gate.Release();
        }
    }

    /// <summary>
    /// On startup, a successful reconcile is followed by protection arbitration and the
    /// uncertain-order check. An exception from any of these three steps is caught and turned into
    /// a protected bot state.
    /// </summary>
    public async ValueTask TryReconcileOnStartupAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var reconciliation = await ReconcileAsync(cancellationToken);
            // ArbitrateProtectionAfterRestore runs without holding _gate, because ReconcileAsync
            // has already released it.
            ArbitrateProtectionAfterRestore(reconciliation);
            await PreserveUncertainOrderProtectionAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            var isNetworkError = LiveTradingMessages.IsNetworkError(ex);
            // The gate is taken here because ReconcileAsync released it in its own finally before
            // the exception arrived.
            await _gate.WaitAsync(cancellationToken);
            try
            {
                // The recorded reconciliation keeps the local cash and position but leaves every
                // exchange field null, because no exchange answer was obtained.
                _lastReconciliation = new LiveExecutionReconciliation(
                    _orderExecutor.ExecutionMode,
                    _timeProvider.UtcNow,
                    BaseAsset: null, QuoteAsset: null, ExchangeCash: null, ExchangePositionQuantity: null,
                    Message: LiveTradingMessages.StartupReconcileFailed(ex.Message),
                    LocalCash: ReconciliationCash,
                    LocalPositionQuantity: _position.Quantity,
                    LocalPositionAveragePrice: _position.AveragePrice);
                _isTradeProtected = true;

                // A network failure marks the bot Disconnected, and any other failure marks it
                // Error. Both set protection that can resume, unlike the uncertain-order
                // protection.
                if (isNetworkError)
                {
                    _protectionKind = "startup_network_error";
                    _protectionReason = LiveTradingMessages.StartupReconcileNetworkError;
                    _state = LiveBotState.Disconnected;
                    _protectionCanResume = true;
                }
                else
                {
                    _protectionKind = "startup_reconcile_failed";
                    _protectionReason = LiveTradingMessages.StartupReconcileNotPassed;
                    _protectionCanResume = true;
                    _state = LiveBotState.Error;
                }

                AddEvent("reconcile_error", _lastReconciliation.Message, _lastReconciliation.ReconciledAt, null, _lastClosedCandle?.Close);
                AddBehaviorEvent(
                    StrategyBehaviorActionType.Pause,
                    LiveTradingMessages.StartupReconcileNotPassed,
                    _lastReconciliation.ReconciledAt,
                    riskState: StrategyBehaviorRiskState.Danger);
            }
            finally
            {
                _gate.Release();
            }
        }
    }

    /// <summary>
    /// Keeps the bot paused with non-resumable order_uncertain protection while the pending store
    /// still holds records flagged as uncertain. The store is read before the gate is taken, and
    /// the gate is held only while the protection fields and events are written.
    /// </summary>
    private async ValueTask PreserveUncertainOrderProtectionAsync(CancellationToken cancellationToken)
    {
        var store = _pendingOrderStore;
        if (store is null)
        {
            return;
        }

        var uncertain = store.GetPending(BotId)
            .Where(r => r.IsUncertain)
            .ToList();
        if (uncertain.Count == 0)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            _isTradeProtected = true;
            _protectionKind = "order_uncertain";
            // The reason lists every uncertain key, joined with a comma and a space.
            _protectionReason = LiveTradingMessages.OrderTimeoutUncertain(string.Join(", ", uncertain.Select(r => r.Key)));
            _protectionCanResume = false;
            AddEvent("startup_uncertain_orders_protected", $"{uncertain.Count} uncertain pending order(s) remain after startup reconcile; staying protected.", _timeProvider.UtcNow, null, _lastClosedCandle?.Close, string.Join(",", uncertain.Select(r => r.Key)));
            AddBehaviorEvent(
                StrategyBehaviorActionType.Pause,
                _protectionReason,
                _timeProvider.UtcNow,
                riskState: StrategyBehaviorRiskState.Danger);
            // Operational state is refreshed while the gate is still held, so it reflects the new
            // protection.
            RefreshOperationalState();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// After a restart, compares a restored trade protection with the position's average price.
    /// When they differ by more than 0.5 percent, the protection's BestPrice is reset. Each early
    /// return leaves the protection untouched: no protection, a flat local position, an
    /// exchange-reported flat position, or an average price that is not positive.
    /// </summary>
    private void ArbitrateProtectionAfterRestore(LiveExecutionReconciliation reconciliation)
    {
        if (_activeTradeProtection is null)
        {
            return;
        }

        if (_position.Quantity == 0m)
        {
            return;
        }

        // Only a reported quantity of exactly zero returns here. A null ExchangePositionQuantity
        // lets the check continue.
        if (reconciliation.ExchangePositionQuantity is { } exchangeQty && exchangeQty == 0m)
        {
            return;
        }

        if (reconciliation.LocalPositionAveragePrice <= 0m)
        {
            return;
        }

        if (_position.AveragePrice <= 0m)
        {
            return;
        }

        // Deviation is measured relative to the restored entry price. An entry price of zero or
        // less gives 0 and so never triggers a reset. Example: an entry of 100 and an average of
        // 100.6 give 0.6 percent, which is above 0.5, so BestPrice becomes 100.6.
        var deviationPercent = _activeTradeProtection.EntryPrice > 0m
            ? Math.Abs(_position.AveragePrice - _activeTradeProtection.EntryPrice) / _activeTradeProtection.EntryPrice * 100m
            : 0m;

        if (deviationPercent > 0.5m)
        {
            AddEvent("protection_entry_price_mismatch", $"Restored EntryPrice={_activeTradeProtection.EntryPrice} " + $"but exchange AvgPrice={_position.AveragePrice} " + $"({deviationPercent:F2}% deviation). Resetting BestPrice to exchange value.", reconciliation.ReconciledAt, null, _position.AveragePrice);

            // TrailingStopPrice is cleared along with the BestPrice reset. The rest of the
            // protection record is kept as it was restored.
            _activeTradeProtection = _activeTradeProtection with
            {
                BestPrice = _position.AveragePrice,
                TrailingStopPrice = null,
            };
        }
    }
}
