/*
 * Turns exchange order reports into changes to the bot's cash, position and trade records, and
 * builds the risk and strategy inputs that depend on them. WebSocket updates are checked first:
 * duplicates, orders the bot does not own, order ids that cannot be resolved and prices far from a
 * reference price are turned away. What passes goes to ApplyOrderFillIdempotently, which converts
 * the exchange's cumulative totals into a delta fill using a per-order idempotency record.
 * ApplyFillToPortfolio then updates the portfolio, protection, rounding shortfall and trade stats.
 * Afterwards the order status is written to the pending order store, bot state store and event log
 * without waiting for the writes. BuildRiskContext and BuildEvaluationState derive daily loss,
 * drawdown and bar counts from equity, closed trades and candle history.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Market.ValueObjects;
using Dalnono.Domain.Risk;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading;

public sealed partial class LiveStrategyBot : ILiveStrategyRuntimeBot, IMarketHealthAwareBot
{
    /// <summary>
    /// Computes unrealized PnL. Returns null when an input is missing or the result
    /// exceeds 2x the notional value.
    /// </summary>
    internal static decimal? ComputeUnrealizedPnlSanitized(decimal signedQuantity, decimal averagePrice, decimal markPrice)
    {
        // A zero quantity (flat), a zero average (no known entry) or a non-positive mark (no
        // usable price) gives null, not zero, so "unknown" is kept apart from "break-even".
        if (signedQuantity == 0 || averagePrice == 0 || markPrice <= 0)
        {
            return null;
        }

        // A long gains when the mark rises and a short gains when it falls. Example: quantity -2,
        // average 100, mark 90 gives (100 - 90) * 2 = 20.
        var unrealized = signedQuantity > 0
            ? (markPrice - averagePrice) * Math.Abs(signedQuantity)
            : (averagePrice - markPrice) * Math.Abs(signedQuantity);

        var notional = Math.Abs(signedQuantity) * markPrice;
        if (notional <= 0)
        {
            return null;
        }

        // Sanity bound on the result. Example: quantity 1 at mark 100 gives notional 100, so a
        // long with an average above 300 would show a loss over 200 and returns null.
        if (Math.Abs(unrealized) > notional * 2m)
        {
            return null;
        }

        return unrealized;
    }

    /// <summary>
    /// Returns exchange calendar trading day bounds [start, end) for a given timestamp.
    /// Uses runtimeConfig.TradingTimeZone; falls back to UTC when null.
    /// </summary>
    private (DateTimeOffset start, DateTimeOffset end) GetTradingDayBounds(DateTimeOffset timestamp)
    {
        // With no zone configured, trading days are UTC calendar days.
        var tz = _runtimeConfig.TradingTimeZone ?? TimeZoneInfo.Utc;

        // The day start is local midnight of the timestamp's local date, using the zone's offset
        // at that midnight. Example: at +9, 20:00 UTC is 05:00 local on the next day, so the day
        // starts at 15:00 UTC of the timestamp's UTC day.
        var localTime = TimeZoneInfo.ConvertTime(timestamp, tz);
        var offset = tz.GetUtcOffset(localTime.Date);
        var dayStart = new DateTimeOffset(localTime.Date, offset);

        // The end is exactly 24 hours after the start. Both bounds are returned in UTC so they can
        // be compared with trade ClosedAt values.
        return (dayStart.ToUniversalTime(), dayStart.AddDays(1).ToUniversalTime());
    }

    /// <summary>
    /// Builds the snapshot handed to risk checks for a candle. Equity, daily loss and drawdown are
    /// all valued at the candle close.
    /// </summary>
    private RiskContext BuildRiskContext(Candle candle)
    {
        var equity = ComputeEquity(candle.Close);
        // The stored peak may not yet include the current equity, so the larger of the two is used
        // as the high-water mark.
        var highestEquity = Math.Max(_peakEquity, equity);
        var (tradingDayStart, tradingDayEndExclusive) = GetTradingDayBounds(candle.CloseTime);
        // Realized PnL of journal trades closed inside the current trading day's [start, end)
        // window.
        var todayPnl = _journalTrades
            .Where(item => item.ClosedAt >= tradingDayStart && item.ClosedAt < tradingDayEndExclusive)
            .Sum(item => item.RealizedPnl);
        var todayFundingCost = _fundingCostTracker.GetFundingCostForRange(
            Definition.Subscription.Symbol, tradingDayStart, tradingDayEndExclusive);
        // Derivatives use ComputeUnrealizedPnl. Other markets use quantity * close - average *
        // |quantity|. Example: long 2 at 100 with close 110 gives 220 - 200 = 20.
        var unrealizedPnl = IsDerivativeMarket()
            ? ComputeUnrealizedPnl(candle.Close)
            : _position.Quantity * candle.Close - _position.AveragePrice * Math.Abs(_position.Quantity);
        // Funding cost is subtracted and only an unrealized loss is counted; unrealized gains are
        // ignored. Example: realized -50, funding 5, unrealized -30 gives -85.
        var todayPnlIncludingUnrealized = todayPnl - todayFundingCost
            + (unrealizedPnl < 0m ? unrealizedPnl : 0m);
        // The percentage base is current equity, or InitialCash when equity is not positive.
        var marginRatio = equity > 0m ? equity : Definition.InitialCash;
        // A loss is reported as a positive percent and a net gain as 0. Example: -85 over a base
        // of 1000 gives 8.5.
        var dailyLossPercent = marginRatio <= 0m ? 0m : Math.Max(0m, -todayPnlIncludingUnrealized / marginRatio * 100m);
        // Drawdown is measured from the high-water mark. It is 100 when equity is zero or negative
        // and is capped at 100. Example: peak 1200, equity 900 gives 25.
        var drawdownPercent = highestEquity <= 0m ? 0m : equity <= 0m ? 100m : Math.Min(100m, (highestEquity - equity) / highestEquity * 100m);
        // One position per symbol, so the count is 0 or 1.
        var openPositionCount = _position.Quantity != 0m ? 1 : 0;

        return new RiskContext(
            "live",
            Definition.Subscription.MarketType,
            Definition.Subscription.Symbol,
            candle.CloseTime,
            Definition.InitialCash,
            equity,
            highestEquity,
            drawdownPercent,
            openPositionCount,
            PendingPositionCount: 1,
            DailyRealizedPnl: todayPnl,
            DailyLossPercent: dailyLossPercent,
            ConsecutiveLosses: _consecutiveLossPauseState.ConsecutiveLosses,
            ClosedTradeCount: _tradeCount,
            CooldownExpiresAt: _consecutiveLossPauseState.CooldownExpiresAt,
            TotalFundingCost: _fundingCostTracker.TotalFundingCost);
    }

    /// <summary>
    /// Bar counts are indexes in _history: the current bar is the last one, and entry and exit
    /// times are mapped to the last bar closing at or before them.
    /// </summary>
    private StrategyEvaluationState BuildEvaluationState(Candle candle)
    {
        // Index of the latest bar, or 0 when the history is empty.
        var currentBarIndex = Math.Max(0, _history.Count - 1);
        var barsSinceEntry = 0;
        var barsSinceExit = 0;

        // Bars since entry are counted only while a position is open and its open time is known.
        // If no bar matches, the count stays 0.
        if (_position.Quantity != 0m && _activeTradeOpenedAt.HasValue)
        {
            var entryIndex = FindBarIndexByTimestamp(_activeTradeOpenedAt.Value);
            if (entryIndex >= 0)
            {
                barsSinceEntry = currentBarIndex - entryIndex;
            }
        }

        // When flat, the most recent closed trade comes from the journal first, then from recent
        // trades.
        if (_position.Quantity == 0m)
        {
            var lastClosedTrade = _journalTrades.Count > 0 ? _journalTrades[^1] : _recentTrades.Count > 0 ? _recentTrades[^1] : null;
            if (lastClosedTrade is not null)
            {
                var exitIndex = FindBarIndexByTimestamp(lastClosedTrade.ClosedAt);
                if (exitIndex >= 0)
                {
                    // Example: with 50 bars the current index is 49, and an exit matched to index
                    // 45 gives 4.
                    barsSinceExit = currentBarIndex - exitIndex;
                }
            }
        }

        // Math.Max keeps both counts from going negative.
        return new StrategyEvaluationState
        {
            BarsSinceEntry = Math.Max(0, barsSinceEntry),
            BarsSinceExit = Math.Max(0, barsSinceExit),
            ConsecutiveLosses = _consecutiveLossPauseState.ConsecutiveLosses,
            CurrentDrawdownPercent = ComputeCurrentDrawdownPercent(candle),
            OpenPositionCount = _position.Quantity != 0m ? 1 : 0
        };
    }

    /// <summary>
    /// Scans backward and returns the newest bar whose close time is at or before the timestamp.
    /// Returns -1 when the history is empty or every bar closes later.
    /// </summary>
    private int FindBarIndexByTimestamp(DateTimeOffset timestamp)
    {
        for (var index = _history.Count - 1; index >= 0; index--)
        {
            if (_history[index].CloseTime <= timestamp)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Unlike BuildRiskContext, this uses only the stored _peakEquity without first raising it to
    /// the current equity. Equity above the peak gives 0 through the Math.Max below, and the result
    /// has no upper cap.
    /// </summary>
    private decimal ComputeCurrentDrawdownPercent(Candle candle)
    {
        var equity = ComputeEquity(candle.Close);
        if (_peakEquity <= 0m)
        {
            return 0m;
        }

        return Math.Max(0m, (_peakEquity - equity) / _peakEquity * 100m);
    }

    /// <summary>
    /// Applies one fill to cash, fees, position and trade stats. A close or reduce fill is first
    /// cut down, or dropped entirely, so it cannot flip the position's sign.
    /// </summary>
    private void ApplyFillToPortfolio(decimal quantityBefore, decimal averagePriceBefore, Fill fill, string? reason, LiveOrderIntent intent)
    {
        // A null result means the whole fill is dropped and only audited. A smaller quantity means
        // the excess is ignored.
        var cappedFill = CapFillToPreventReversePosition(fill, quantityBefore, intent);
        var wasCapped = cappedFill is not null && cappedFill.Quantity < fill.Quantity;

        if (cappedFill is null)
        {
            EmitStaleCloseFillAudit(fill, quantityBefore, intent, reason);
            return;
        }

        // The cash change is computed from the pre-fill quantity and average, so it must be taken
        // before _position changes.
        _cash += ComputeCashDelta(quantityBefore, averagePriceBefore, cappedFill);
        _totalFees += cappedFill.Fee;
        // An Open fill arriving while the book shows flat, but with a leftover average or an
        // active trade id, is a recovery entry. For it the position, protection and rounding
        // shortfall are left untouched, while cash, fees, diagnostics and trade stats still apply.
        var recoveryEntryFill = quantityBefore == 0m
            && intent is LiveOrderIntent.Open
            && (averagePriceBefore > 0m || _activeTradeId is not null);

        if (!recoveryEntryFill)
        {
            // _exchangeAveragePrice keeps the last non-zero average, so a fill that flattens the
            // position does not clear it.
            _position = _position.ApplyFill(cappedFill);
            if (_position.Quantity != 0m)
            {
                _exchangeAveragePrice = _position.AveragePrice;
            }

            // Both updates compare quantityBefore with the new _position, so they must run after
            // ApplyFill.
            UpdatePositionProtectionAfterFill(quantityBefore, cappedFill);
            UpdateRoundingShortfallAfterFill(quantityBefore, cappedFill);
        }

        if (wasCapped)
        {
            AddEvent(
                "close_fill_capped_to_position",
                $"[{Definition.Subscription.Symbol}] {fill.Side} close fill capped: " +
                $"orderId={fill.OrderId}, originalQty={fill.Quantity:0.########}, " +
                $"cappedQty={cappedFill.Quantity:0.########}, positionBefore={quantityBefore:0.########}. " +
                $"Reason: close/reduce fill exceeded current position; excess ignored to prevent reverse position.",
                fill.Timestamp,
                price: fill.Price,
                localOrderId: fill.OrderId,
                triggerReason: "close_fill_excess_capped");
        }

        // The diagnostic reads _position after the update, so its "after" values reflect this
        // fill.
        EmitFillDiagnostic(cappedFill, quantityBefore, averagePriceBefore, reason);
        EmitMartingaleExecutionTrace(quantityBefore, cappedFill);
        UpdateTradeStats(quantityBefore, averagePriceBefore, cappedFill, reason);
    }

    private void EmitStaleCloseFillAudit(
        Fill fill,
        decimal quantityBefore,
        LiveOrderIntent intent,
        string? reason)
    {
        // The direction comes from the pre-fill quantity. When that is flat, it falls back to the
        // active trade's direction, then to "flat".
        var previousDirection = quantityBefore > 0m
            ? "long"
            : quantityBefore < 0m
                ? "short"
                : _activeTradeDirection ?? "flat";
        var auditType = "stale_close_fill_dropped";

        // The fill's OrderId is recorded as the local, broker and client id alike.
        AddEvent(
            auditType,
            $"[{Definition.Subscription.Symbol}] {fill.Side} {fill.Quantity:0.########} @ {fill.Price:0.########} " +
            $"dropped (stale close fill {fill.OrderId}): position already flat or fill exceeds remaining position. " +
            $"intent={intent}, previousDirection={previousDirection}, currentQty={quantityBefore:0.########}, reason={reason ?? "n/a"}.",
            fill.Timestamp,
            price: fill.Price,
            localOrderId: fill.OrderId,
            brokerOrderId: fill.OrderId,
            clientOrderId: fill.OrderId,
            triggerReason: "stale_close_position_guard");
    }

    /// <summary>
    /// Writes a single key=value line describing the sizing configuration, the fill and the
    /// position before and after it.
    /// </summary>
    private void EmitFillDiagnostic(Fill fill, decimal quantityBefore, decimal averagePriceBefore, string? reason)
    {
        var filledNotional = fill.Quantity * fill.Price;
        var markPrice = GetCurrentMarkPrice();
        // notionalAfter is 0 when no mark price is available.
        var notionalAfter = markPrice > 0m ? Math.Abs(_position.Quantity) * markPrice : 0m;
        // "None" means the key is absent; "Unknown" means it is present but null.
        var configuredMode = _capitalConfig.TryGetValue("orderSizingMode", out var modeValue) ? modeValue?.ToString() ?? "Unknown" : "None";
        var configuredAmount = _capitalConfig.TryGetValue("orderSizingValue", out var amountValue) ? AsDecimal(amountValue) : 0m;
        // Leverage is reported as 0 outside derivative markets.
        var leverage = IsDerivativeMarket() ? GetUmLeverage() : 0;

        var diag =
            $"[fill_diagnostic] " +
            $"{Definition.Subscription.Exchange}/{_orderExecutor.ExecutionMode} " +
            $"{Definition.Subscription.MarketType} {Definition.Subscription.Symbol} " +
            $"side={fill.Side} reduceOnly={IsReducingPosition(fill.Side)} " +
            $"configuredMode={configuredMode} configuredAmount={configuredAmount:0.########} " +
            $"leverage={leverage} " +
            $"rawOrderQuantity={Definition.OrderQuantity:0.########} " +
            $"filledQuantity={fill.Quantity:0.########} filledPrice={fill.Price:0.########} " +
            $"filledNotional={filledNotional:0.########} fee={fill.Fee:0.########} " +
            $"quantityBefore={quantityBefore:0.########} quantityAfter={_position.Quantity:0.########} " +
            $"avgPriceBefore={averagePriceBefore:0.########} avgPriceAfter={_position.AveragePrice:0.########} " +
            $"markPrice={markPrice:0.########} " +
            $"notionalAfter={notionalAfter:0.########} reason={reason ?? "n/a"}";

        AddEvent(
            "fill_diagnostic",
            diag,
            fill.Timestamp,
            price: fill.Price);
    }

    /// <summary>
    /// Tracks how far position-increasing fills fall short of the last calculated order size,
    /// carrying the gap forward within bounds.
    /// </summary>
    private void UpdateRoundingShortfallAfterFill(decimal quantityBefore, Fill fill)
    {
        // Opening from flat or growing on the same side counts as an increase. Reductions and sign
        // flips do not.
        var isPositionIncrease = quantityBefore == 0m
            || (quantityBefore != 0m
                && Math.Sign(quantityBefore) == Math.Sign(_position.Quantity)
                && Math.Abs(_position.Quantity) > Math.Abs(quantityBefore));

        if (!isPositionIncrease)
        {
            return;
        }

        var intended = _moneyManagementState.LastCalculatedOrderSize;
        var filledNotional = fill.Quantity * fill.Price;
        // Every increasing fill adds its notional to the sequence cost, even when no intended size
        // is recorded.
        _moneyManagementState.CumulativeSequenceCost += filledNotional;

        if (intended <= 0m)
        {
            return;
        }

        // The shortfall is positive when the fill is smaller than intended. The running total is
        // clamped to plus or minus half the base order size. Example: base 100, running total 40,
        // intended 100, filled 80 gives a raw total of 60, clamped to 50.
        var shortfall = intended - filledNotional;
        var maxShortfall = _moneyManagementConfig.BaseOrderSize * 0.5m;
        var rawShortfall = _moneyManagementState.CumulativeRoundingShortfall + shortfall;
        _moneyManagementState.CumulativeRoundingShortfall = Math.Max(-maxShortfall, Math.Min(maxShortfall, rawShortfall));
    }

    /// <summary>
    /// The exchange reports cumulative quantity, fee and average for an order. The idempotency
    /// record stores the totals already applied, so only the increase is applied. A repeated report
    /// with the same totals changes no portfolio state but still updates the status and triggers
    /// persistence.
    /// </summary>
    private void ApplyOrderFillIdempotently(
        string localOrderId,
        string? brokerOrderId,
        string exchangeStatus,
        decimal exchangeFilledQuantity,
        decimal exchangeAveragePrice,
        decimal exchangeFee,
        OrderSide side,
        DateTimeOffset timestamp,
        string? reason,
        string? executionMode)
    {
        var idempotency = GetOrCreateIdempotency(localOrderId, brokerOrderId);

        // When the broker id for a local order changes, the reverse map is moved to the new id so
        // later lookups by broker id still resolve.
        if (!string.IsNullOrWhiteSpace(brokerOrderId) && !string.IsNullOrWhiteSpace(idempotency.BrokerOrderId)
            && !string.Equals(idempotency.BrokerOrderId, brokerOrderId, StringComparison.OrdinalIgnoreCase))
        {
            AddEvent("idempotency_broker_id_mismatch",
                $"Idempotency warning for {localOrderId}: brokerOrderId changed from '{idempotency.BrokerOrderId}' to '{brokerOrderId}'.",
                timestamp, localOrderId: localOrderId);
            _brokerIdToLocalId.Remove(idempotency.BrokerOrderId);
            idempotency.BrokerOrderId = brokerOrderId;
            _brokerIdToLocalId[brokerOrderId] = localOrderId;
        }

        // Deltas are clamped at zero, so a lower or out-of-order cumulative report never reverses
        // an applied fill.
        var filledQtyDelta = Math.Max(0m, exchangeFilledQuantity - idempotency.AppliedFillQuantity);
        var feeDelta = Math.Max(0m, exchangeFee - idempotency.AppliedFee);
        // The price of the new portion comes from the cost difference. Example: applied 1 @ 100
        // (cost 100), now 3 @ 110 (cost 330) gives a delta of 2 and a cost of 230, so 115. If
        // either delta is zero, the exchange average is used.
        var cumulativeCost = exchangeFilledQuantity * exchangeAveragePrice;
        var costDelta = Math.Max(0m, cumulativeCost - idempotency.AppliedCumulativeCost);
        var incrementalAvgPrice = filledQtyDelta > 0m && costDelta > 0m ? costDelta / filledQtyDelta : exchangeAveragePrice;

        // Captured before the status is overwritten so the fill event can show the old and new
        // status.
        string? oldStatus = idempotency.ExchangeStatus;

        if (filledQtyDelta > 0m && _position.Quantity != 0m)
        {
            // Only a tracked bracket leg on the closing side is capped to the remaining absolute
            // position.
            if (((_position.Quantity > 0m && side == OrderSide.Sell) || (_position.Quantity < 0m && side == OrderSide.Buy))
                && IsTrackedBracketLeg(localOrderId))
            {
                var remainingAbs = Math.Abs(_position.Quantity);
                if (filledQtyDelta > remainingAbs)
                {
                    var original = filledQtyDelta;
                    var posBefore = _position.Quantity;
                    AddEvent("bracket_fill_capped_to_position",
                        $"[{Definition.Subscription.Symbol}] {side} bracket leg fill capped: " +
                        $"orderId={localOrderId} brokerOrderId={brokerOrderId ?? "N/A"}, " +
                        $"exchangeReportedCumulative={exchangeFilledQuantity:0.########}, " +
                        $"originalDelta={original:0.########}, " +
                        $"cappedDelta={remainingAbs:0.########}, " +
                        $"positionBefore={posBefore:0.########}, " +
                        $"remainingAfter=0. " +
                        $"Reason: exchange-reported cumulative fill exceeds remaining position " +
                        $"({original:0.########} > {remainingAbs:0.########}); reduceOnly cap applied.",
                        timestamp,
                        price: exchangeAveragePrice,
                        localOrderId: localOrderId,
                        brokerOrderId: brokerOrderId,
                        triggerReason: "reduce_only_remaining_cap");
                    // incrementalAvgPrice was already computed from the uncapped delta and is not
                    // recomputed for the capped size.
                    filledQtyDelta = remainingAbs;
                }
            }
        }

        // Without a positive delta and price, only the status, timestamp and persistence below
        // run.
        if (filledQtyDelta > 0m && exchangeAveragePrice > 0m)
        {
            var deltaFill = new Fill
            {
                OrderId = brokerOrderId ?? localOrderId,
                Market = Definition.Subscription.MarketType,
                Symbol = Definition.Subscription.Symbol,
                Side = side,
                Quantity = filledQtyDelta,
                Price = incrementalAvgPrice,
                Fee = feeDelta,
                Timestamp = timestamp
            };

            // Find the bracket leg linked to this fill and its sibling leg.
            ActiveBracketOrder? exitBracket = null;
            // The sibling leg is the first other entry whose ClientOrderId differs from this
            // order. It is looked up only when this order is itself a tracked leg.
            ActiveBracketOrder? otherBracket = null;
            lock (_activeBracketOrders) // Thread-safe bracket resolution
            {
                if (_activeBracketOrders.TryGetValue(localOrderId, out exitBracket))
                {
                    foreach (var entry in _activeBracketOrders)
                    {
                        var bracket = entry.Value;
                        if (!string.Equals(bracket.ClientOrderId, localOrderId, StringComparison.OrdinalIgnoreCase))
                        {
                            otherBracket = bracket;
                            break;
                        }
                    }
                }
            }

            var posQtyBefore = _position.Quantity;
            // A stop or take-profit fill arriving while flat, with no tracked leg and no active
            // protection, is audited and dropped. The early return skips the status update and
            // persistence, and the applied totals stay unchanged, so a later report for the order
            // is evaluated again.
            if (posQtyBefore == 0m && exitBracket is null && filledQtyDelta > 0m && _activeTradeProtection is null)
            {
                if (localOrderId.StartsWith("stoploss-", StringComparison.OrdinalIgnoreCase) ||
                    localOrderId.StartsWith("takeprofit-", StringComparison.OrdinalIgnoreCase))
                {
                    var auditType = "stale_bracket_fill_dropped";
                    AddEvent(auditType,
                        $"[{Definition.Subscription.Symbol}] {side} {filledQtyDelta:0.########} @ {exchangeAveragePrice:0.########} " +
                        $"dropped (stale bracket leg {localOrderId}): position already flat. " +
                        $"Status={exchangeStatus} brokerOrderId={brokerOrderId ?? "N/A"}.",
                        timestamp,
                        price: exchangeAveragePrice,
                        localOrderId: localOrderId,
                        brokerOrderId: brokerOrderId,
                        clientOrderId: localOrderId,
                        newStatus: exchangeStatus,
                        triggerReason: "position_flat_bracket_guard");
                    return;
                }
            }

            var posAvgBefore = _position.AveragePrice;
            // When an external sync left the book flat with a zero average while a trade is still
            // active, a closing-side fill uses the trade's recorded entry price so PnL has a valid
            // basis.
            if (posAvgBefore <= 0m && posQtyBefore == 0m && _activeTradeId is not null
                && _activeTradeEntryPrice > 0m && _activeTradeEntryQuantity > 0m)
            {
                var isLongClose = _activeTradeDirection == "long" && deltaFill.Side == OrderSide.Sell;
                var isShortClose = _activeTradeDirection == "short" && deltaFill.Side == OrderSide.Buy;
                if (isLongClose || isShortClose)
                {
                    posAvgBefore = _activeTradeEntryPrice;
                    AddEvent("order_fill_pnl_price_recovered",
                        $"Position avgPx was zeroed by external sync before closing fill. " +
                        $"Recovered entry px={_activeTradeEntryPrice} from active trade {_activeTradeId}.",
                        timestamp,
                        price: exchangeAveragePrice,
                        localOrderId: localOrderId,
                        brokerOrderId: brokerOrderId,
                        newStatus: null,
                        triggerReason: "pnl_entry_price_recovery");
                }
            }

            var resolvedIntent = ResolveFillIntent(localOrderId, reason);
            // An unclassified fill on the closing side of an active trade, arriving while the book
            // is flat, is treated as a Close.
            if (resolvedIntent == LiveOrderIntent.Unknown && posQtyBefore == 0m
                && _activeTradeId is not null && _activeTradeEntryQuantity > 0m)
            {
                bool isCloseSide = (_activeTradeDirection == "long" && deltaFill.Side == OrderSide.Sell) ||
                                   (_activeTradeDirection == "short" && deltaFill.Side == OrderSide.Buy);
                if (isCloseSide)
                {
                    resolvedIntent = LiveOrderIntent.Close;
                }
            }

            // Captured before the portfolio update so the behavior event carries the trade and
            // epoch active when the fill arrived, whatever the update does to them.
            var boundTradeId = _activeTradeId;
            var boundEpoch = _activeTradeEpoch;

            ApplyFillToPortfolio(posQtyBefore, posAvgBefore, deltaFill, reason, resolvedIntent);

            var posQtyAfter = _position.Quantity;

            // Bracket handling gets the filled leg and its sibling after the position already
            // reflects the fill.
            if (exitBracket is not null)
            {
                OnExchangeBracketOrderFilledAsync(exitBracket, otherBracket, exchangeStatus, timestamp);
            }

            var sideStr = side == OrderSide.Buy ? "Buy" : "Sell";
            var execMode = executionMode ?? _orderExecutor.ExecutionMode;
            var fillMessage = string.IsNullOrWhiteSpace(reason)
                ? LiveTradingMessages.FillExecuted(sideStr, $"{filledQtyDelta:0.########}", $"{incrementalAvgPrice:0.########}", execMode)
                : LiveTradingMessages.FillExecutedWithReason(sideStr, $"{filledQtyDelta:0.########}", $"{incrementalAvgPrice:0.########}", execMode, reason);
            AddEvent(
                "fill",
                fillMessage,
                timestamp,
                null,
                incrementalAvgPrice,
                localOrderId,
                brokerOrderId,
                localOrderId,
                oldStatus,
                exchangeStatus,
                null);

            // The behavior action is classified from the pre- and post-fill quantities, the side,
            // the trade direction and the reason.
            var actionType = StrategyBehaviorActionTypeResolver.ResolveSemanticFillBehaviorActionType(
                posQtyBefore,
                posQtyAfter,
                side,
                _activeTradeDirection,
                reason);
            // The post-fill side is used first. When a close leaves the position flat, the
            // pre-fill side is used instead.
            var behaviorSide = StrategyBehaviorActionTypeResolver.ResolveBehaviorSide(posQtyAfter)
                ?? StrategyBehaviorActionTypeResolver.ResolveBehaviorSide(posQtyBefore);
            var behaviorReason = StrategyBehaviorActionTypeResolver.NormalizeBehaviorReasonSummary(
                reason,
                StrategyBehaviorActionTypeResolver.ResolveFillBehaviorFallbackReason(posQtyBefore, posQtyAfter, side));

            AddBehaviorEvent(
                actionType,
                behaviorReason,
                timestamp,
                behaviorSide,
                extraData: new Dictionary<string, string>
                {
                    ["localOrderId"] = localOrderId,
                    ["executionMode"] = execMode
                },
                tradeIdOverride: boundTradeId,
                epochOverride: boundEpoch > 0 ? boundEpoch : null);

            // The record stores the exchange's cumulative totals, not the delta, so the next
            // report is compared against them. Version increases once per applied delta.
            idempotency.AppliedFillQuantity = exchangeFilledQuantity;
            idempotency.AppliedFee = exchangeFee;
            idempotency.AppliedAveragePrice = incrementalAvgPrice;
            idempotency.AppliedCumulativeCost = cumulativeCost;
            idempotency.Version++;
        }

        // The status and time are updated even when no quantity was applied.
        idempotency.ExchangeStatus = exchangeStatus;
        idempotency.UpdatedAt = timestamp;

        // The field is copied to a local first. The store update runs without being awaited.
        var store = _pendingOrderStore;
        if (store is not null)
        {
            _ = UpdatePendingOrderStoreAsync(store, localOrderId, exchangeStatus, exchangeFilledQuantity, exchangeAveragePrice, timestamp);
        }

        PersistIdempotencyState();

        if (_eventLog is not null)
        {
            _ = _eventLog.WriteEventAsync(BotId, "OrderFillApplied", new
            {
                LocalOrderId = localOrderId,
                BrokerOrderId = brokerOrderId,
                ExchangeStatus = exchangeStatus,
                FilledQuantity = exchangeFilledQuantity,
                AveragePrice = exchangeAveragePrice,
                Fee = exchangeFee,
                Side = side.ToString(),
                Timestamp = timestamp
            }, CancellationToken.None);
        }
    }

    /// <summary>
    /// Runs an exchange WebSocket order update through deduplication, ownership, id resolution and
    /// price checks before the idempotent apply.
    /// </summary>
    private void ApplyExternalWebSocketFill(LiveOrderUpdate update, string fillSymbol, decimal referencePrice)
    {
        // The key is recorded before any other check, so an update rejected further down still
        // counts as processed.
        var dedupKey = ComputeExternalFillKey(update);
        if (!_processedExternalFillKeys.Add(dedupKey))
        {
            AddEvent("external_fill_deduplicated",
                "External fill for " + (update.ClientOrderId ?? update.BrokerOrderId ?? "unknown") + " deduplicated.",
                update.Timestamp, price: update.AveragePrice,
                localOrderId: update.ClientOrderId, brokerOrderId: update.BrokerOrderId,
                triggerReason: "duplicate");
            return;
        }

        // Above the limit, the whole set is emptied rather than trimmed, so earlier keys are no
        // longer recognized here. The idempotency totals still stop quantity from being applied
        // twice.
        if (_processedExternalFillKeys.Count > MaxProcessedExternalFillKeys)
        {
            _processedExternalFillKeys.RemoveWhere(_ => true);
        }

        if (!IsOrderOwnedByThisBot(update.ClientOrderId, update.BrokerOrderId))
        {
            AddEvent("external_fill_not_owned",
                "External fill rejected: order is not owned by bot " + BotId + ".",
                update.Timestamp,
                price: update.AveragePrice,
                localOrderId: update.ClientOrderId,
                brokerOrderId: update.BrokerOrderId,
                triggerReason: "not_owned");
            return;
        }

        var localOrderId = ResolveLocalOrderIdForExternalUpdate(update);
        if (string.IsNullOrWhiteSpace(localOrderId))
        {
            AddEvent("external_fill_unresolvable",
                "External fill rejected: cannot resolve local order id.",
                update.Timestamp,
                price: update.AveragePrice,
                localOrderId: update.ClientOrderId,
                brokerOrderId: update.BrokerOrderId,
                triggerReason: "unresolvable");
            return;
        }

        // With no reference price, a filled or partially filled update uses its own average as the
        // reference, which makes the deviation check pass. Any other update is quarantined.
        if (referencePrice <= 0m)
        {
            var normalizedStatus = NormalizeExternalStatus(update.Status);
            if ((string.Equals(normalizedStatus, "filled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedStatus, "partially_filled", StringComparison.OrdinalIgnoreCase))
                && update.AveragePrice > 0m)
            {
                referencePrice = update.AveragePrice;
            }
            else
            {
                AddEvent("reference_price_missing_quarantined",
                    $"External fill for {localOrderId} quarantined: no reference price available.",
                    update.Timestamp,
                    price: update.AveragePrice,
                    localOrderId: localOrderId,
                    brokerOrderId: update.BrokerOrderId,
                    triggerReason: "missing_mark_price");
                return;
            }
        }

        // Relative deviation check. Example: reference 100 and average 103 give 0.03, which is
        // rejected if the threshold is 0.02.
        if (update.AveragePrice > 0m
            && Math.Abs(update.AveragePrice - referencePrice) / referencePrice > FillPriceDeviationThreshold)
        {
            AddEvent("fill_price_deviation_rejected",
                $"External fill for {localOrderId} rejected: reported avgPx {update.AveragePrice} deviates more than {FillPriceDeviationThreshold:P0} from reference {referencePrice}.",
                update.Timestamp,
                price: update.AveragePrice,
                localOrderId: localOrderId,
                brokerOrderId: update.BrokerOrderId,
                triggerReason: "price_deviation");
            return;
        }

        // Any side other than "Buy", in any letter case, is treated as Sell.
        var side = string.Equals(update.Side, "Buy", StringComparison.OrdinalIgnoreCase) ? OrderSide.Buy : OrderSide.Sell;
        // A missing status is treated as "filled".
        var incomingStatus = NormalizeExternalStatus(update.Status) ?? "filled";

        ApplyOrderFillIdempotently(
            localOrderId, update.BrokerOrderId, incomingStatus,
            update.FilledQuantity, update.AveragePrice, update.Fee ?? 0m,
            side, update.Timestamp, reason: null,
            executionMode: _orderExecutor.ExecutionMode);

        var recentOrderIndex = _recentOrders.FindIndex(o =>
            string.Equals(o.LocalOrderId, localOrderId, StringComparison.OrdinalIgnoreCase));
        if (recentOrderIndex >= 0)
        {
            var existing = _recentOrders[recentOrderIndex];
            // The snapshot's quantity and average advance only when the cumulative filled quantity
            // grows.
            var statusAdvanced = update.FilledQuantity > existing.FilledQuantity;
            // A terminal status is not replaced by a non-terminal one unless more quantity was
            // filled.
            var resolvedStatus = IsTerminalOrderStatus(existing.Status)
                && !IsTerminalOrderStatus(incomingStatus)
                && !statusAdvanced
                ? existing.Status
                : incomingStatus;
            var resolvedAvgPrice = update.AveragePrice > 0m && statusAdvanced
                ? update.AveragePrice
                : existing.AveragePrice;
            _recentOrders[recentOrderIndex] = existing with
            {
                Status = resolvedStatus,
                FilledQuantity = statusAdvanced ? update.FilledQuantity : existing.FilledQuantity,
                AveragePrice = resolvedAvgPrice,
                BrokerOrderId = update.BrokerOrderId ?? existing.BrokerOrderId,
                UpdatedAt = update.Timestamp
            };
        }
    }

    /// <summary>
    /// Resolution order: the client order id if this bot owns it, then the broker-to-local map,
    /// then a recent order with the same broker id. Otherwise null.
    /// </summary>
    private string? ResolveLocalOrderIdForExternalUpdate(LiveOrderUpdate update)
    {
        if (!string.IsNullOrWhiteSpace(update.ClientOrderId) && IsOrderOwnedByThisBot(update.ClientOrderId, null))
        {
            return update.ClientOrderId;
        }

        if (!string.IsNullOrWhiteSpace(update.BrokerOrderId) && _brokerIdToLocalId.TryGetValue(update.BrokerOrderId, out var localId) && !string.IsNullOrWhiteSpace(localId))
        {
            return localId;
        }

        if (!string.IsNullOrWhiteSpace(update.BrokerOrderId))
        {
            var snapshot = _recentOrders.FirstOrDefault(o =>
                !string.IsNullOrWhiteSpace(o.BrokerOrderId)
                && string.Equals(o.BrokerOrderId, update.BrokerOrderId, StringComparison.OrdinalIgnoreCase));
            if (snapshot is not null)
            {
                return snapshot.LocalOrderId;
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves the pending order's uncertain entry using the exchange figures. Errors are caught
    /// here so the discarded task never faults.
    /// </summary>
    private static async Task UpdatePendingOrderStoreAsync(
        PendingOrderStore store,
        string localOrderId,
        string exchangeStatus,
        decimal exchangeFilledQuantity,
        decimal exchangeAveragePrice,
        DateTimeOffset timestamp)
    {
        try
        {
            await store.ResolveUncertainAsync(localOrderId, exchangeStatus, exchangeFilledQuantity, exchangeAveragePrice, CancellationToken.None);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The runtime state is captured on the calling thread, then saved on the thread pool. A failed
    /// save is recorded as an event.
    /// </summary>
    private void PersistIdempotencyState()
    {
        var store = _botStateStore;
        if (store is null)
        {
            return;
        }

        var state = CaptureRuntimeState();
        _ = Task.Run(async () =>
        {
            try
            {
                await store.SaveAsync(BotId, state, true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                AddEvent("idempotency_state_persist_failed",
                    "Failed to persist idempotency state: " + ex.Message,
                    _timeProvider.UtcNow);
            }
        });
    }
}
