/*
 * Classifies order and fill intent, sizes entry orders, checks order and position notional against
 * a capital-based ceiling, and keeps trade, equity and money-management statistics. Entry sizing
 * resolves a capital mode and sizing value, converts them to a base quantity through
 * OrderSizingUnit, blocks oversized results, and can hand the final size to the money-management
 * service. For fills, ResolveFillIntent supplies the intent that CapFillToPreventReversePosition
 * uses to trim or drop the fill. UpdateTradeStats then opens, accumulates or closes the tracked
 * trade held in the _activeTrade* fields, and CloseTrackedTrade folds the result into realized
 * PnL, counters, martingale traces and the journal. UpdateTradeStats expects _position to already
 * reflect the fill, while its quantityBefore and averagePriceBefore arguments hold the pre-fill
 * values.
 */
using System;
using System.Globalization;
using System.Linq;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading;

public sealed partial class LiveStrategyBot : ILiveStrategyRuntimeBot, ILiveTradingBot, IMarketHealthAwareBot
{
    /// <summary>
    /// Classifies an order as entering, exiting, or reversing a position based on
    /// the current position direction and the requested order side.
    /// Reason tags take priority over position-direction heuristics — an order tagged
    /// with a protection or exit reason is a Close regardless of direction.
    /// </summary>
    internal static LiveOrderIntent ResolveOrderIntent(
        decimal positionQuantity,
        OrderSide side,
        decimal quantity,
        string? reason)
    {
        // The reason check runs first, so a protective exit still counts as Close even when the
        // local position is flat or on the same side as the order.
        if (IsCloseIntentReason(reason)) return LiveOrderIntent.Close;
        // With a flat position, either side opens.
        if (positionQuantity == 0m) return LiveOrderIntent.Open;

        var isLong = positionQuantity > 0m;
        // The exit side is the side opposite the position's sign: a short of -2 exits with Buy, a
        // long exits with Sell.
        var exitSide = (isLong && side == OrderSide.Sell) || (!isLong && side == OrderSide.Buy);
        // An order on the same side as the position adds to it and is treated as Open.
        if (!exitSide) return LiveOrderIntent.Open;

        var absQty = Math.Abs(positionQuantity);
        // For a long of 2, selling 3 gives Reverse, selling 2 gives Close and selling 1 gives
        // Reduce.
        if (quantity > absQty) return LiveOrderIntent.Reverse;
        if (quantity == absQty) return LiveOrderIntent.Close;
        return LiveOrderIntent.Reduce;
    }

    /// <summary>
    /// Resolves intent for a filled order.
    /// Priority: 1) order's stored Intent from the recent orders,
    ///           2) PendingOrderStore record,
    ///           3) reason-based inference.
    /// </summary>
    internal LiveOrderIntent ResolveFillIntent(string localOrderId, string? reason)
    {
        // 1. Check _recentOrders — the Intent stored at order placement time is authoritative.
        var recent = _recentOrders.FirstOrDefault(o =>
            string.Equals(o.LocalOrderId, localOrderId, StringComparison.OrdinalIgnoreCase));
        // A stored Unknown is not final; it falls through so the pending store or the reason can
        // supply a real intent.
        if (recent is not null && recent.Intent != LiveOrderIntent.Unknown)
            return recent.Intent;

        // 2. Check PendingOrderStore records.
        var pendingRecord = _pendingOrderStore?.GetPending(BotId)
            .FirstOrDefault(r => string.Equals(r.Key, localOrderId, StringComparison.OrdinalIgnoreCase));
        // When _pendingOrderStore is null, the null-conditional chain yields null and this step is
        // skipped.
        if (pendingRecord is not null && pendingRecord.Intent != LiveOrderIntent.Unknown)
            return pendingRecord.Intent;

        // 3. Reason-based inference.
        if (IsCloseIntentReason(reason))
            return LiveOrderIntent.Close;

        // Unknown makes CapFillToPreventReversePosition take its fallback branch.
        return LiveOrderIntent.Unknown;
    }

