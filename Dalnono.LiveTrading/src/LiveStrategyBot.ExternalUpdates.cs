/*
 * Brings exchange-pushed order updates, funding costs, position snapshots and balance snapshots
 * into the bot's local trading state, and decides when gaps between local and exchange state put
 * the bot into protection. ApplyExternalUpdates empties the order and funding queues in order,
 * then takes the latest position and balance snapshots under _externalUpdateLock and clears them
 * so each is applied once. Position and balance changes go through the same core methods that
 * ApplyReconcileCorrectionAsync calls while holding _gate; that path skips the trade-ownership
 * check. UpdateProtectionState compares reconciliation drift against fixed thresholds and sets
 * _isTradeProtected, which RefreshOperationalState turns into Protected or Running unless the bot
 * is Stopped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Trading;
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading;

public sealed partial class LiveStrategyBot : ILiveStrategyRuntimeBot, ILiveTradingBot, IMarketHealthAwareBot
{
    /// <summary>
    /// Processes work in a fixed order: every queued order update, then every queued funding cost,
    /// then at most one position snapshot, then at most one balance snapshot.
    /// </summary>
    private void ApplyExternalUpdates()
    {
        while (_pendingExternalOrders.TryDequeue(out var order))
        {
            // An update that fails validation is logged with its reason and skipped, and the rest
            // of the queue is still processed.
            var validation = ValidateExternalOrderUpdateForThisBot(order);
            if (!validation.IsValid)
            {
                AddEvent(
                    "external_order_update_rejected",
                    $"External order update rejected: {validation.Reason}. " +
                    $"exchange={order.Exchange}, marketType={order.MarketType}, " +
                    $"symbol={order.Symbol}, credential={order.CredentialId}, " +
                    $"clientOrderId={order.ClientOrderId}, brokerOrderId={order.BrokerOrderId}, " +
                    $"status={order.Status}.",
                    order.Timestamp,
                    default,
                    order.AveragePrice > 0 ? order.AveragePrice : null,
                    order.ClientOrderId,
                    order.BrokerOrderId,
                    default, default, default,
                    validation.Reason);
                continue;
            }

            var normalizedStatus = NormalizeExternalStatus(order.Status);

            // The raw "matched" status is compared directly, beside the normalized fill statuses,
            // so it reaches the fill path whatever Normalize maps it to. Fills are priced with the
            // current mark price; any other status becomes a plain order-status update.
            if (string.Equals(order.Status, "matched", StringComparison.OrdinalIgnoreCase) ||
                normalizedStatus == "filled" || normalizedStatus == "partially_filled")
            {
                var markPrice = GetCurrentMarkPrice();
                ApplyExternalWebSocketFill(order, order.Symbol, markPrice);
                continue;
            }

            ApplyOrderStatusUpdate(order, order.Symbol, isExternalWebSocketSource: true);
        }

        while (_pendingFundingCosts.TryDequeue(out var funding))
        {
            ApplyFundingCost(funding);
        }

        LivePositionUpdate? position;
        LiveBalanceUpdate? balance;

        // Reading and nulling both fields in one lock means a snapshot stored by another thread
        // lands either in this pass or the next, never lost between the read and the reset. Only
        // the newest snapshot survives, because each field holds one value, and it is applied
        // outside the lock.
        lock (_externalUpdateLock)
        {
            position = _pendingExternalPosition;
            balance = _pendingExternalBalance;
            _pendingExternalPosition = null;
            _pendingExternalBalance = null;
        }

        if (position is not null)
        {
            ApplyExternalPositionUpdate(position);
        }

        if (balance is not null)
        {
            ApplyExternalBalanceUpdate(balance);
        }
    }

    /// <summary>
    /// Updates pushed over the stream must belong to a trade or order this bot owns before they can
    /// open a position from flat.
    /// </summary>
    private void ApplyExternalPositionUpdate(LivePositionUpdate update)
    {
        ApplyExternalPositionUpdateCore(update, requireOwnedOrder: true);
    }

    private void ApplyExternalPositionUpdateCore(LivePositionUpdate update, bool requireOwnedOrder)
    {
        var positionValidation = ValidateExternalPositionUpdateForThisBot(update);
        if (!positionValidation.IsValid)
        {
            AddEvent(
                "external_position_update_rejected",
                $"External position update rejected at application time: {positionValidation.Reason}. " +
                $"exchange={update.Exchange}, marketType={update.MarketType}, " +
                $"symbol={update.Symbol}, credential={update.CredentialId}, " +
                $"qty={update.PositionQuantity}, avgPx={update.AveragePrice}.",
                update.Timestamp,
                default,
                update.AveragePrice,
                default, default, default,
                default, default,
                positionValidation.Reason);
            return;
        }

        // A snapshot matching the current quantity, with an average price within 1e-8, is a no-op
        // and adds no event.
        if (update.PositionQuantity == _position.Quantity &&
            Math.Abs(update.AveragePrice - _position.AveragePrice) < 0.00000001m)
        {
            return;
        }

        // A position that appears while the bot is flat, with no active trade and no open or
        // recent order, is refused rather than adopted. The reconcile path passes false to skip
        // this check.
        if (requireOwnedOrder && update.PositionQuantity != 0m && _position.Quantity == 0m &&
            _activeTradeId is null && !HasOpenOrRecentOrderForExternalPositionOwnership())
        {
            AddEvent(
                "external_position_without_owned_order_rejected",
                $"External position update rejected: qty={update.PositionQuantity} @ {update.AveragePrice} " +
                $"but bot {BotId} has no active trade or open order for this symbol.",
                update.Timestamp,
                default, update.AveragePrice, default, default, default, default, default,
                triggerReason: "no_owned_order");
            return;
        }

        var oldQuantity = _position.Quantity;
        var oldAverage = _position.AveragePrice;
        var reportedAveragePrice = update.AveragePrice;
        // Covers the exchange reporting a nonzero quantity with no average price while the bot
        // already holds a same-side position with a known average. For example, held 2 @ 100 and
        // reported 3 @ 0 gives an effective 100. Reported -1 @ 0 against a held 2 has a different
        // sign, so the effective price is 0.
        var zeroedAvgPosition = update.PositionQuantity != 0m
            && reportedAveragePrice <= 0m
            && oldQuantity != 0m
            && oldAverage > 0m
            && Math.Sign(update.PositionQuantity) == Math.Sign(oldQuantity);
        var effectiveAveragePrice = update.PositionQuantity == 0m
            ? 0m
            : reportedAveragePrice > 0m
                ? reportedAveragePrice
                : zeroedAvgPosition
                    ? oldAverage
                    : 0m;

        // A nonzero quantity with no usable average sets protection that cannot resume and returns
        // before _position is touched, so the local position keeps its old values.
        if (update.PositionQuantity != 0m && effectiveAveragePrice <= 0m)
        {
            _isTradeProtected = true;
            _protectionKind = "external_position_missing_avg_price";
            _protectionReason =
                $"External position update for {Definition.Subscription.Symbol} reported qty={update.PositionQuantity:0.########} without a valid average price.";
            _protectionCanResume = false;
            AddEvent(
                "protection_external_missing_avg_price",
                _protectionReason,
                update.Timestamp,
                default, default,
                default, default, default, default, default, default);
            RefreshOperationalState();
            return;
        }

        if (update.PositionQuantity != 0m && effectiveAveragePrice > 0m)
        {
            var markPrice = GetCurrentMarkPrice();
            // Relative deviation from the mark price. For example, avg 130 against mark 100 gives
            // 0.30, which is above the 0.20 threshold, so the update is rejected. The check is
            // skipped when no mark price is available (0).
            if (markPrice > 0m && Math.Abs(effectiveAveragePrice - markPrice) / markPrice > FillPriceDeviationThreshold)
            {
                AddEvent(
                    "external_position_price_sanity_rejected",
                    $"External position update rejected: reported avgPx {effectiveAveragePrice} " +
                    $"deviates more than {FillPriceDeviationThreshold:P0} from mark price {markPrice}.",
                    update.Timestamp,
                    default, effectiveAveragePrice, default, default, default, default,
                    default, triggerReason: "price_deviation");
                return;
            }
        }

        // The previous exchange average is kept for the drift check below, which runs after the
        // position has been replaced.
        var prevExchangeAvgPrice = _exchangeAveragePrice;
        _exchangeAveragePrice = update.PositionQuantity != 0m && effectiveAveragePrice > 0m
            ? effectiveAveragePrice
            : 0m;

        _position = new Position(Definition.Subscription.MarketType, Definition.Subscription.Symbol,
            update.PositionQuantity, _exchangeAveragePrice);

        // Going flat clears protection levels, time-stop and rejection counters, the stored
        // protection checkpoint and any active trade, so nothing from the closed position carries
        // over.
        if (_position.Quantity == 0m)
        {
            _activeTradeProtection = null;
            _timeStopImminentEventRaised = false;
            _protectionCloseRejectionCount = 0;
            _lastRejectedProtectionKind = null;
            _botStateStore?.DeleteProtectionCheckpoint(BotId);
            if (_activeTradeId is not null)
            {
                var clearedId = _activeTradeId;
                ClearActiveTradeBecauseFlat();
                AddEvent(
                    "active_trade_cleared_flat_position",
                    $"Active trade {clearedId} cleared: position externally confirmed flat (qty=0).",
                    update.Timestamp,
                    default, default, default, default, default, default, default, default);
            }
        }
        else if (_positionProtectionSettings is not null)
        {
            // Rebuilds stop and target protection from the new average, with the side taken from
            // the sign of the quantity, the latest history index and the current ATR.
            var protectionResult = _positionManager.CreateProtection(
                _position.AveragePrice,
                _position.Quantity > 0m,
                _positionProtectionSettings,
                _history,
                _history.Count - 1,
                ComputeAtrForProtection(),
                update.Timestamp);
            _activeTradeProtection = protectionResult.Protection;
            _timeStopImminentEventRaised = false;
        }

        // Drift is measured only when both the old and new exchange averages are positive. For
        // example, 100 to 101.5 gives 1.5%, which is above 1%, so non-resumable protection is set;
        // the position update itself is still kept.
        var priceDriftPct = prevExchangeAvgPrice > 0m && _exchangeAveragePrice > 0m
            ? Math.Abs(_exchangeAveragePrice - prevExchangeAvgPrice) / prevExchangeAvgPrice * 100m
            : 0m;

        if (priceDriftPct > 1m)
        {
            _isTradeProtected = true;
            _protectionKind = "external_position_avg_price_drift";
            _protectionReason =
                $"Exchange avg price drifted {priceDriftPct:F2}% from {prevExchangeAvgPrice:0.########} to {_exchangeAveragePrice:0.########}.";
            _protectionCanResume = false;
            AddEvent(
                "protection_external_price_drift",
                _protectionReason,
                update.Timestamp,
                default, update.AveragePrice, default, default, default, default, default, default);
        }

        AddEvent(
            "position_sync_external",
            $"Position corrected from qty={oldQuantity} @ {oldAverage} to qty={update.PositionQuantity} @ {effectiveAveragePrice} (external change detected via WebSocket).",
            update.Timestamp,
            default, effectiveAveragePrice, default, default, default, default, default, default);

        // Margin-call proximity uses the exchange average, or the mark price when the position is
        // flat or has no known average.
        EvaluateMarginCallProximity(
            _exchangeAveragePrice > 0m ? _exchangeAveragePrice : GetCurrentMarkPrice(),
            update.Timestamp);
    }

    private void ApplyExternalBalanceUpdate(LiveBalanceUpdate update)
    {
        // Spot uses free funds only. Other markets use the wallet balance, or free plus locked
        // when no wallet balance is given; for example, free 80 and locked 20 with no wallet
        // balance give 100.
        var newBalance = string.Equals(Definition.Subscription.MarketType, "spot", StringComparison.OrdinalIgnoreCase)
            ? update.Free
            : update.WalletBalance ?? (update.Free + update.Locked);

        // Differences under 0.0001 are treated as equal, so small rounding changes do not produce
        // sync events.
        if (Math.Abs(newBalance - _cash) < 0.0001m)
        {
            return;
        }

        var oldBalance = _cash;
        _cash = newBalance;

        AddEvent(
            "balance_sync_external",
            $"Cash corrected from {oldBalance} to {newBalance} {update.Asset} (external change via WebSocket).",
            update.Timestamp,
            default, default, default, default, default, default, default, default);
    }

    /// <summary>
    /// Has no effect in paper mode. Otherwise it waits on _gate so the correction cannot interleave
    /// with other gated bot work, applies the exchange position with the ownership check turned
    /// off, then applies the exchange cash.
    /// </summary>
    public async ValueTask ApplyReconcileCorrectionAsync(
        decimal exchangePositionQuantity,
        decimal exchangePositionAveragePrice,
        decimal exchangeCash,
        DateTimeOffset timestamp,
        CancellationToken cancellationToken = default)
    {
        if (_orderExecutor.ExecutionMode == "paper")
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken);

        try
        {
            // Builds a snapshot from the exchange figures under this bot's own exchange, market
            // type, symbol and credential, so the validation in the core method sees matching
            // identifiers.
            var positionUpdate = new LivePositionUpdate(
                Definition.Subscription.Exchange,
                Definition.Subscription.MarketType,
                Definition.Subscription.Symbol,
                exchangePositionQuantity,
                exchangePositionAveragePrice,
                0m,
                null,
                null,
                timestamp,
                Definition.CredentialId);
            ApplyExternalPositionUpdateCore(positionUpdate, requireOwnedOrder: false);

            // The correction passes exchange cash as both the free funds (read for spot) and the
            // wallet balance (read for other markets).
            var balanceUpdate = new LiveBalanceUpdate(
                Definition.Subscription.Exchange,
                string.Empty,
                exchangeCash,
                0m,
                exchangeCash,
                null,
                timestamp);
            ApplyExternalBalanceUpdate(balanceUpdate);
        }
        finally
        {
            _gate.Release();
        }
    }
    
    private static string NormalizeExternalStatus(string status)
    {
        return OrderLifecycleStatuses.Normalize(status);
    }

    /// <summary>
    /// Stopped is never overwritten here; otherwise the state follows _isTradeProtected.
    /// </summary>
    private void RefreshOperationalState()
    {
        if (_state == LiveBotState.Stopped)
        {
            return;
        }

        _state = _isTradeProtected ? LiveBotState.Protected : LiveBotState.Running;
    }

    /// <summary>
    /// Paper mode, or no user-data stream, clears all protection fields unconditionally. Otherwise
    /// drift is exchange value minus local value, and a side whose exchange value is null can never
    /// trigger protection.
    /// </summary>
    private void UpdateProtectionState(LiveExecutionReconciliation reconciliation)
    {
        if (_orderExecutor.ExecutionMode == "paper")
        {
            _isTradeProtected = false;
            _protectionKind = null;
            _protectionReason = null;
            _protectionCanResume = false;
            RefreshOperationalState();
            return;
        }

        if (_userDataStream is null)
            {
                _isTradeProtected = false;
                _protectionKind = null;
                _protectionReason = null;
                _protectionCanResume = false;
                RefreshOperationalState();
                return;
            }

        var cashDrift = reconciliation.ExchangeCash is null
            ? (decimal?)null
            : reconciliation.ExchangeCash.Value - reconciliation.LocalCash;
        var positionDrift = reconciliation.ExchangePositionQuantity is null
            ? (decimal?)null
            : reconciliation.ExchangePositionQuantity.Value - reconciliation.LocalPositionQuantity;

        if ((cashDrift.HasValue && Math.Abs(cashDrift.Value) >= ProtectionCashDriftThreshold) ||
            (positionDrift.HasValue && Math.Abs(positionDrift.Value) >= ProtectionPositionDriftThreshold))
        {
            // Names which thresholds were crossed. For example, a cash drift of 0.05 with a
            // position drift of 0 gives "cash_drift".
            var kind = cashDrift.HasValue && Math.Abs(cashDrift.Value) >= ProtectionCashDriftThreshold
                ? positionDrift.HasValue && Math.Abs(positionDrift.Value) >= ProtectionPositionDriftThreshold
                    ? "cash_and_position_drift"
                    : "cash_drift"
                : "position_drift";
            var reason = LiveTradingMessages.ProtectionDriftExceeded(
                cashDrift?.ToString("0.########") ?? "-",
                positionDrift?.ToString("0.########") ?? "-");
            // Events and a forced state save happen only when protection is newly set or its kind
            // or reason has changed, so repeated reconciliations with the same drift stay quiet.
            var changed = !_isTradeProtected
                          || !string.Equals(_protectionReason, reason, StringComparison.Ordinal)
                          || !string.Equals(_protectionKind, kind, StringComparison.Ordinal);

            _isTradeProtected = true;
            _protectionKind = kind;
            _protectionReason = reason;
            _protectionCanResume = false;

            if (changed)
            {
                AddEvent(
                    "protection_enabled", 
                    reason, 
                    reconciliation.ReconciledAt,
                    default, _lastClosedCandle?.Close, default, default, default, default, default, default);
                AddBehaviorEvent(
                    StrategyBehaviorActionType.Pause,
                    LiveTradingMessages.SafetyCheckAbnormal,
                    reconciliation.ReconciledAt,
                    riskState: StrategyBehaviorRiskState.Danger,
                    extraData: new Dictionary<string, string> { ["protectionKind"] = kind });
            }

            RefreshOperationalState();
            if (changed && _botStateStore is not null)
            {
                var state = CaptureRuntimeState();
                // The save is started and not awaited, so its result and any failure are not
                // observed here.
                _ = _botStateStore.SaveAsync(BotId, state, force: true, CancellationToken.None);
            }
            return;
        }

        // Once drift is back under both thresholds, any active protection is cleared, including
        // protections set by position updates with _protectionCanResume false.
        if (_isTradeProtected)
        {
            AddEvent(
                "protection_cleared", 
                LiveTradingMessages.ProtectionManuallyResumed, 
                reconciliation.ReconciledAt,
                default, _lastClosedCandle?.Close, default, default, default, default, default, default);
            _isTradeProtected = false;
            _protectionKind = null;
            _protectionCanResume = false;
            _protectionReason = null;
            RefreshOperationalState();
            if (_botStateStore is not null)
            {
                var state = CaptureRuntimeState();
                _ = _botStateStore.SaveAsync(BotId, state, force: true, CancellationToken.None);
            }
        }
        else
        {
            _protectionKind = null;
            _protectionCanResume = false;
            _protectionReason = null;
            RefreshOperationalState();
        }
    }

    /// <summary>
    /// Absolute thresholds: 0.01 of cash and 0.000001 of position quantity, compared with the size
    /// of the drift on each side.
    /// </summary>
    private const decimal ProtectionCashDriftThreshold = 0.01m;
    private const decimal ProtectionPositionDriftThreshold = 0.000001m;
    /// <summary>
    /// Relative limit of 20% between a reported average price and the mark price.
    /// </summary>
    private const decimal FillPriceDeviationThreshold = 0.20m;

    internal const decimal PositionNotionalSafetyMultiplier = 5m;

    /// <summary>
    /// Result of checking whether an external order update belongs to this bot, with the reason
    /// used in the rejection event.
    /// </summary>
    private sealed record ExternalOrderUpdateValidationResult(bool IsValid, string Reason);
}
