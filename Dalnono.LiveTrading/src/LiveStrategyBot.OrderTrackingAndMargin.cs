/*
 * Keeps the bot's record of its own orders and checks money and margin before and after orders go
 * out. A bounded list of order snapshots, an idempotency cache and a broker-id-to-local-id map let
 * the bot decide whether an exchange report belongs to it. Incoming order, position, balance and
 * funding updates are filtered, then queued or stored under _externalUpdateLock for later
 * processing. Queued funding costs are applied by ApplyFundingCost. Before submitting,
 * ComputeReservationAmount sizes the capital to reserve and TryValidateMarginSafetyAsync compares
 * unreserved cash with a buffered maintenance margin. The two margin-call evaluators measure how
 * close the mark price is to the liquidation price and may send a closing order.
 */
using System.Collections.Concurrent;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Market.ValueObjects;
using Dalnono.Domain.Trading;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Execution;
using Dalnono.LiveTrading.Portfolio;

namespace Dalnono.LiveTrading;

public sealed partial class LiveStrategyBot : ILiveStrategyRuntimeBot
{
    private void PruneIdempotencyCache()
    {
        // The seven-day window is measured against the injected time provider.
        var cutoff = _timeProvider.UtcNow - TimeSpan.FromDays(7);
        // Build a HashSet of currently active local IDs for O(1) lookup.
        var activeLocalIds = new HashSet<string>(_recentOrders.Select(o => o.LocalOrderId), StringComparer.OrdinalIgnoreCase);
        // ToList collects the keys first, so the cache is not changed while its values are still
        // being enumerated. An entry whose local id is still in _recentOrders is kept however old
        // it is.
        foreach (var key in _idempotencyCache.Values
            .Where(v => v.UpdatedAt < cutoff && !activeLocalIds.Contains(v.LocalOrderId))
            .Select(v => v.LocalOrderId)
            .ToList())
        {
            // The broker id can only be found through the entry being removed, so its reverse
            // mapping is dropped first.
            if (_idempotencyCache.TryGetValue(key, out var removed) && !string.IsNullOrWhiteSpace(removed.BrokerOrderId))
                _brokerIdToLocalId.Remove(removed.BrokerOrderId);
            _idempotencyCache.Remove(key);
        }
    }

    /// <summary>
    /// Inserts or replaces the snapshot for a local order id, then trims the list back to 30
    /// entries.
    /// </summary>
    private void TrackOrder(
        string localOrderId,
        OrderSide side,
        string reason,
        DateTimeOffset requestedAt,
        LiveOrderExecution execution,
        LiveOrderIntent intent = LiveOrderIntent.Unknown)
    {
        // Price, fee and UpdatedAt come from the execution's fill, so UpdatedAt is the fill time,
        // not requestedAt.
        var snapshot = new LiveOrderSnapshot(
            LocalOrderId: localOrderId,
            ClientOrderId: execution.ClientOrderId,
            ExecutionMode: execution.ExecutionMode,
            Side: side.ToString(),
            RequestedQuantity: execution.RequestedQuantity,
            FilledQuantity: execution.FilledQuantity,
            AveragePrice: execution.Fill.Price,
            Fee: execution.Fill.Fee,
            Status: execution.Status,
            BrokerOrderId: execution.BrokerOrderId,
            Message: execution.Message,
            RequestedAt: requestedAt,
            UpdatedAt: execution.Fill.Timestamp,
            Reason: reason,
            OriginalClientOrderId: execution.OriginalClientOrderId,
            Intent: intent);

        // The match ignores case. A replaced entry keeps its position in the list, so its place in
        // the oldest-first trimming order does not change.
        var existingIndex = _recentOrders.FindIndex(o => string.Equals(o.LocalOrderId, localOrderId, StringComparison.OrdinalIgnoreCase));
        if (existingIndex >= 0)
        {
            _recentOrders[existingIndex] = snapshot;
        }
        else
        {
            _recentOrders.Add(snapshot);
        }

        // Trim list to ~30 items, but ONLY drop terminal (completed) orders to prevent memory leaks while not losing active order locks.
        if (_recentOrders.Count > 30)
        {
            // Example: with 33 entries, overflow is 3. The scan runs from the front and removes
            // only terminal entries until three are gone.
            var overflow = _recentOrders.Count - 30;
            var dropped = 0;
            var i = 0;
            while (i < _recentOrders.Count && dropped < overflow)
            {
                if (IsTerminalOrderStatus(_recentOrders[i].Status))
                {
                    // i is not advanced after a removal, because the next entry shifts into index
                    // i.
                    _recentOrders.RemoveAt(i);
                    dropped++;
                }
                else
                {
                    i++;
                }
            }
            // Safety: if all remaining are non-terminal, drop oldest anyway to prevent unbounded growth
            while (_recentOrders.Count > 30)
                _recentOrders.RemoveAt(0);
        }
    }