    /// <summary>
    /// Reports whether a reason text names a close or a protective exit.
    /// </summary>
    internal static bool IsCloseIntentReason(string? reason)
    {
        // A null, empty or whitespace reason is never a close.
        if (string.IsNullOrWhiteSpace(reason))
            return false;

        var normalized = reason.Trim();
        // The regex matches Close as a whole word, case-insensitive, unless a dot comes directly
        // before it. "Signal close" matches and "Position.Close" does not. CloseLong and
        // CloseShort are checked separately because a following letter removes the word boundary.
        // The remaining English and Chinese terms match as substrings anywhere, so "StopLossMoved"
        // also counts.
        return System.Text.RegularExpressions.Regex.IsMatch(
                   normalized,
                   @"(?<!\.)\bClose\b",
                   System.Text.RegularExpressions.RegexOptions.IgnoreCase)
               || normalized.Contains("CloseLong", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("CloseShort", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("平仓", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("StopLoss", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("TakeProfit", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("TrailingStop", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("TimeStop", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("止损", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("止盈", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("追踪止损", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("时间止损", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("EmergencyStop", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("Protection", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Caps the fill quantity to prevent accidental reverse positions.
    /// Fills in the exit direction are capped to the current position size.
    /// Returns null if the fill should be dropped entirely.
    /// </summary>
    internal Fill? CapFillToPreventReversePosition(Fill fill, decimal quantityBefore, LiveOrderIntent intent)
    {
        // Only a Reverse intent may carry the position through zero, so its fill passes untouched.
        if (intent == LiveOrderIntent.Reverse)
            return fill; // Reverse is intentional: open fully.

        // Signed quantity change of the fill: Buy is positive and Sell is negative. Comparing its
        // sign with quantityBefore separates exits from additions.
        var fillDelta = fill.Side == OrderSide.Buy ? fill.Quantity : -fill.Quantity;
        var absQtyBefore = Math.Abs(quantityBefore);

        // Open fills on the side opposite an existing position are trimmed to the position size. A
        // long of 2 with an Open sell of 5 becomes a sell of 2 and leaves the position flat
        // instead of short 3.
        if (intent == LiveOrderIntent.Open)
        {
            // Adding to same side is fine, no capping needed.
            if (quantityBefore == 0m || Math.Sign(quantityBefore) == Math.Sign(fillDelta))
                return fill;

            // Opening opposite to current position: cap at the current size to prevent reverse.
            var cappedQty = Math.Min(fill.Quantity, absQtyBefore);
            // absQtyBefore is positive here, so a zero result only comes from a non-positive fill
            // quantity, and such a fill is dropped.
            if (cappedQty <= 0m) return null;
            return CapFillFee(fill, cappedQty);
        }

        if (intent == LiveOrderIntent.Close || intent == LiveOrderIntent.Reduce)
        {
            // The exchange report arrived after local state already went flat, while a tracked
            // trade in the matching direction is still open. The fill passes uncapped so
            // UpdateTradeStats can close that trade from the report.
            if (quantityBefore == 0m
                && _activeTradeId is not null
                && _activeTradeEntryQuantity > 0m
                && ((_activeTradeDirection == "long" && fill.Side == OrderSide.Sell)
                    || (_activeTradeDirection == "short" && fill.Side == OrderSide.Buy)))
            {
                // Exchange reports can arrive after local state has already moved to flat.
                // Let the tracked trade consume the report and close the journal entry.
                return fill;
            }

            // Any other Close or Reduce fill on a flat position has nothing to close and is
            // dropped.
            if (quantityBefore == 0m) return null;

            // Closing/Reducing must be in the exit direction.
            if (Math.Sign(quantityBefore) == Math.Sign(fillDelta))
                return null;

            // A short of 1.5 with a Close buy of 2 is trimmed to 1.5.
            var cappedQty = Math.Min(fill.Quantity, absQtyBefore);
            if (cappedQty <= 0m) return null;
            return CapFillFee(fill, cappedQty);
        }

        // Unknown intent: conservative — cap exit, allow open.
        if (quantityBefore == 0m) return fill;
        if (Math.Sign(quantityBefore) == Math.Sign(fillDelta)) return null;

        var capped = Math.Min(fill.Quantity, absQtyBefore);
        if (capped <= 0m) return null;
        return CapFillFee(fill, capped);
    }

    /// <summary>
    /// Returns the original fill when the quantity is unchanged. Otherwise it builds a copy with
    /// the fee scaled pro rata: quantity 5 with fee 0.5 capped to 2 gives ratio 0.4 and fee 0.2. A
    /// non-positive original quantity gives ratio 0 and a zero fee.
    /// </summary>
    private static Fill CapFillFee(Fill fill, decimal cappedQuantity)
    {
        if (cappedQuantity == fill.Quantity) return fill;
        var ratio = fill.Quantity > 0m ? cappedQuantity / fill.Quantity : 0m;
        return new Fill
        {
            OrderId = fill.OrderId,
            Market = fill.Market,
            Symbol = fill.Symbol,
            Side = fill.Side,
            Quantity = cappedQuantity,
            Price = fill.Price,
            Fee = fill.Fee * ratio,
            Reason = fill.Reason,
            Timestamp = fill.Timestamp
        };
    }

    /// <summary>
    /// Returns the entry size in base units, or 0 when sizing is blocked; each blocked path emits
    /// an order_sizing_blocked event. The candle close is the reference price, so it must be
    /// positive.
    /// </summary>
    private decimal ResolveEntryOrderQuantity(Candle candle)
    {
        if (candle.Close <= 0m)
        {
            EmitOrderSizingBlocked("quantity_unit_reference_price_missing", "Cannot resolve entry quantity without a reference price.");
            return 0m;
        }

        var capitalMode = ResolveEffectiveCapitalMode();
        var sizingValue = ResolveEffectiveSizingValue();
        var equity = ComputeEquity(candle.Close);

        var usesMoneyManagement = ShouldUseMoneyManagementService();
        decimal fallbackQuantity = 0m;
        // An undeclared capital mode is allowed only when the money-management service sizes
        // orders, and then the fallback quantity stays 0.
        if (capitalMode == CapitalMode.NotConfigured)
        {
            if (!usesMoneyManagement)
            {
                EmitOrderSizingBlocked(
                    "quantity_unit_required",
                    "Order quantity unit is not declared. Choose USDT notional, base quantity, or equity percent before launching this bot.");
                return 0m;
            }
        }
        else
        {
            // Converts the sizing value into a base quantity and an expected USDT notional, using
            // equity and the close price.
            var sizing = OrderSizingUnit.Resolve(capitalMode, sizingValue, equity, candle.Close);
            if (!sizing.IsValid)
            {
                EmitOrderSizingBlocked(
                    sizing.ErrorCode ?? "quantity_unit_invalid",
                    sizing.ErrorMessage ?? "Order sizing validation failed.");
                return 0m;
            }

            // A valid result is taken to carry a base quantity. A non-positive quantity returns 0
            // without an event.
            fallbackQuantity = sizing.ResolvedBaseQuantity!.Value;
            if (fallbackQuantity <= 0m) return 0m;

            var ceiling = GetPositionNotionalCeiling();
            // The ceiling is enforced only when both a ceiling and an expected notional exist.
            if (ceiling.HasValue && sizing.ExpectedNotionalUsdt.HasValue && sizing.ExpectedNotionalUsdt.Value > ceiling.Value)
            {
                EmitOrderSizingBlocked(
                    "quantity_unit_notional_exceeds_ceiling",
                    $"Resolved order notional {sizing.ExpectedNotionalUsdt.Value:0.########} USDT exceeds business ceiling {ceiling.Value:0.########} USDT.");
                // Besides the event, the pipeline's position-sizing node is marked blocked with
                // the notional and the ceiling.
                _positionSizingState = new PipelineNodeRuntimeState(
                    LiveTradingMessages.PipelineNodeBlocked,
                    LiveTradingMessages.PositionSizingNotionalCeilingExceeded(sizing.ExpectedNotionalUsdt.Value, ceiling.Value),
                    candle.CloseTime);
                return 0m;
            }

            // For a mode other than EquityPercent without an expected notional, the message shows
            // quantity × close, for example 0.5 × 40000 = 20000.
            _positionSizingState = new PipelineNodeRuntimeState(
                LiveTradingMessages.PipelineNodeCalculated,
                capitalMode == CapitalMode.EquityPercent
                    ? LiveTradingMessages.PositionSizingBalancePercent(sizingValue, sizing.ExpectedNotionalUsdt.GetValueOrDefault())
                    : LiveTradingMessages.PositionSizingFixedAmountWithQuantity(
                        sizing.ExpectedNotionalUsdt ?? fallbackQuantity * candle.Close,
                        $"{fallbackQuantity:0.########}"),
                candle.CloseTime);
        }

        // The money-management path receives the unit-based quantity as its fallback, which is 0
        // when no capital mode is declared.
        if (usesMoneyManagement)
            return ResolveEntryOrderQuantityViaMoneyManagement(candle, equity, fallbackQuantity);

        return fallbackQuantity;
    }

    private decimal ResolveEntryOrderQuantityViaMoneyManagement(Candle candle, decimal equity, decimal fallbackBaseQuantity)
    {
        // Pass the actual open notional so the service can cap a single order at
        // (remainingExposure + orderSize) and keep the total under MaxTotalPositionRatio.
        var currentOpenExposureQuote = Math.Abs(_position.Quantity) * candle.Close;

        var (calc, maybeSummary) = _moneyManagementService.CalculateNextOrderSize(
            _moneyManagementConfig,
            _moneyManagementState,
            equity,
            _moneyManagementSummary,
            currentOpenExposureQuote);
        // When the service returns no new summary, the previous one is kept.
        _moneyManagementSummary = maybeSummary ?? _moneyManagementSummary;

        var orderSize = calc.OrderSize;

        // A block also sets the sizing node to blocked with the service's reason, or a default
        // text when it gives none.
        if (calc.IsBlocked)
        {
            var reason = calc.BlockReason ?? "Money management blocked the order.";
            _positionSizingState = new PipelineNodeRuntimeState(
                LiveTradingMessages.PipelineNodeBlocked,
                reason,
                candle.CloseTime);
            EmitOrderSizingBlocked("money_management_blocked", reason);
            return 0m;
        }

        // The order size is treated as a quote amount and divided by the close, so 100 at a price
        // of 25 gives 4. A zero or negative size falls back to the unit-based quantity. The caller
        // has already ensured the close is positive.
        return orderSize > 0 ? orderSize / candle.Close : fallbackBaseQuantity;
    }

    /// <summary>
    /// A capital mode set on the definition wins; otherwise it is derived from the capital config
    /// dictionary.
    /// </summary>
    internal CapitalMode ResolveEffectiveCapitalMode()
    {
        if (Definition.CapitalMode != CapitalMode.NotConfigured)
            return Definition.CapitalMode;

        return OrderSizingUnit.FromCapitalConfig(_capitalConfig);
    }

    /// <summary>
    /// The definition's value wins. Otherwise the first key present among orderSizingValue,
    /// fixedAmount and percentage is used, even when its value converts to 0. With none of them
    /// present, the result is 0.
    /// </summary>
    internal decimal ResolveEffectiveSizingValue()
    {
        if (Definition.OrderSizingValue.HasValue)
            return Definition.OrderSizingValue.Value;

        if (_capitalConfig.TryGetValue("orderSizingValue", out var sizingValue))
            return AsDecimal(sizingValue);

        if (_capitalConfig.TryGetValue("fixedAmount", out var fixedAmount))
            return AsDecimal(fixedAmount);

        if (_capitalConfig.TryGetValue("percentage", out var percentage))
            return AsDecimal(percentage);

        return 0m;
    }

    /// <summary>
    /// The event carries the resolved mode, sizing value, legacy quantity and mark price, so a
    /// block can be traced without further state.
    /// </summary>
    private void EmitOrderSizingBlocked(string code, string message)
    {
        AddEvent(
            "order_sizing_blocked",
            $"[{code}] {message} (capitalMode={ResolveEffectiveCapitalMode()}, " +
            $"sizingValue={ResolveEffectiveSizingValue():0.########}, " +
            $"legacyOrderQuantity={Definition.OrderQuantity:0.########}, " +
            $"markPrice={GetCurrentMarkPrice():0.########})",
            occurredAt: _timeProvider.UtcNow,
            price: GetCurrentMarkPrice());
    }

    /// <summary>
    /// Selection order: definition with startup AST, then definition alone, then AST, and finally
    /// the legacy template fields with a market context built from the subscription.
    /// </summary>
    private ExecutableStrategyPipeline ResolveExecutablePipeline()
    {
        if (Definition.StrategyDefinition is not null && _startupAst is not null)
        {
            return ExecutableStrategyPipelineFactory.Default.CreateFromDefinition(
                Definition.StrategyDefinition,
                _startupAst,
                _moneyResolution.UsesMoneyManagementService);
        }

        if (Definition.StrategyDefinition is not null)
        {
            return ExecutableStrategyPipelineFactory.Default.Create(Definition.StrategyDefinition);
        }

        if (Definition.StrategyAst is not null)
        {
            return ExecutableStrategyPipelineFactory.Default.CreateFromAst(
                Definition.StrategyAst,
                Definition.TradeFilter,
                _moneyManagementConfig);
        }

        return ExecutableStrategyPipelineFactory.Default.CreateFromLegacy(
            Definition.StrategyTemplateId,
            Definition.StrategyConfig,
            Definition.RiskProfile,
            Definition.PositionProtection,
            Definition.TradeFilter,
            _moneyManagementConfig,
            Definition.StrategyTemplateId,
            new MarketContextAst
            {
                MarketType = Definition.Subscription.MarketType,
                Symbol = Definition.Subscription.Symbol,
                Timeframe = Definition.Subscription.Timeframe
            });
    }

    private bool ShouldUseMoneyManagementService()
    {
        return _moneyResolution.UsesMoneyManagementService;
    }

    /// <summary>
    /// Any market type other than spot, compared case-insensitively and including empty, counts as
    /// a derivative and gets leverage in the ceiling.
    /// </summary>
    private bool IsDerivativeMarket()
    {
        return !string.Equals(Definition.Subscription.MarketType, "spot", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unknown types and unparseable strings become 0, which sizing then treats as invalid or
    /// blocked. String parsing uses the invariant culture.
    /// </summary>
    private static decimal AsDecimal(object value)
    {
        // The double and float casts throw OverflowException for NaN, infinity or values beyond
        // decimal range. A JSON element holding a string is not parsed and becomes 0.
        return value switch
        {
            decimal decimalValue => decimalValue,
            double doubleValue => (decimal)doubleValue,
            float floatValue => (decimal)floatValue,
            int intValue => intValue,
            long longValue => longValue,
            string stringValue when decimal.TryParse(stringValue, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) => parsed,
            // A capital config bound straight from a request body (the runtime register path) holds JSON values.
            System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.Number } element => element.GetDecimal(),
            _ => 0m
        };
    }

    /// <summary>
    /// Only real bools and strings that bool.TryParse accepts, such as "True" or "false", give a
    /// value; everything else is false.
    /// </summary>
    private static bool AsBoolean(object value)
    {
        return value switch
        {
            bool boolValue => boolValue,
            string stringValue when bool.TryParse(stringValue, out var parsed) => parsed,
            _ => false
        };
    }

    /// <summary>
    /// Checks one order quantity before it is sent. An undeclared unit blocks unless money
    /// management sizes orders, and a non-positive quantity is allowed before any price check.
    /// </summary>
    internal OrderQuantityUnitGateResult EvaluateOrderQuantityUnitGate(decimal quantity, decimal referencePrice)
    {
        var mode = ResolveEffectiveCapitalMode();
        if (mode == CapitalMode.NotConfigured && !_moneyResolution.UsesMoneyManagementService)
        {
            return OrderQuantityUnitGateResult.Block(
                "quantity_unit_required",
                "Order quantity unit is not declared. Choose USDT notional, base quantity, or equity percent before launching this bot.");
        }

        if (quantity <= 0m) return OrderQuantityUnitGateResult.Allow();
        if (referencePrice <= 0m)
        {
            return OrderQuantityUnitGateResult.Block(
                "quantity_unit_reference_price_missing",
                "Cannot validate order quantity without a reference price.");
        }

        var ceiling = GetPositionNotionalCeiling();
        // Without a configured capital there is no baseline, so the order is allowed.
        if (!ceiling.HasValue) return OrderQuantityUnitGateResult.Allow();

        // With a ceiling of 5000, a quantity of 2 at 3000 gives a notional of 6000 and is blocked.
        var notional = quantity * referencePrice;
        if (notional > ceiling.Value)
        {
            return OrderQuantityUnitGateResult.Block(
                "rejected_order_quantity_unit_mismatch",
                $"Order notional {notional:0.########} USDT exceeds business ceiling {ceiling.Value:0.########} USDT " +
                $"(capitalMode={mode}, quantity={quantity:0.########}, referencePrice={referencePrice:0.########}). " +
                "Likely a quantity unit mismatch.");
        }

        return OrderQuantityUnitGateResult.Allow();
    }

    /// <summary>
    /// Win rate is a fraction: 3 wins in 5 trades gives 0.6. A break-even trade adds to _tradeCount
    /// but to neither wins nor losses, so wins and losses can sum to less than the trade count.
    /// </summary>
    private LiveStrategyBotStatistics BuildStatisticsSnapshot(decimal markPrice)
    {
        var unrealizedPnl = ComputeUnrealizedPnl(markPrice);
        var winRate = _tradeCount <= 0 ? 0m : (decimal)_winCount / _tradeCount;
        var averageTradePnl = _tradeCount <= 0 ? 0m : _realizedPnl / _tradeCount;

        return new LiveStrategyBotStatistics(
            _realizedPnl,
            unrealizedPnl,
            _tradeCount,
            _winCount,
            _lossCount,
            _consecutiveLossPauseState.ConsecutiveLosses,
            winRate,
            averageTradePnl,
            _totalFees,
            _peakEquity,
            _maxDrawdownRatio);
    }

    /// <summary>
    /// Max position notional (USDT) the business model should ever see on this bot.
    /// Capital ceiling (initialCash or allocatedCapital × leverage) × safety multiplier of 5.
    /// Null when capital is not configured (InitialCash &lt;= 0 and AllocatedCapital is null),
    /// which disables the sanity check — we can't tell normal from anomalous without a baseline.
    /// </summary>
    internal decimal? GetPositionNotionalCeiling()
    {
        // The basis is the larger of InitialCash and AllocatedCapital. With 1000, a derivative
        // market and leverage 10, the ceiling is 10000 × PositionNotionalSafetyMultiplier.
        // Leverage below 1 counts as 1, and spot markets always use 1.
        var capitalBasis = Math.Max(Definition.InitialCash, Definition.AllocatedCapital ?? 0m);
        if (capitalBasis <= 0m) return null;

        var leverageFactor = IsDerivativeMarket() ? Math.Max(1, GetUmLeverage()) : 1m;
        return capitalBasis * leverageFactor * PositionNotionalSafetyMultiplier;
    }

    /// <summary>
    /// Pure helper computing the same ceiling from explicit inputs. Returns null when
    /// the capital basis is non-positive, the ceiling otherwise.
    /// </summary>
    internal static decimal? ComputePositionNotionalCeiling(
        decimal initialCash,
        decimal? allocatedCapital,
        int umLeverage,
        bool isDerivative,
        decimal safetyMultiplier = PositionNotionalSafetyMultiplier)
    {
        // Same formula as GetPositionNotionalCeiling, with every input passed in and an
        // overridable multiplier.
        var capitalBasis = Math.Max(initialCash, allocatedCapital ?? 0m);
        if (capitalBasis <= 0m) return null;

        // Must stay in step with GetPositionNotionalCeiling, which uses PositionNotionalSafetyMultiplier.
        var leverageFactor = isDerivative ? Math.Max(1, umLeverage) : 1m;
        return capitalBasis * leverageFactor * safetyMultiplier;
    }

    /// <summary>
    /// Returns a human-readable diagnostic when the live position notional exceeds the
    /// configured business ceiling. Returns null when the position is within bounds,
    /// flat, or the ceiling cannot be computed.
    /// </summary>
    internal string? BuildPositionDiagnostic(decimal markPrice)
    {
        // A flat position or a missing mark price yields no diagnostic and no event.
        if (_position.Quantity == 0m) return null;
        if (markPrice <= 0m) return null;

        var notional = Math.Abs(_position.Quantity) * markPrice;
        var ceiling = GetPositionNotionalCeiling();
        if (!ceiling.HasValue) return null;
        if (notional <= ceiling.Value) return null;

        // The printed leverage is the raw value, while the ceiling itself used leverage clamped to
        // at least 1.
        var leverage = IsDerivativeMarket() ? GetUmLeverage() : 1;
        var capitalBasis = Math.Max(Definition.InitialCash, Definition.AllocatedCapital ?? 0m);
        var diagnostic =
            $"position notional {notional:0.########} USDT exceeds business ceiling {ceiling.Value:0.########} USDT " +
            $"(capital={capitalBasis:0.##} USDT, leverage={leverage}, multiplier={PositionNotionalSafetyMultiplier}); " +
            $"qty={_position.Quantity:0.########}, entry={_position.AveragePrice:0.########}, mark={markPrice:0.########}. " +
            "Likely a quantity unit mismatch (USDT amount treated as base quantity, or 10000% typed as 100%).";

        // Each call that finds a breach adds a position_notional_ceiling_breach event, so repeated
        // calls add repeated events.
        AddEvent(
            "position_notional_ceiling_breach",
            diagnostic,
            occurredAt: _timeProvider.UtcNow,
            price: markPrice);
        return diagnostic;
    }
    /// <summary>
    /// Tracks peak equity and the worst drawdown as a ratio of that peak. A peak of 1200 with
    /// equity 900 gives 0.25, and equity at or below zero counts as 1. Calls without a positive
    /// mark price are ignored.
    /// </summary>
    private void UpdateEquityStats(decimal markPrice)
    {
        if (markPrice <= 0m) return;
        var equity = ComputeEquity(markPrice);
        if (equity > _peakEquity)
            _peakEquity = equity;

        if (_peakEquity <= 0m) return;

        var drawdown = _peakEquity <= 0m
            ? 0m
            : equity <= 0m
                ? 1m
                : Math.Min(1m, (_peakEquity - equity) / _peakEquity);

        if (drawdown > _maxDrawdownRatio)
            _maxDrawdownRatio = drawdown;
    }

    private void UpdateTradeStats(decimal quantityBefore, decimal averagePriceBefore, Fill fill, string? reason)
    {
        var closingQty = Math.Abs(quantityBefore);
        // No position before the fill: either a late close for a still-tracked trade or the start
        // of a new tracked trade.
        if (closingQty == 0m)
        {
            if (_activeTradeId is not null && _activeTradeEntryPrice > 0m && _activeTradeEntryQuantity > 0m)
            {
                var closeFollowsMovedState = (_activeTradeDirection == "long" && fill.Side == OrderSide.Sell)
                    || (_activeTradeDirection == "short" && fill.Side == OrderSide.Buy);
                if (closeFollowsMovedState)
                {
                    // A tracked long of 1 at 100 closed by a late sell of 1 at 110 adds 10 gross.
                    // The quantity is capped at the tracked entry size.
                    var closingQtyFromMovedState = Math.Min(_activeTradeEntryQuantity, fill.Quantity);
                    if (closingQtyFromMovedState > 0m)
                    {
                        var grossPnlFromMovedState = _activeTradeDirection == "long"
                            ? (fill.Price - _activeTradeEntryPrice) * closingQtyFromMovedState
                            : (_activeTradeEntryPrice - fill.Price) * closingQtyFromMovedState;
                        _activeTradeRealizedGrossPnl += grossPnlFromMovedState;
                    }

                    _activeTradeAccumulatedFees += fill.Fee;
                    // If the position is not flat after this fill, the code falls through and
                    // starts a new tracked trade from the fill, resetting the accumulators.
                    if (_position.Quantity == 0m)
                    {
                        CloseTrackedTrade(fill, reason);
                        return;
                    }
                }
            }

            // A new trade takes its direction from the fill side and its entry from the fill price
            // and quantity. The fill's fee starts the fee total, and the epoch counter increments.
            _activeTradeRealizedGrossPnl = 0m;
            _activeTradeAccumulatedFees = fill.Fee;
            _activeTradeId = Guid.NewGuid().ToString("N");
            _activeTradeEpoch++;
            _activeTradeDirection = fill.Side == OrderSide.Buy ? "long" : "short";
            _activeTradeEntryQuantity = fill.Quantity;
            _activeTradeEntryPrice = fill.Price;
            _activeTradeOpenedAt = fill.Timestamp;
            _activeTradeOpenReason = reason;
            _activeTradeEntryClosedCandleCount = _closedCandleCount;
            return;
        }

        // A closing fill is on the side opposite the pre-fill position.
        var isClosingFill = (quantityBefore > 0m && fill.Side == OrderSide.Sell)
            || (quantityBefore < 0m && fill.Side == OrderSide.Buy);

        // Fees are added before PnL so a closing fill's fee is included in the net result of
        // CloseTrackedTrade. A reversal fill adds only the share of its fee for the closing part.
        var feeForCurrentTrade = isClosingFill && fill.Quantity > closingQty
            ? fill.Fee * closingQty / fill.Quantity
            : fill.Fee;
        // Long 2 with a sell of 5 and fee 0.5: the closing share is 0.5 × 2 / 5 = 0.2. A fill that
        // adds to the position only contributes its fee, and entry quantity and price stay as set
        // when the trade opened.
        _activeTradeAccumulatedFees += feeForCurrentTrade;

        if (isClosingFill)
        {
            var closingQtyFlip = Math.Min(closingQty, fill.Quantity);
            if (closingQtyFlip > 0m)
            {
                // PnL uses the pre-fill average price: a short of 2 at 50 covered by buying 2 at
                // 45 gives (50 − 45) × 2 = 10. A partial reduce adds its PnL and keeps the trade
                // open.
                var grossPnl = quantityBefore > 0m
                    ? (fill.Price - averagePriceBefore) * closingQtyFlip
                    : (averagePriceBefore - fill.Price) * closingQtyFlip;
                _activeTradeRealizedGrossPnl += grossPnl;
            }
        }

        // A flat position after a closing fill ends the tracked trade.
        if (_position.Quantity == 0m && closingQty > 0m)
        {
            CloseTrackedTrade(fill, reason);
            return;
        }

        // Sign change means a reversal: the old trade is closed, then a new one opens at the
        // position's new size and average price with the share of this fill's fee for the opening part.
        if (_position.Quantity != 0m && Math.Sign(_position.Quantity) != Math.Sign(quantityBefore))
        {
            CloseTrackedTrade(fill, reason);
            // CloseTrackedTrade zeroes the fees, so the new trade starts with the opening share of
            // the fee: 0.3 in the example above.
            _activeTradeAccumulatedFees = fill.Fee - feeForCurrentTrade;
            _activeTradeId = Guid.NewGuid().ToString("N");
            _activeTradeEpoch++;
            _activeTradeDirection = _position.Quantity > 0m ? "long" : "short";
            _activeTradeEntryQuantity = Math.Abs(_position.Quantity);
            _activeTradeEntryPrice = _position.AveragePrice;
            _activeTradeOpenedAt = fill.Timestamp;
            _activeTradeOpenReason = reason;
            _activeTradeEntryClosedCandleCount = _closedCandleCount;
        }
    }

    private void CloseTrackedTrade(Fill fill, string? reason)
    {
        // Net PnL is gross minus all accumulated fees. A net result of exactly 0 counts as a trade
        // but as neither a win nor a loss.
        var netPnl = _activeTradeRealizedGrossPnl - _activeTradeAccumulatedFees;
        _realizedPnl += netPnl;
        _tradeCount++;
        if (netPnl > 0m)
        {
            _winCount++;
        }
        else if (netPnl < 0m)
        {
            _lossCount++;
        }

        // The service updates its state first, so the step read next is the step after this trade.
        _moneyManagementService.UpdateAfterTradeClosed(
            _moneyManagementConfig,
            _moneyManagementState,
            netPnl);

        // Decision trace: emit a trace for the trade result (loss/win promotion)
        _martingaleSequenceTradeCount++;
        _martingaleCumulativeSequencePnl += netPnl;
        var newStep = _moneyManagementState.CurrentMoneyStep;
        // Step 0 is reported as a sequence reset and any other step as an advance. The trace
        // carries the sequence id in force before a reset replaces it.
        EmitMartingaleTrace(new MartingaleDecisionTrace(
            BotId: BotId,
            Symbol: Definition.Subscription.Symbol,
            SequenceId: _martingaleSequenceId,
            StepIndex: newStep,
            SequenceTradeCount: _martingaleSequenceTradeCount,
            OccurredAt: _timeProvider.UtcNow,
            Kind: newStep == 0 ? MartingaleDecisionKind.SequenceReset : MartingaleDecisionKind.StepAdvanced,
            TriggerDescription: newStep != 0
                ? $"Step {newStep - 1}→{newStep} after loss: -${Math.Abs(netPnl):0.00}"
                : $"Sequence reset after {(_moneyManagementState.LastTradeResult == MoneyManagementTradeResult.Win ? "win" : "loss")}: +${netPnl:0.00}",
            PreviousTradeRealizedPnl: netPnl,
            PreviousTradeResult: _moneyManagementState.LastTradeResult.ToString(),
            CumulativeSequencePnl: _martingaleCumulativeSequencePnl,
            SizingMode: _moneyManagementConfig.Mode.ToString(),
            BaseOrderSize: _moneyManagementConfig.BaseOrderSize,
            Multiplier: _moneyManagementConfig.Multiplier,
            // A trade-result trace sizes no order, so the sizing and cap fields stay zero.
            TheoreticalDollarSize: 0m,
            CumulativeShortfall: _moneyManagementState.CumulativeRoundingShortfall,
            AdjustedDollarSize: 0m,
            EquityUsed: ComputeEquity(fill.Price),
            UnrealizedPnl: null,
            MaxAllowedByRatio: 0m,
            HitMaxPositionRatio: false,
            MaxSteps: _moneyManagementConfig.MaxSteps,
            HitMaxSteps: false,
            MaxSequenceNotional: _moneyManagementConfig.MaxSequenceNotional,
            HitMaxSequenceNotional: false,
            MaxTotalPositionRatio: _moneyManagementConfig.MaxTotalPositionRatio,
            HitMaxTotalPositionRatio: false,
            CoinQuantityTheoretical: fill.Quantity,
            CoinQuantityActual: fill.Quantity,
            FillPrice: fill.Price,
            ActualDollarInvested: fill.Price * fill.Quantity,
            FeePaid: fill.Fee,
            PositionQuantityAfter: _position.Quantity,
            PositionAvgPriceAfter: _position.AveragePrice,
            CashAfter: _cash,
            EquityAfter: ComputeEquity(fill.Price),
            StopLossPrice: _activeTradeProtection?.StopLossPrice,
            TakeProfitPrice: _activeTradeProtection?.TakeProfitPrice,
            TrailingStopPrice: _activeTradeProtection?.TrailingStopPrice,
            OrderIdempotencyKey: fill.OrderId,
            BrokerOrderId: null,
            StrategySignalReason: reason ?? string.Empty,
            BarIndex: _history.Count - 1));

        // A reset starts a new sequence with a 12-character id and zeroes its trade count and PnL.
        if (newStep == 0)
        {
            _martingaleSequenceId = Guid.NewGuid().ToString("N")[..12];
            _martingaleSequenceTradeCount = 0;
            _martingaleCumulativeSequencePnl = 0m;
        }

        // Record completed trade in recent trades with realized PnL.
        if (_activeTradeId is not null && _activeTradeOpenedAt.HasValue)
        {
            var notional = _activeTradeEntryQuantity * _activeTradeEntryPrice;
            var pnlRatio = notional <= 0m ? 0m : netPnl / notional;

            // A close timestamp earlier than the open gives 0 minutes.
            var durationMinutes = Math.Max(0m, (decimal)(fill.Timestamp - _activeTradeOpenedAt.Value).TotalMinutes);
            var journalEntry = new LiveTradeJournalEntry(
                _activeTradeId,
                _activeTradeDirection ?? "unknown",
                _activeTradeEntryQuantity,
                _activeTradeEntryPrice,
                _activeTradeOpenedAt.Value,
                fill.Timestamp,
                durationMinutes,
                fill.Price,
                netPnl,
                pnlRatio,
                _activeTradeAccumulatedFees,
                _activeTradeOpenReason,
                reason);
            _journalTrades.Add(journalEntry);
            // The journal keeps the latest 500 entries and the recent list the latest 50, dropping
            // the oldest first.
            if (_journalTrades.Count > 500)
                _journalTrades.RemoveRange(0, _journalTrades.Count - 500);
            {
                // The braces form a plain block that always runs. The pause state gets each
                // journaled trade with the risk profile's loss limit and cooldown, or nulls when
                // there is no profile.
                _consecutiveLossPauseState.RecordCompletedTrade(
                    journalEntry.RealizedPnl,
                    journalEntry.ClosedAt,
                    _riskProfile?.MaxConsecutiveLosses,
                    _riskProfile?.CooldownMinutes);

                _recentTrades.Add(journalEntry);
                if (_recentTrades.Count > 50)
                    _recentTrades.RemoveRange(0, _recentTrades.Count - 50);

                // The callback runs after both lists and the pause state are updated.
                _onTradeClosed?.Invoke(journalEntry);
            }
        }

        // Every tracked-trade field, the protection settings and the protection rejection counters
        // are reset, so the next fill on a flat position opens a fresh trade.
        _activeTradeRealizedGrossPnl = 0m;
        _activeTradeAccumulatedFees = 0m;
        _activeTradeId = null;
        _activeTradeDirection = null;
        _activeTradeEntryQuantity = 0m;
        _activeTradeEntryPrice = 0m;
        _activeTradeOpenedAt = null;
        _activeTradeOpenReason = null;
        _activeTradeProtection = null;
        _protectionCloseRejectionCount = 0;
        _lastRejectedProtectionKind = null;
        _activeTradeEntryClosedCandleCount = null;
    }
}
