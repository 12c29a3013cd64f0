/*
 * Turns strategy signals into orders and guards an open position with protective closes for the
 * live bot. ApplySignalAsync compares each signal with the current long, short or flat position
 * and either ignores it, closes, reverses or opens, and every new entry must first pass a chain of
 * entry gates. EvaluatePositionProtectionAsync asks the position manager whether a stop,
 * take-profit or time stop should close, saves changed protection levels and submits the close.
 * Repeated rejections escalate from a retry to a quantity correction, then to a non-resumable
 * protection lock and an emergency market close. ResumeAfterProtectionAsync and
 * ForceCloseOpenPositionAsync run under _gate, while the Stopped and Error states set by
 * MarkStopped and MarkRuntimeError turn signal and protection handling into no-ops.
 */
using System.Text.Json;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Signals;
using Dalnono.Domain.Trading;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;
using Dalnono.LiveTrading.Execution;
using Microsoft.Extensions.Options;

namespace Dalnono.LiveTrading;

public sealed partial class LiveStrategyBot : ILiveStrategyRuntimeBot, IMarketHealthAwareBot
{
    /// <summary>
    /// Returns false and changes nothing unless the bot is protected and that protection was marked
    /// resumable. The lock set after repeated protection-close rejections clears
    /// _protectionCanResume, so this method cannot lift that lock.
    /// </summary>
    public async ValueTask<bool> ResumeAfterProtectionAsync(CancellationToken cancellationToken = default)
    {
        // The flags are checked and reset while holding _gate, so no other gated operation can see
        // a half-cleared state. The finally block releases it even if recording an event throws.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (!_isTradeProtected || !_protectionCanResume)
            {
                return false;
            }

            // All four protection fields are reset together, so the bot reads as unprotected with
            // no leftover kind or reason.
            _isTradeProtected = false;
            _protectionKind = null;
            _protectionCanResume = false;
            _protectionReason = null;

            // Clear stale kill switch reconciliation so it doesn't block LiveBotSupervisor.TryResumeAsync.
            _lastReconciliation = new LiveExecutionReconciliation(
                _orderExecutor.ExecutionMode,
                _timeProvider.UtcNow,
                null,
                null,
                ReconciliationCash,
                _position.Quantity,
                _position.AveragePrice,
                null,
                null,
                LiveTradingMessages.ProtectionManuallyResumed
            );

            // The event price is the last closed candle's close, or null if no candle has closed
            // yet.
            AddEvent("protection_resumed", LiveTradingMessages.ProtectionManuallyResumed, _timeProvider.UtcNow, price: _lastClosedCandle?.Close);
            AddBehaviorEvent(
                StrategyBehaviorActionType.Resume,
                LiveTradingMessages.ProtectionResumedBehavior,
                _timeProvider.UtcNow,
                riskState: StrategyBehaviorRiskState.Normal);
            // Runs after the flags are cleared, so the recomputed operational state sees the
            // unprotected bot.
            RefreshOperationalState();

            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Sets the state without taking _gate. ApplySignalAsync and EvaluatePositionProtectionAsync
    /// check it only when they start, so it blocks later signals and protective closes but not an
    /// order already in progress.
    /// </summary>
    public void MarkStopped()
    {
        _state = LiveBotState.Stopped;
    }

    /// <summary>
    /// Error acts like Stopped: both signal handling and protection evaluation return early in this
    /// state.
    /// </summary>
    public void MarkRuntimeError(string? reason = null)
    {
        _state = LiveBotState.Error;
    }

    /// <summary>
    /// Flattens whatever position is held, pricing it off the given candle, whatever signal or
    /// protection state the bot is in.
    /// </summary>
    public async ValueTask ForceCloseOpenPositionAsync(
        Candle candle,
        string reason,
        CancellationToken cancellationToken = default)
    {
        // Checked before waiting on _gate, so a null candle fails without taking the lock.
        ArgumentNullException.ThrowIfNull(candle);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The linked cancellation scope lasts for the whole close and is disposed at the end
            // of the try block, before the gate is released.
            using var _ = LinkOrderCancellation(cancellationToken);

            // With no position, it returns without recording the candle or updating equity stats.
            if (_position.Quantity == 0m)
            {
                return;
            }

            // The side opposes the sign of the position: a quantity of -0.5 gives a Buy of 0.5,
            // and 0.5 gives a Sell of 0.5.
            var side = _position.Quantity > 0m ? OrderSide.Sell : OrderSide.Buy;
            var quantity = Math.Abs(_position.Quantity);
            // A blank or whitespace reason is replaced with "ForceClose".
            await ExecuteOrderAsync(
                side,
                quantity,
                candle,
                string.IsNullOrWhiteSpace(reason) ? "ForceClose" : reason,
                cancellationToken);

            // The candle is recorded as the last closed and evaluated one, and equity is marked at
            // its close, so later reads reflect this candle even though it skipped normal
            // evaluation.
            _lastClosedCandle = candle;
            _lastEvaluatedAt = candle.CloseTime;
            UpdateEquityStats(candle.Close);
            RefreshOperationalState();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Applies a directional trading signal to the bot's current long/short/flat state.
    /// 
    /// - Exit signals close the current position
    /// - Reversals (opposite direction with existing position) trigger close + open
    /// </summary>
    private async Task ApplySignalAsync(
        Signal signal,
        Candle candle,
        CancellationToken cancellationToken)
    {
        // Stopped and Error bots ignore signals entirely, including exit signals, so open positions
        // then depend on protection or a forced close.
        if (_state == LiveBotState.Stopped || _state == LiveBotState.Error)
        {
            // Returns before the switch, so no behavior event is recorded for the ignored signal.
            return;
        }

        // Each case reads _position again after its own orders, because ExecuteOrderAsync can
        // change it through fills.
        switch (signal.Type)
        {
            // A None signal records nothing.
            case SignalType.None:
                return;
            // Buy while already long never adds to the position; it only notes a waiting behavior
            // event.
            case SignalType.Buy:
                if (_position.IsLong)
                {
                    TryAddWeakBehaviorEvent(
                        "holding.long.no_duplicate_entry",
                        StrategyBehaviorActionType.WaitingSignal,
                        LiveTradingMessages.HoldingLongNoDuplicate,
                        candle.CloseTime,
                        "Long",
                        StrategyBehaviorRiskState.Normal);
                    break;
                }

                // A Buy against a short first buys back the full short quantity. If that leaves a
                // position, the fill was partial, so the remainder is reported and no long is
                // opened on this signal.
                if (_position.IsShort)
                {
                    var quantityBeforeClose = _position.Quantity;
                    await ExecuteOrderAsync(OrderSide.Buy, Math.Abs(_position.Quantity), candle, signal.Reason, cancellationToken);
                    if (!_position.IsFlat)
                    {
                        // Worked example: a short of -2 that is -0.5 after the fill gives
                        // closedQuantity 1.5, with 0.5 reported as still open.
                        var closedQuantity = Math.Abs(quantityBeforeClose) - Math.Abs(_position.Quantity);
                        AddEvent(
                            "reversal_partial_fill",
                            LiveTradingMessages.ReversalPartialFill(
                                "Buy",
                                closedQuantity.ToString("0.########"),
                                Math.Abs(quantityBeforeClose).ToString("0.########"),
                                Math.Abs(_position.Quantity).ToString("0.########"),
                                "short"),
                            candle.CloseTime,
                            signal.Type.ToString(),
                            candle.Close);
                        AddBehaviorEvent(
                            StrategyBehaviorActionType.WaitingSignal,
                            LiveTradingMessages.ReversalPartialFillRemaining,
                            candle.CloseTime,
                            "Short",
                            StrategyBehaviorRiskState.Attention);
                        break;
                    }
                }

                // Reached when the bot was flat from the start or the short closed fully. The &&
                // chain stops at the first gate that blocks, so later gates are not evaluated and
                // the first gate records the block. The true argument to the filter gate marks a
                // long entry.
                if (_position.IsFlat
                    && !TryBlockEntryByStaleMarket(signal, candle)
                    && !TryBlockEntryByFilter(signal, candle, true, _currentIndicators, _currentSeriesCache)
                    && !TryBlockEntryByPortfolioRisk(signal, candle)
                    && !TryBlockEntryByRisk(signal, candle)
                    && !TryBlockEntryByPositionProtection(candle, true, signal))
                {
                    // A resolved quantity of zero or less skips the order without any further
                    // event here.
                    var entryQuantity = ResolveEntryOrderQuantity(candle);
                    if (entryQuantity > 0m)
                    {
                        await ExecuteOrderAsync(OrderSide.Buy, entryQuantity, candle, signal.Reason, cancellationToken);
                    }
                }

                break;
            // Sell mirrors Buy: a long is closed in full first, and a partial fill ends handling
            // with the remainder reported.
            case SignalType.Sell:
                if (_position.IsLong)
                {
                    var quantityBeforeClose = _position.Quantity;
                    await ExecuteOrderAsync(OrderSide.Sell, Math.Abs(_position.Quantity), candle, signal.Reason, cancellationToken);
                    if (!_position.IsFlat)
                    {
                        var closedQuantity = Math.Abs(quantityBeforeClose) - Math.Abs(_position.Quantity);
                        AddEvent(
                            "reversal_partial_fill",
                            LiveTradingMessages.ReversalPartialFill(
                                "Sell",
                                closedQuantity.ToString("0.########"),
                                Math.Abs(quantityBeforeClose).ToString("0.########"),
                                Math.Abs(_position.Quantity).ToString("0.########"),
                                "long"),
                            candle.CloseTime,
                            signal.Type.ToString(),
                            candle.Close);
                        AddBehaviorEvent(
                            StrategyBehaviorActionType.WaitingSignal,
                            LiveTradingMessages.ReversalPartialFillRemaining,
                            candle.CloseTime,
                            "Long",
                            StrategyBehaviorRiskState.Attention);
                        break;
                    }
                }

                // A new short is opened only on derivative markets. On spot, a Sell that fully
                // closes a long also lands here and records the short-blocked events after the
                // close.
                if (_position.IsFlat)
                {
                    if (IsDerivativeMarket())
                    {
                        // The same gate chain as for a long entry, with false passed to the filter
                        // gate to mark a short entry.
                        if (!TryBlockEntryByStaleMarket(signal, candle)
                            && !TryBlockEntryByFilter(signal, candle, false, _currentIndicators, _currentSeriesCache)
                            && !TryBlockEntryByPortfolioRisk(signal, candle)
                            && !TryBlockEntryByRisk(signal, candle)
                            && !TryBlockEntryByPositionProtection(candle, false, signal))
                        {
                            var entryQuantity = ResolveEntryOrderQuantity(candle);
                            if (entryQuantity > 0m)
                            {
                                await ExecuteOrderAsync(OrderSide.Sell, entryQuantity, candle, signal.Reason, cancellationToken);
                            }
                        }
                    }
                    else
                    {
                        AddEvent("signal_blocked", LiveTradingMessages.SpotCannotShort, candle.CloseTime, signal.Type.ToString(), candle.Close);
                        AddBehaviorEvent(
                            StrategyBehaviorActionType.IgnoreSignal,
                            LiveTradingMessages.SpotCannotShort,
                            candle.CloseTime,
                            "Short",
                            StrategyBehaviorRiskState.Attention);
                    }
                }
                else if (_position.IsShort)
                {
                    // Sell while already short only notes a waiting behavior event and never adds
                    // to the short.
                    TryAddWeakBehaviorEvent(
                        "holding.short.no_duplicate_entry",
                        StrategyBehaviorActionType.WaitingSignal,
                        LiveTradingMessages.HoldingShortNoDuplicate,
                        candle.CloseTime,
                        "Short",
                        StrategyBehaviorRiskState.Normal);
                }

                break;
            // Closes only a long. A short position is left untouched, and a flat or short bot gets
            // a waiting behavior event instead.
            case SignalType.CloseLong:
                if (_position.IsLong)
                {
                    await ExecuteOrderAsync(OrderSide.Sell, Math.Abs(_position.Quantity), candle, signal.Reason, cancellationToken);
                }
                else
                {
                    TryAddWeakBehaviorEvent(
                        "waiting.close_long_without_position",
                        StrategyBehaviorActionType.WaitingSignal,
                        LiveTradingMessages.CloseLongWithoutPosition,
                        candle.CloseTime,
                        "Long",
                        StrategyBehaviorRiskState.Normal);
                }

                break;
            // Closes only a short, buying back its absolute quantity. Otherwise only a waiting
            // behavior event is recorded.
            case SignalType.CloseShort:
                if (_position.IsShort)
                {
                    await ExecuteOrderAsync(OrderSide.Buy, Math.Abs(_position.Quantity), candle, signal.Reason, cancellationToken);
                }
                else
                {
                    TryAddWeakBehaviorEvent(
                        "waiting.close_short_without_position",
                        StrategyBehaviorActionType.WaitingSignal,
                        LiveTradingMessages.CloseShortWithoutPosition,
                        candle.CloseTime,
                        "Short",
                        StrategyBehaviorRiskState.Normal);
                }

                break;
            default:
                // Any enum value not handled above throws, and the exception propagates to whoever
                // called ApplySignalAsync.
                throw new NotSupportedException($"Unsupported signal type '{signal.Type}'.");
        }
    }

    /// <summary>
    /// Evaluates position protection mechanisms including trailing stops and tiered TP/SL.
    /// 
    /// Uses PositionManager to evaluate dynamic trailing stop and tiered TP/SL conditions.
    /// </summary>
    private async Task<bool> EvaluatePositionProtectionAsync(
        Candle candle,
        CancellationToken cancellationToken,
        bool isIntraday = false)
    {
        // Stopped and Error states also suspend protective closes, so a stop or take-profit cannot
        // fire while in them.
        if (_state == LiveBotState.Stopped || _state == LiveBotState.Error)
        {
            // Returns false, the same as "nothing triggered", so callers cannot tell a suspended
            // check from a quiet one.
            return false;
        }

        // No position or no active protection levels means there is nothing to protect.
        if (_position.Quantity == 0m || _activeTradeProtection is null)
        {
            return false;
        }

        // While any order is still pending, protection waits, so a second close is not stacked on
        // top of one that may still fill.
        if (HasNonTerminalOrder())
        {
            return false;
        }

        // Passes the index of the latest history entry, which is -1 when the history is empty,
        // together with the count of bars held.
        var evalIndex = _history.Count - 1;
        var evaluation = _positionManager.Evaluate(
            candle,
            _position.Quantity > 0,
            _activeTradeProtection,
            _history,
            evalIndex,
            HeldBars);

        if (evaluation.UpdatedProtection is not null)
        {
            // Counts as changed only when the manager returned a new instance and one of four
            // fields differs. A change to StructureReferencePrice alone is adopted but does not
            // trigger a checkpoint save.
            var protectionChanged = !ReferenceEquals(_activeTradeProtection, evaluation.UpdatedProtection)
                && (evaluation.UpdatedProtection.BestPrice != _activeTradeProtection!.BestPrice
                    || evaluation.UpdatedProtection.TrailingStopPrice != _activeTradeProtection.TrailingStopPrice
                    || evaluation.UpdatedProtection.MovingAverageStopLossBreachBars != _activeTradeProtection.MovingAverageStopLossBreachBars
                    || evaluation.UpdatedProtection.StopLossPrice != _activeTradeProtection.StopLossPrice);

            _activeTradeProtection = evaluation.UpdatedProtection;

            if (protectionChanged && _activeTradeProtection is not null && _botStateStore is not null)
            {
                var checkpoint = new ProtectionCheckpoint(
                    _activeTradeProtection.BestPrice,
                    _activeTradeProtection.TrailingStopPrice,
                    _activeTradeProtection.StopLossPrice,
                    _activeTradeProtection.StructureReferencePrice,
                    _activeTradeProtection.MovingAverageStopLossBreachBars,
                    _timeProvider.UtcNow
                );
                // Not awaited, and passed CancellationToken.None, so evaluation continues at once
                // and the save is not cancelled with the candle's token.
                _ = _botStateStore.SaveProtectionCheckpointAsync(BotId, checkpoint, CancellationToken.None);
            }
        }

        if (!evaluation.ShouldClose)
        {
            // Each evaluation that does not trigger resets the risk pipeline node to normal for
            // this candle.
            _riskState = new PipelineNodeRuntimeState(LiveTradingMessages.PipelineNodeNormal, LiveTradingMessages.PositionProtectionNotTriggered, candle.CloseTime);
            return false;
        }

        var closeSide = _position.Quantity > 0m ? OrderSide.Sell : OrderSide.Buy;
        var closeQuantity = Math.Abs(_position.Quantity);
        // Maps the manager's reason, ignoring case, onto four fixed labels. For example
        // "trailingstop" becomes "TrailingStop", and any other value, including null, becomes
        // "StopLoss".
        var closeReason = string.Equals(evaluation.CloseReason, "TakeProfit", StringComparison.OrdinalIgnoreCase)
            ? "TakeProfit"
            : string.Equals(evaluation.CloseReason, "TrailingStop", StringComparison.OrdinalIgnoreCase)
                ? "TrailingStop"
                : string.Equals(evaluation.CloseReason, "TimeStop", StringComparison.OrdinalIgnoreCase)
                    ? "TimeStop"
                    : "StopLoss";

        // The trigger price falls back to the candle close when the manager gives none.
        AddEvent("position_protection_triggered", BuildProtectionTriggeredMessage(closeReason, evaluation.TriggerPrice ?? candle.Close), candle.CloseTime, price: evaluation.TriggerPrice ?? candle.Close);
        _riskState = new PipelineNodeRuntimeState(LiveTradingMessages.PipelineNodeTriggered, closeReason, candle.CloseTime);
        _lastDecision = LiveTradingMessages.DecisionRiskClose;
        _lastDecisionReason = closeReason;

        // If ExecuteOrderAsync appended an order, the last entry is this close. Otherwise it falls
        // back to the most recent order with the same reason, which can be one from an earlier
        // attempt.
        var ordersBefore = _recentOrders.Count;
        await ExecuteOrderAsync(closeSide, closeQuantity, candle, closeReason, cancellationToken, evaluation.TriggerPrice);
        var protectionOrder = _recentOrders.Count > ordersBefore
            ? _recentOrders[^1]
            : _recentOrders.LastOrDefault(o => string.Equals(o.Reason, closeReason, StringComparison.OrdinalIgnoreCase));

        // Detect rejection and escalate if repeated
        if (protectionOrder is not null
            && string.Equals(protectionOrder.Status, "rejected", StringComparison.OrdinalIgnoreCase))
        {
            var rejectionReason = protectionOrder.Message ?? "unknown reason";
            // The counter survives across evaluations and is reset only by a successful close here
            // or a successful emergency close.
            _protectionCloseRejectionCount++;
            AddEvent("protection_close_rejected",
                $"[{closeReason}] Close order rejected (attempt {_protectionCloseRejectionCount}): {rejectionReason}",
                candle.CloseTime,
                price: evaluation.TriggerPrice ?? candle.Close);

            // On the first rejection nothing else happens, so the next triggering evaluation
            // simply retries with the same quantity.
            if (_protectionCloseRejectionCount == 1)
            {
                // First rejection: record but allow retry (transient error)
                _lastRejectedProtectionKind = closeReason;
            }
            else if (_protectionCloseRejectionCount == 2)
            {
                // Second rejection: the quantity may be wrong. Normalize it and retry
                // with the corrected quantity.
                var correctedQuantity = await NormalizeProtectionCloseQuantityAsync(closeQuantity, candle, cancellationToken);
                // Retries at once only when normalization gives a positive quantity that differs
                // from the original. The retry's result is not checked here, so another rejection
                // raises the count to three on the next trigger.
                if (correctedQuantity > 0m && correctedQuantity != closeQuantity)
                {
                    AddEvent("protection_close_quantity_corrected",
                        $"[{closeReason}] Quantity corrected from {closeQuantity} to {correctedQuantity} (precision fix).",
                        candle.CloseTime,
                        price: evaluation.TriggerPrice ?? candle.Close);

                    await ExecuteOrderAsync(closeSide, correctedQuantity, candle, closeReason, cancellationToken, evaluation.TriggerPrice);
                }
            }
            else
            {
                // Third+ rejection: block new entries and require manual intervention.
                _isTradeProtected = true;
                // Setting _protectionCanResume to false below makes this lock one that
                // ResumeAfterProtectionAsync refuses to clear.
                _protectionKind = "protection_close_failed";
                _protectionReason = $"[{closeReason}] Protection close failed {_protectionCloseRejectionCount} times. " +
                                    $"Last rejection: {rejectionReason}. Manual intervention required.";
                _protectionCanResume = false;
                AddEvent("protection_close_permanently_rejected",
                    _protectionReason,
                    candle.CloseTime,
                    price: evaluation.TriggerPrice ?? candle.Close);
                AddBehaviorEvent(
                    StrategyBehaviorActionType.Pause,
                    _protectionReason,
                    candle.CloseTime,
                    riskState: StrategyBehaviorRiskState.Danger);

                // Emergency: force-close the position on the exchange itself.
                await EmergencyForceClosePositionAsync(candle, closeReason, evaluation.TriggerPrice, cancellationToken);
            }
        }
        else
        {
            // Successful close order — clear rejection counter
            _protectionCloseRejectionCount = 0;
            // After a successful close, the next rejection starts again from attempt one.
            _lastRejectedProtectionKind = null;
        }

        // Returns true once a close was attempted, even if that order was rejected.
        return true;
    }

    /// <summary>
    /// Simple fallback quantity normalization: floor to nearest 0.001.
    /// </summary>
    private static decimal NormalizeProtectionCloseQuantityFallback(decimal quantity)
    {
        // Worked example: 1.23456 / 0.001 = 1234.56, floored to 1234, then times 0.001 gives
        // 1.234. Any quantity below 0.001 becomes 0.
        const decimal step = 0.001m;
        return Math.Floor(quantity / step) * step;
    }

    /// <summary>
    /// Returns null when the cache or options are absent, when the exchange is neither binance nor
    /// okx, or when the lookup throws.
    /// </summary>
    private async ValueTask<SymbolPrecision?> ResolveSymbolPrecisionAsync(Candle candle, CancellationToken cancellationToken)
    {
        if (_precisionCache is null || _executionOptions is null)
        {
            return null;
        }

        var exchange = Definition.Subscription.Exchange;
        var marketType = Definition.Subscription.MarketType;

        try
        {
            if (string.Equals(exchange, "binance", StringComparison.OrdinalIgnoreCase))
            {
                var options = _executionOptions.CurrentValue.Binance;
                // Only market type "um" uses the futures base URL and futures precision; any other
                // Binance market type uses the spot public REST URL for the resolved environment.
                var useFutures = string.Equals(marketType, "um", StringComparison.OrdinalIgnoreCase);
                var environment = BinanceEndpointResolver.ResolveEnvironment(options, null);
                var baseUrl = useFutures
                    ? options.EffectiveFuturesBaseUrl
                    : BinanceEndpointResolver.ResolveSpotPublicRestBaseUrl(environment, options);
                return useFutures
                    ? await _precisionCache.GetBinanceFuturesAsync(baseUrl, candle.Symbol, cancellationToken)
                    : await _precisionCache.GetBinanceAsync(baseUrl, candle.Symbol, cancellationToken);
            }

            if (string.Equals(exchange, "okx", StringComparison.OrdinalIgnoreCase))
            {
                var options = _executionOptions.CurrentValue.Okx;
                var baseUrl = options.BaseUrl;
                // Only market type "swap" reads swap precision; every other OKX market type reads
                // spot precision.
                return string.Equals(marketType, "swap", StringComparison.OrdinalIgnoreCase)
                    ? await _precisionCache.GetOkxSwapAsync(baseUrl, candle.Symbol, cancellationToken)
                    : await _precisionCache.GetOkxSpotAsync(baseUrl, candle.Symbol, cancellationToken);
            }
        }
        catch
        {
            // Precision lookup failure is non-fatal.
        }

        return null;
    }

    /// <summary>
    /// Emergency force-close: when protection close orders keep being rejected, submit a
    /// market close order directly.
    /// </summary>
    private async Task EmergencyForceClosePositionAsync(
        Candle candle,
        string closeReason,
        decimal? triggerPrice,
        CancellationToken cancellationToken)
    {
        // The position may already be flat, for example if an earlier attempt filled after being
        // reported.
        if (_position.Quantity == 0m)
        {
            return;
        }

        // Skips only when all three hold: a live (non-paper) executor, a derivative market, and a
        // safety setting that is explicitly false. With no safety store, the comparison with false
        // fails and the close proceeds.
        if (_orderExecutor.ExecutionMode != "paper"
            && IsDerivativeMarket()
            && _safetySettingsStore?.Get().AllowDerivativeTrading == false)
        {
            AddEvent("swap_derivative_blocked_emergency_close",
                $"[{closeReason}] Emergency force-close skipped: derivative trading is disabled. " +
                $"Manual intervention required to flatten the {Math.Abs(_position.Quantity)} position on the exchange.",
                candle.CloseTime,
                price: triggerPrice ?? candle.Close);
            return;
        }

        var side = _position.Quantity > 0m ? OrderSide.Sell : OrderSide.Buy;
        var quantity = Math.Abs(_position.Quantity);
        // The order price is a reference taken from the trigger price, or else the candle close.
        var price = triggerPrice ?? candle.Close;

        AddEvent("emergency_force_close_attempt",
            $"[{closeReason}] Attempting emergency force-close of {quantity} @ ~{price}.",
            candle.CloseTime,
            price: price);

        try
        {
            using var cts = LinkOrderCancellation(cancellationToken);
            // A fresh Guid makes each attempt's client id unique. NormalizeClientOrderId may
            // adjust it for the exchange and returns a note that is carried into the request.
            var emergencyOrderId = NormalizeClientOrderId($"emergency-close-{BotId}-{Guid.NewGuid():N}", Definition.Subscription.Exchange, out var clientOrderIdNote);
            // Sent as a market order with close intent. Reduce-only is set when configured, or
            // when the side shrinks the current position.
            var request = new LiveOrderRequest(
                BotId,
                Definition.CredentialId,
                emergencyOrderId,
                Definition.Subscription.Exchange,
                Definition.Subscription.MarketType,
                Definition.Subscription.Symbol,
                Definition.Subscription.Timeframe,
                side,
                quantity,
                price,
                candle.CloseTime,
                IsPaperRealismEnabled(),
                GetPaperFeeRatePercent(),
                GetPaperSlippageBps(),
                GetUmLeverage(),
                GetUmReduceOnly() || IsReducingPosition(side),
                "Emergency force-close: " + closeReason,
                OrderType.Market,
                null,
                null,
                null,
                null,
                null,
                clientOrderIdNote,
                LiveOrderIntent.Close);

            // The executor is called directly rather than through ExecuteOrderAsync.
            var emergencyExecution = await _orderExecutor.ExecuteAsync(request, cts.Token);
            // Any positive fill with a positive price counts as success, so a partial fill is
            // tracked and applied, and the unfilled rest stays open.
            if (emergencyExecution.FilledQuantity > 0m && emergencyExecution.Fill.Price > 0m)
            {
                TrackOrder(
                    emergencyOrderId,
                    side,
                    "Emergency: " + closeReason,
                    candle.CloseTime,
                    emergencyExecution,
                    LiveOrderIntent.Close);

                // The fill is applied through the idempotent path keyed by the emergency order id,
                // so a later report of the same fill is not applied twice.
                ApplyOrderFillIdempotently(
                    emergencyOrderId,
                    emergencyExecution.BrokerOrderId,
                    emergencyExecution.Status,
                    emergencyExecution.FilledQuantity,
                    emergencyExecution.Fill.Price,
                    emergencyExecution.Fill.Fee,
                    side,
                    emergencyExecution.Fill.Timestamp,
                    "Emergency force-close: " + closeReason,
                    _orderExecutor.ExecutionMode);

                AddEvent("emergency_force_close_success",
                    $"[{closeReason}] Emergency force-close succeeded: {emergencyExecution.FilledQuantity} @ {emergencyExecution.Fill.Price}.",
                    emergencyExecution.Fill.Timestamp,
                    price: emergencyExecution.Fill.Price);

                // Only the rejection counter is reset; the non-resumable protection lock and
                // _lastRejectedProtectionKind stay as they were.
                _protectionCloseRejectionCount = 0;
            }
            else
            {
                AddEvent("emergency_force_close_failed",
                    $"[{closeReason}] Emergency force-close failed: status={emergencyExecution.Status}, message={emergencyExecution.Message}.",
                    candle.CloseTime,
                    price: price);
            }
        }
        catch (Exception ex)
        {
            // Every exception is caught and recorded, including cancellation, so nothing
            // propagates back to EvaluatePositionProtectionAsync.
            AddEvent("emergency_force_close_error",
                $"[{closeReason}] Emergency force-close threw: {ex.Message}.",
                candle.CloseTime,
                price: price);
        }
    }

    /// <summary>
    /// Raises the time-stop notice at most once while _timeStopImminentEventRaised stays set.
    /// </summary>
    private void MaybeAddTimeStopImminentEvent(Candle candle)
    {
        if (_timeStopImminentEventRaised)
        {
            return;
        }

        // A notice needs active protection with both an entry time and a time-stop length.
        if (_activeTradeProtection is null || _activeTradeProtection.EntryTime is null || _activeTradeProtection.TimeStopMinutes is null)
        {
            return;
        }

        var timeStopCloseTime = _activeTradeProtection.EntryTime.Value.AddMinutes(_activeTradeProtection.TimeStopMinutes.Value);
        var remaining = timeStopCloseTime - candle.CloseTime;
        // Fires only within the last 30 minutes before the time stop, never after it. Worked
        // example: entry 10:00 with 120 minutes gives a 12:00 stop, and a candle closing at 11:45
        // leaves 15 minutes, so the notice is raised.
        if (remaining <= TimeSpan.Zero || remaining > TimeSpan.FromMinutes(30))
        {
            return;
        }

        // Rounds up with a floor of 1: 14.2 minutes becomes 15, and 0.3 becomes 1.
        var minutesRemaining = Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes));
        // The stop time is shown in the host's local time zone with its offset, while the event
        // itself is stamped with the candle's close time.
        AddEvent("position_protection_notice", LiveTradingMessages.TimeStopImminent(minutesRemaining, timeStopCloseTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz")), candle.CloseTime, price: candle.Close);
        _timeStopImminentEventRaised = true;
    }
}