    private static string NormalizeClientOrderId(string? clientOrderId, string exchange, out string? originalClientOrderId)
    {
        // Delegate to the shared ClientOrderIdNormalizer so both
        // LiveStrategyBot and LiveTradingService normalize identically.
        return ClientOrderIdNormalizer.Normalize(clientOrderId, exchange, out originalClientOrderId);
    }

    private static bool IsTerminalOrderStatus(string? status)
        => OrderLifecycleStatuses.IsTerminal(status);

    /// <summary>
    /// Null or any other status gives false, because each comparison is case-insensitive equality
    /// with one of four fixed strings.
    /// </summary>
    private static bool IsCancelRaceConditionStatus(string? status)
    {
        return string.Equals(status, "filled", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "partially_filled", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "order_not_found", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "filled_before_cancel", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the snapshot's Status is used.
    /// </summary>
    private static bool CanAutoCancel(LiveOrderSnapshot order)
        => OrderLifecycleStatuses.CanAutoCancel(order.Status);

    /// <summary>
    /// Memory is checked first. The durable store is queried only when no tracked snapshot is
    /// non-terminal. With no store, only memory counts.
    /// </summary>
    private bool HasNonTerminalOrder()
    {
        // Check in-memory tracking
        if (_recentOrders.Any(order => !IsTerminalOrderStatus(order.Status)))
        {
            return true;
        }

        // Fall back to durable pending store
        var store = _pendingOrderStore;
        return store is not null && store.GetPending(BotId).Count > 0;
    }

    /// <summary>
    /// The token fires when either the bot-wide _orderCts or the caller's token is cancelled. The
    /// caller owns the returned source and must dispose it.
    /// </summary>
    private CancellationTokenSource LinkOrderCancellation(CancellationToken external)
        => CancellationTokenSource.CreateLinkedTokenSource(_orderCts.Token, external);

    // Funding cost adjusts Cash directly (Mark-to-Market),
    // does NOT modify position.AverageNetPrice.
    private void OnExternalFundingCost(LiveFundingUpdate update)
    {
        // Funding for any other symbol is dropped without an event.
        if (!string.Equals(update.Symbol, Definition.Subscription.Symbol, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The update is only queued here. Cash, fees and P/L change later, when ApplyFundingCost
        // runs.
        _pendingFundingCosts.Enqueue(update);
    }

    private void ApplyFundingCost(LiveFundingUpdate update)
    {
        // The same cost is taken from cash and realized P/L and added to total fees. A negative
        // cost raises cash and P/L by the same arithmetic.
        _fundingCostTracker.Record(Definition.Subscription.Symbol, update.Cost, update.Timestamp, update.Rate);
        _cash -= update.Cost;
        _totalFees += update.Cost;

        // Also reduce realized P/L (funding is a real cost realized at settlement)
        _realizedPnl -= update.Cost;

        // Mark-to-Market update
        var markPrice = _lastStreamingCandle?.Close ?? _lastClosedCandle?.Close ?? 0m;
        // The mark price tries the streaming candle, then the last closed candle, then 0. Equity
        // stats are refreshed only when a positive price was found.
        if (markPrice > 0)
        {
            UpdateEquityStats(markPrice);
        }

        AddEvent(
            "funding_cost_applied",
            $"Funding cost applied: {update.Cost:0.########} (rate={update.Rate?.ToString("0.########") ?? "unknown"})",
            update.Timestamp,
            price: markPrice > 0 ? markPrice : null,
            triggerReason: "funding_cost");

        // Add funding cost as lifecycle step in audit trail
        var trail = _currentTrail;
        // Filled quantity and price are written as zero because funding does not change the
        // position; the cost goes in as the step's fee.
        trail?.AddLifecycleStep(new OrderLifecycleStep(
            Status: "funding_cost",
            FilledQuantity: 0,
            AveragePrice: 0,
            Fee: update.Cost,
            ExchangeCode: null,
            ExchangeMessage: $"Funding cost {update.Cost:0.########} (rate={update.Rate?.ToString("0.########") ?? "unknown"})",
            OccurredAt: update.Timestamp));
    }

    /// <summary>
    /// Validate that an exchange-side execution report or order update actually
    /// belongs to this bot instance before applying it to local state.
    /// Checks exchange, marketType (only when present), credential and symbol.
    /// This prevents cross-exchange/cross-market pollution when routing fails.
    /// </summary>
    private ExternalOrderUpdateValidationResult ValidateExternalOrderUpdateForThisBot(LiveOrderUpdate update)
    {
        // Checks run in a fixed order: exchange, market type, credential presence, credential
        // match, symbol. The first failure returns its reason code.
        if (!string.Equals(update.Exchange, Definition.Subscription.Exchange, StringComparison.OrdinalIgnoreCase))
        {
            return new ExternalOrderUpdateValidationResult(false, "exchangeMismatch");
        }

        // An update with a blank market type skips this check.
        if (!string.IsNullOrWhiteSpace(update.MarketType) &&
            !string.Equals(update.MarketType, Definition.Subscription.MarketType, StringComparison.OrdinalIgnoreCase))
        {
            return new ExternalOrderUpdateValidationResult(false, "marketTypeMismatch");
        }

        // If the bot has a credential, the update must carry one.
        if (string.IsNullOrWhiteSpace(update.CredentialId) && !string.IsNullOrWhiteSpace(Definition.CredentialId))
        {
            return new ExternalOrderUpdateValidationResult(false, "missingCredentialId");
        }

        // If the bot has no credential but the update does, the update is compared with an empty
        // string and rejected. Example: bot null, update "abc" gives credentialMismatch. If both
        // are blank, the update passes.
        if (!string.IsNullOrWhiteSpace(update.CredentialId) &&
            !string.Equals(update.CredentialId, Definition.CredentialId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        {
            return new ExternalOrderUpdateValidationResult(false, "credentialMismatch");
        }


        if (!string.Equals(update.Symbol, Definition.Subscription.Symbol, StringComparison.OrdinalIgnoreCase))
        {
            return new ExternalOrderUpdateValidationResult(false, "symbolMismatch");
        }

        return new ExternalOrderUpdateValidationResult(true, null);
    }

    /// <summary>
    /// Runs the same five checks, in the same order and with the same reason codes, on a position
    /// update.
    /// </summary>
    private ExternalOrderUpdateValidationResult ValidateExternalPositionUpdateForThisBot(LivePositionUpdate update)
    {
        // Reuse the same guards as order updates
        if (!string.Equals(update.Exchange, Definition.Subscription.Exchange, StringComparison.OrdinalIgnoreCase))
        {
            return new ExternalOrderUpdateValidationResult(false, "exchangeMismatch");
        }

        if (!string.IsNullOrWhiteSpace(update.MarketType) &&
            !string.Equals(update.MarketType, Definition.Subscription.MarketType, StringComparison.OrdinalIgnoreCase))
        {
            return new ExternalOrderUpdateValidationResult(false, "marketTypeMismatch");
        }

        if (string.IsNullOrWhiteSpace(update.CredentialId) && !string.IsNullOrWhiteSpace(Definition.CredentialId))
        {
            return new ExternalOrderUpdateValidationResult(false, "missingCredentialId");
        }

        if (!string.IsNullOrWhiteSpace(update.CredentialId) &&
            !string.Equals(update.CredentialId, Definition.CredentialId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        {
            return new ExternalOrderUpdateValidationResult(false, "credentialMismatch");
        }


        if (!string.Equals(update.Symbol, Definition.Subscription.Symbol, StringComparison.OrdinalIgnoreCase))
        {
            return new ExternalOrderUpdateValidationResult(false, "symbolMismatch");
        }

        return new ExternalOrderUpdateValidationResult(true, null);
    }

    /// <summary>
    /// Client id is tried first, against snapshots, bracket orders, the idempotency cache and
    /// pending store records. Broker id is tried only if that fails, through the reverse map. Blank
    /// ids on both sides give false.
    /// </summary>
    private bool IsOrderOwnedByThisBot(string? clientOrderId, string? brokerOrderId)
    {
        if (string.IsNullOrWhiteSpace(clientOrderId) && string.IsNullOrWhiteSpace(brokerOrderId))
        {
            return false;
        }

        // Check in-memory order tracking by client order id (preferred)
        if (!string.IsNullOrWhiteSpace(clientOrderId))
        {
            if (_recentOrders.Any(o => string.Equals(o.ClientOrderId, clientOrderId, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            if (_activeBracketOrders.ContainsKey(clientOrderId))
            {
                return true;
            }

            if (_idempotencyCache.ContainsKey(clientOrderId))
            {
                return true;
            }

            // Comparing with true turns a missing store into false. Record keys are matched to the
            // client id, ignoring case.
            if (_pendingOrderStore?.GetPending(BotId).Any(r => string.Equals(r.Key, clientOrderId, StringComparison.OrdinalIgnoreCase)) == true)
            {
                return true;
            }
        }

        // Fallback: check by brokerOrderId via _brokerIdToLocalId -> _recentOrders / _activeBracketOrders / _idempotencyCache
        if (!string.IsNullOrWhiteSpace(brokerOrderId) &&
            _brokerIdToLocalId.TryGetValue(brokerOrderId, out var localId) &&
            !string.IsNullOrWhiteSpace(localId))
        {
            // The broker-id path does not consult the pending store. An order known only there,
            // and reported only by broker id, is not counted as owned.
            if (_recentOrders.Any(o => string.Equals(o.LocalOrderId, localId, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            if (_activeBracketOrders.ContainsKey(localId))
            {
                return true;
            }

            if (_idempotencyCache.ContainsKey(localId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Unlike HasNonTerminalOrder, this also counts active bracket orders. The store is queried
    /// only when no non-terminal snapshot exists.
    /// </summary>
    private bool HasOpenOrRecentOrderForExternalPositionOwnership()
    {
        // A position is considered locally owned if ANY of the following are true:
        //   (a) a non-terminal order is currently being tracked in _recentOrders (ack'd, filling, etc.)
        //   (b) a pending order record exists in PendingOrderStore (submitted but not yet ack'd by exchange)
        //   (c) an active bracket order (protective SL/TP) is in flight
        // Non-terminal recent order: submitted but not yet fully filled/rejected.
        if (_recentOrders.Any(o => !IsTerminalOrderStatus(o.Status)))
        {
            return true;
        }

        // Durable pending order record: in-flight but not yet tracked (e.g. fast fill that flushed to terminal,
        // but PendingOrderStore still holds it, or pre-ack state).
        if (_pendingOrderStore?.GetPending(BotId).Any() == true)
        {
            return true;
        }

        // Active protective SL/TP order: the position exists because the strategy is using a stop.
        if (_activeBracketOrders.Count > 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reports of the same order with the same cumulative fill build the same key, while a further
    /// partial fill changes quantity or price and so the key. Null ids become empty segments.
    /// Example: ex|cred|mkt|SYM|c1|b1|0.5|100.
    /// </summary>
    private string ComputeExternalFillKey(LiveOrderUpdate update)
        => string.Join(
            '|',
            update.Exchange,
            update.CredentialId ?? string.Empty,
            update.MarketType,
            update.Symbol,
            update.ClientOrderId ?? string.Empty,
            update.BrokerOrderId ?? string.Empty,
            update.FilledQuantity.ToString("G"),
            update.AveragePrice.ToString("G"));

    /// <summary>
    /// A rejected update is logged with its reason and never stored.
    /// </summary>
    private void OnExternalPositionChanged(LivePositionUpdate update)
    {
        var validation = ValidateExternalPositionUpdateForThisBot(update);
        if (!validation.IsValid)
        {
            AddEvent(
                "external_position_update_rejected",
                $"External position update rejected: {validation.Reason}. " +
                $"exchange={update.Exchange}, marketType={update.MarketType}, " +
                $"symbol={update.Symbol}, credential={update.CredentialId}, " +
                $"qty={update.PositionQuantity}, avgPx={update.AveragePrice}.",
                update.Timestamp,
                null,
                update.AveragePrice,
                null,
                null,
                null,
                null,
                null,
                validation.Reason);
            return;
        }

        lock (_externalUpdateLock)
        {
            // Each accepted update overwrites the previous one, so only the latest unprocessed
            // position is kept.
            _pendingExternalPosition = update;
        }
    }

    private void OnExternalBalanceChanged(LiveBalanceUpdate update)
    {
        // Balances for any other asset are ignored without an event. As with positions, only the
        // latest matching balance is kept.
        var expectedAsset = ResolveQuoteAsset(Definition.Subscription.Symbol);
        if (!string.Equals(update.Asset, expectedAsset, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        lock (_externalUpdateLock)
        {
            _pendingExternalBalance = update;
        }
    }

    /// <summary>
    /// Cash minus the unfilled value of non-terminal orders minus reserved capital. The result can
    /// go negative.
    /// </summary>
    private decimal GetEffectiveCash()
    {
        var markPrice = _lastStreamingCandle?.Close ?? _lastClosedCandle?.Close ?? 0m;
        var pendingOrderValue = _recentOrders
            .Where(o => !IsTerminalOrderStatus(o.Status))
            .Sum(o =>
            {
                var remainingQty = Math.Max(0m, o.RequestedQuantity - o.FilledQuantity);
                // An order with no fill price yet is valued at the mark. Example: cash 1000, one
                // open order with 2 requested, 0.5 filled, no average price, mark 100, reserved
                // 200 gives 1000 - 150 - 200 = 650.
                var orderPrice = o.AveragePrice > 0m ? o.AveragePrice : markPrice;
                return remainingQty * orderPrice;
            });
        var reservedFill = _capitalReservation?.TotalReserved ?? 0m;
        return _cash - pendingOrderValue - reservedFill;
    }

    private decimal ComputeReservationAmount(OrderSide side, decimal quantity, decimal price)
    {
        // A zero or negative quantity or price reserves nothing.
        if (quantity <= 0m || price <= 0m)
            return 0m;

        var orderValue = price * quantity;
        if (!IsDerivativeMarket())
        {
            // On spot, a buy reserves its full notional and a sell reserves nothing.
            if (side != OrderSide.Buy) return 0m;
            return orderValue;
        }

        var signedQty = side == OrderSide.Buy ? quantity : -quantity;
        var leverage = GetUmLeverage();
        var initialMargin = _marginCalculator.CalculateInitialMargin(
            Definition.Subscription.Exchange, Definition.Subscription.MarketType,
            Definition.Subscription.Symbol, signedQty, price, leverage);
        // The fee rate is stored as a percent and converted to a fraction here.
        var takerFeeRate = GetEstimatedTakerFeeRatePercent() / 100m;
        var feeReserve = orderValue * takerFeeRate;

        // Example: qty 2 at 100 with initial margin 20 and fee 0.05% gives 20 + 0.1 = 20.1. If the
        // calculator returns zero or less, the full notional plus fee is used.
        return initialMargin > 0m ? initialMargin + feeReserve : orderValue + feeReserve;
    }

    private async Task<bool> TryValidateMarginSafetyAsync(
        OrderSide side, decimal quantity, decimal price,
        DateTimeOffset timestamp, string idempotencyKey, CancellationToken cancellationToken)
    {
        // With no reservation service, the check always passes.
        if (_capitalReservation == null) return true;

        var signedQty = side == OrderSide.Buy ? quantity : -quantity;
        // Evaluate the MARGIN REQUIREMENT for the PROSPECTIVE net position
        // (current + this order). Do NOT add margin to equity — the margin
        // requirement IS liability-like and must be compared against equity
        // available for trading.
        var prospectiveQty = _position.Quantity + signedQty;
        // The margin is computed for the position after this order. Example: long 1 and selling 1
        // gives 0, which passes.
        if (prospectiveQty == 0m) return true; // fully closing — no margin liability

        var leverage = GetUmLeverage();
        var maintenanceMargin = _marginCalculator.CalculateMaintenanceMargin(
            Definition.Subscription.Exchange, Definition.Subscription.MarketType,
            Definition.Subscription.Symbol, prospectiveQty, price, leverage);
        // A zero or negative maintenance margin from the calculator passes the order.
        if (maintenanceMargin <= 0m) return true;

        // Without execution options the buffer defaults to 1.2x. Example: maintenance 50 requires
        // 60. Cash 100 with 50 reserved leaves 50, which blocks the order.
        var bufferMultiplier = _executionOptions?.CurrentValue.Safety.MaintenanceMarginBufferMultiplier ?? 1.2m;
        var requiredEquityBuffer = maintenanceMargin * bufferMultiplier;

        // Available equity = cash - margin already reserved (not pendingOrderValue,
        // which is notional-based and would double-count margin).
        var availableEquity = _cash - _capitalReservation.TotalReserved;
        if (availableEquity >= requiredEquityBuffer)
        {
            return true;
        }

        // Reservations are cleared by BotId, not by the idempotency key, before the block is
        // recorded.
        await _capitalReservation.ClearAsync(BotId, cancellationToken);
        AddEvent(
            "risk_margin_safety_blocked",
            $"Pre-submit margin safety check blocked: available equity {availableEquity:0.########} is below required maintenance buffer {requiredEquityBuffer:0.########}.",
            timestamp,
            null,
            price,
            idempotencyKey,
            null,
            idempotencyKey,
            null,
            "rejected",
            "insufficient_maintenance_margin_buffer");
        AddBehaviorEvent(StrategyBehaviorActionType.RiskBlocked, "Insufficient maintenance margin buffer.", timestamp, riskState: StrategyBehaviorRiskState.Danger);
        var safetyStore = _pendingOrderStore;
        // The pending record under the idempotency key gets the rejection reason as its status,
        // with zero filled quantity and price.
        if (safetyStore is not null)
            await safetyStore.UpdateAsync(idempotencyKey, "insufficient_maintenance_margin_buffer", 0m, 0m, cancellationToken);
        return false;
    }

    /// <summary>
    /// Evaluate whether the bot is approaching margin call proximity.
    /// If so, publish a risk event. Optionally auto-close the position.
    /// </summary>
    private async Task EvaluateMarginCallAsync(Candle candle, CancellationToken cancellationToken)
    {
        // Spot markets and flat positions never trigger a check.
        if (!IsDerivativeMarket() || _position.Quantity == 0m)
            return;

        var markPrice = candle.Close;
        if (markPrice <= 0m) return;

        // The exchange-reported average entry price is used when positive. Otherwise the current
        // mark stands in as the entry price.
        var liquidationPrice = _marginCalculator.CalculateLiquidationPrice(
            Definition.Subscription.Exchange, Definition.Subscription.MarketType,
            Definition.Subscription.Symbol, _position.Quantity,
            _exchangeAveragePrice > 0m ? _exchangeAveragePrice : markPrice, GetUmLeverage());

        if (!liquidationPrice.HasValue || liquidationPrice.Value <= 0m)
            return;

        var proximityThreshold = (_executionOptions?.CurrentValue.Safety.MarginCallProximityPercent ?? 5m) / 100m;
        // Distance is relative to the mark. Example: mark 100 and liquidation 96 give 4%, within
        // the default 5%, so the event fires.
        var distance = Math.Abs(markPrice - liquidationPrice.Value) / markPrice;

        if (distance > proximityThreshold)
            return;

        AddEvent(
            "margin_call_proximity",
            $"Margin call proximity: mark={markPrice:0.########}, liq={liquidationPrice.Value:0.########}, distance={distance * 100m:0.00}%.",
            candle.CloseTime, price: markPrice);

        if (_executionOptions?.CurrentValue.Safety.AutoCloseOnMarginCall == true)
        {
            // The close order is for the full absolute position on the opposite side. It is
            // awaited with the caller's token.
            var closeSide = _position.Quantity > 0m ? OrderSide.Sell : OrderSide.Buy;
            var closeQuantity = Math.Abs(_position.Quantity);
            if (closeQuantity > 0m)
                await ExecuteOrderAsync(closeSide, closeQuantity, candle, "MarginCall", cancellationToken);
        }
    }

    /// <summary>
    /// Evaluate whether the bot is approaching margin call proximity.
    /// If so, publish a risk event. Optionally auto-close the position.
    /// </summary>
    private void EvaluateMarginCallProximity(decimal markPrice, DateTimeOffset timestamp)
    {
        // Same test as EvaluateMarginCallAsync, but it takes a bare price and timestamp instead of
        // a candle, and cannot await the close.
        if (!IsDerivativeMarket() || _position.Quantity == 0m || markPrice <= 0m)
            return;

        var liquidationPrice = _marginCalculator.CalculateLiquidationPrice(
            Definition.Subscription.Exchange, Definition.Subscription.MarketType,
            Definition.Subscription.Symbol, _position.Quantity,
            _exchangeAveragePrice > 0m ? _exchangeAveragePrice : markPrice, GetUmLeverage());

        if (!liquidationPrice.HasValue || liquidationPrice.Value <= 0m)
            return;

        var proximityThreshold = (_executionOptions?.CurrentValue.Safety.MarginCallProximityPercent ?? 5m) / 100m;
        var distance = Math.Abs(markPrice - liquidationPrice.Value) / markPrice;

        if (distance > proximityThreshold)
            return;

        AddEvent(
            "margin_call_proximity",
            $"Margin call proximity: mark={markPrice:0.########}, liq={liquidationPrice.Value:0.########}, distance={distance * 100m:0.00}%.",
            timestamp, price: markPrice);

        if (_executionOptions?.CurrentValue.Safety.AutoCloseOnMarginCall == true)
        {
            var closeSide = _position.Quantity > 0m ? OrderSide.Sell : OrderSide.Buy;
            var closeQuantity = Math.Abs(_position.Quantity);
            if (closeQuantity > 0m)
            {
                // Don't cancel the close attempt on a shutdown unwind, and run
                // it fire-and-forget so this synchronous proximity evaluation
                // isn't blocked.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // ExecuteOrderAsync needs a candle, so a flat one is built at the mark
                        // price, with zero volume and both times set to the given timestamp.
                        var pseudoCandle = new Candle
                        {
                            Market = Definition.Subscription.MarketType,
                            Symbol = Definition.Subscription.Symbol,
                            Interval = Definition.Subscription.Timeframe,
                            OpenTime = timestamp,
                            CloseTime = timestamp,
                            Open = markPrice,
                            High = markPrice,
                            Low = markPrice,
                            Close = markPrice,
                            Volume = 0
                        };
                        await ExecuteOrderAsync(closeSide, closeQuantity, pseudoCandle, "MarginCall", CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        // The task is not awaited, so a failure would go unseen unless recorded
                        // here as an event.
                        AddEvent("margin_call_auto_close_failed", $"Auto-close on margin call failed: {ex.Message}", timestamp, price: markPrice);
                    }
                });
            }
        }
    }

    // Quote asset resolution (longest-match-first)
    private static string ResolveQuoteAsset(string symbol)
    {
        // BUSD is tested before USD, so "ETHBUSD" resolves to BUSD rather than USD.
        if (symbol.EndsWith("USDT", StringComparison.OrdinalIgnoreCase)) return "USDT";
        if (symbol.EndsWith("USDC", StringComparison.OrdinalIgnoreCase)) return "USDC";
        if (symbol.EndsWith("BUSD", StringComparison.OrdinalIgnoreCase)) return "BUSD";
        if (symbol.EndsWith("USD", StringComparison.OrdinalIgnoreCase)) return "USD";
        if (symbol.EndsWith("BTC", StringComparison.OrdinalIgnoreCase)) return "BTC";
        if (symbol.EndsWith("ETH", StringComparison.OrdinalIgnoreCase)) return "ETH";
        // With no known suffix, the last four characters are used, e.g. "ABCDEFGH" gives "EFGH".
        // Shorter symbols are returned whole.
        return symbol.Length >= 4 ? symbol[^4..] : symbol;
    }

    /// <summary>
    /// Unlike the position and balance handlers, nothing is filtered here, and every update is
    /// queued rather than only the latest.
    /// </summary>
    private void OnExternalOrderUpdate(LiveOrderUpdate update)
    {
        // Enqueue for dispatch; do NOT process inline.
        _pendingExternalOrders.Enqueue(update);
    }
}
