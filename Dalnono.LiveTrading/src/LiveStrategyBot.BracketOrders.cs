/*
 * Manages the protection of a live position. Before an entry, it asks the position manager whether
 * structure-based protection could be built. After each fill, it clears, rebuilds or keeps that
 * protection, and it can mirror stop-loss and take-profit prices onto the exchange as an OCO list
 * or as separate reduce-only legs. Submission runs as an unawaited task. A generation counter and
 * a one-slot semaphore keep it from acting on protection that a later fill replaced. The
 * `_activeBracketOrders` map, locked on itself, is shared by submission, bulk cancellation and the
 * bracket-fill handler. The remaining helpers compute per-fill cash changes, a mark price and an
 * ATR, and read paper and leverage settings from the capital config.
 */
using System.Collections.Concurrent;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Signals;
using Dalnono.Domain.Trading;
using Microsoft.Extensions.Options;
using Dalnono.LiveTrading.Configuration;
using Dalnono.Domain.Market;

namespace Dalnono.LiveTrading;

public sealed partial class LiveStrategyBot : ILiveStrategyRuntimeBot, ILiveTradingBot, IMarketHealthAwareBot
{
    /// <summary>
    /// Has a single slot, so only one bracket submission runs at a time.
    /// `TrySubmitExchangeBracketOrdersAsync` releases it on the early-return path and in its
    /// finally block, so every path that acquires it also frees it.
    /// </summary>
    private readonly SemaphoreSlim _bracketSubmissionGate = new(1, 1);
    // Bumped each time a fill clears or rebuilds protection; trailing and other in-place
    // protection updates leave it unchanged, so they do not void a bracket submission.
    private long _bracketGeneration;

    /// <summary>
    /// Returns true to block the entry only when structure stop loss is enabled and the position
    /// manager refuses to open. In every other case it returns false and the entry may proceed. It
    /// builds a trial protection from the candle close and the latest history index, and uses only
    /// `ShouldOpen` and `DenyReason` from the result.
    /// </summary>
    private bool TryBlockEntryByPositionProtection(Candle candle, bool isLong, Signal signal)
    {
        // With no settings, or with structure stop loss off, there is nothing to check, so the
        // entry is not blocked.
        if (_positionProtectionSettings == null || !_positionProtectionSettings.EnableStructureStopLoss)
        {
            return false;
        }

        // Same inputs as the fill-time call in `UpdatePositionProtectionAfterFill`, except that
        // the entry price is the candle close rather than the position's average price.
        var protectionResult = _positionManager.CreateProtection(
            candle.Close,
            isLong,
            _positionProtectionSettings,
            _history,
            _history.Count - 1,
            ComputeAtrForProtection(),
            candle.CloseTime);

        if (protectionResult.ShouldOpen)
        {
            return false;
        }

        // A null deny reason is logged as "unknown". A second, behavior-level event with a
        // risk-attention state accompanies this log event.
        AddEvent("position_protection_blocked", LiveTradingMessages.PositionProtectionBlocked(protectionResult.DenyReason ?? "unknown"), candle.CloseTime, signal.Type.ToString(), candle.Close);
        AddBehaviorEvent(
            StrategyBehaviorActionType.RiskBlocked,
            LiveTradingMessages.StructureStopLossNotReady,
            candle.CloseTime,
            isLong ? "Long" : "Short",
            StrategyBehaviorRiskState.Attention);
        return true;
    }

    /// <summary>
    /// Expects `_position` to already include the fill, with `quantityBefore` holding the signed
    /// quantity before it. There are three outcomes: going flat clears everything; opening,
    /// flipping or adding rebuilds protection; a same-direction reduction returns early and keeps
    /// the current protection and exchange legs.
    /// </summary>
    private void UpdatePositionProtectionAfterFill(decimal quantityBefore, Fill fill)
    {
        // Flat after the fill: reset every protection-related field so the next trade starts
        // clean, and drop the persisted checkpoint if a state store exists.
        if (_position.Quantity == 0m)
        {
            _activeTradeProtection = null;
            _timeStopImminentEventRaised = false;
            _protectionCloseRejectionCount = 0;
            _lastRejectedProtectionKind = null;
            _exchangeAveragePrice = 0m;
            _botStateStore?.DeleteProtectionCheckpoint(BotId);
            // The counter is bumped before the legs are cancelled. A submission still waiting on
            // the gate, or already running, then sees a changed generation and discards or cancels
            // what it placed.
            Interlocked.Increment(ref _bracketGeneration);
            CancelAllBracketOrders(fill.Timestamp);
            return;
        }

        // Example: before 2, after -1 is a flip; before 2, after 3 is an increase; before 2, after
        // 1 is a reduction, which falls through to the early return.
        var wasFlat = quantityBefore == 0m;
        var directionFlipped = quantityBefore != 0m && Math.Sign(quantityBefore) != Math.Sign(_position.Quantity);
        var increasedSameDirection = quantityBefore != 0m
            && Math.Sign(quantityBefore) == Math.Sign(_position.Quantity)
            && Math.Abs(_position.Quantity) > Math.Abs(quantityBefore);
        // A partial reduction in the same direction leaves the existing protection untouched.
        if (!wasFlat && !directionFlipped && !increasedSameDirection)
        {
            return;
        }

        // A rebuild also starts a new generation. Legs placed for the previous size or direction
        // are cancelled, but only when the position was not flat, because going flat already
        // cancelled any tracked legs.
        Interlocked.Increment(ref _bracketGeneration);
        if (!wasFlat)
        {
            CancelAllBracketOrders(fill.Timestamp);
        }

        var isLong = _position.Quantity > 0m;
        // Protection is built from the post-fill average price, not the fill price. After adding
        // to a position, the stops reflect the blended entry.
        var protectionResult = _positionManager.CreateProtection(
            _position.AveragePrice,
            isLong,
            _positionProtectionSettings,
            _history,
            _history.Count - 1,
            ComputeAtrForProtection(),
            fill.Timestamp);
        // The manager may return no protection, in which case no event is logged and nothing is
        // sent to the exchange.
        _activeTradeProtection = protectionResult.Protection;
        _timeStopImminentEventRaised = false;
        if (_activeTradeProtection == null)
        {
            return;
        }

        // Prices are printed with up to eight decimals, and "-" marks any protection element that
        // is not set.
        AddEvent(
            "position_protection_initialized",
            $"[Protection] StopLoss={_activeTradeProtection.StopLossPrice?.ToString("0.########") ?? "-"}, AtrStopLoss={(_activeTradeProtection.IsAtrStopLoss ? $"{_activeTradeProtection.AtrStopLossPeriod}x{_activeTradeProtection.AtrStopLossMultiplier?.ToString("0.##")}" : "-")}, StructureStopLoss={(_activeTradeProtection.IsStructureStopLoss ? $"{(_activeTradeProtection.IsTrailingStructureStopLoss ? "Trailing " : string.Empty)}{_activeTradeProtection.StructureLeftBars}/{_activeTradeProtection.StructureRightBars} {_activeTradeProtection.StructureBufferPercent?.ToString("0.##") ?? "0"}% @ {_activeTradeProtection.StructureReferencePrice?.ToString("0.########") ?? "-"}" : "-")}, TakeProfit={_activeTradeProtection.TakeProfitPrice?.ToString("0.########") ?? "-"}, TimeStop={(_activeTradeProtection.TimeStopMinutes.HasValue ? $"{_activeTradeProtection.TimeStopMinutes.Value}m" : "-")}, TrailingStop={_activeTradeProtection.TrailingStopPrice?.ToString("0.########") ?? "-"}",
            fill.Timestamp,
            price: _position.AveragePrice);

        // A fallback note from the protection result is surfaced as its own warning event.
        if (!string.IsNullOrEmpty(protectionResult.FallbackNote))
        {
            AddEvent("atr_fallback_warning", protectionResult.FallbackNote, fill.Timestamp, null, _position.AveragePrice);
        }

        // 当成交发生后仓位被设置了保护（如前述的 Structure Stop Loss），尝试通过适配器真实提交交易所原子化保护单
        if (_orderExecutor.SupportsExchangeBracketOrders)
        {
            // Only stop-loss and take-profit prices have exchange orders. The time stop and
            // trailing stop remain local.
            if (_activeTradeProtection.StopLossPrice.HasValue || _activeTradeProtection.TakeProfitPrice.HasValue)
            {
                // Not awaited: the fill path continues while submission runs. Exceptions from
                // order calls are caught inside the method and logged as events.
                _ = TrySubmitExchangeBracketOrdersAsync(fill);
            }
        }
    }

    /// <summary>
    /// 若适配器支持且保护中有止损/止盈，在真实交易所提交原子化挂单。
    /// 成功则追踪以便保护单成交时可撤销 survivor；失败则回退到本地保护。
    /// </summary>
    private async Task TrySubmitExchangeBracketOrdersAsync(Fill entryFill, CancellationToken cancellationToken = default)
    {
        // The generation is captured before waiting on the gate. Any fill that clears or rebuilds
        // protection in the meantime makes this submission stale.
        var generation = Interlocked.Read(ref _bracketGeneration);
        // Reads the shared protection once and takes both prices from that snapshot, so a
        // replacement object later on does not mix prices.
        var protection = _activeTradeProtection;
        if (protection == null)
        {
            return;
        }

        var stopLossPrice = protection.StopLossPrice;
        var takeProfitPrice = protection.TakeProfitPrice;
        // Neither price is set, so there is nothing to place on the exchange.
        if (stopLossPrice == null && takeProfitPrice == null)
        {
            return;
        }

        // Submissions run one at a time, so this check sees legs recorded by an earlier
        // submission; a submission whose protection a later fill replaced does nothing.
        await _bracketSubmissionGate.WaitAsync(cancellationToken);
        // Taken under the same lock that the submit methods use to record legs, so the count
        // reflects every leg recorded by an earlier submission. The gate must be released here
        // because the finally block below is not reached.
        lock (_activeBracketOrders)
        {
            if (generation != Interlocked.Read(ref _bracketGeneration) || _activeBracketOrders.Count > 0)
            {
                // Already submitted or partially submitted; do not duplicate.
                _bracketSubmissionGate.Release();
                return;
            }
        }

        // The position is read after acquiring the gate. The close side opposes the current
        // direction, and the size is the absolute quantity; for example, a position of -0.5 gives
        // a Buy of 0.5.
        var isLong = _position.Quantity > 0m;
        var closeSide = isLong ? OrderSide.Sell : OrderSide.Buy;
        var quantity = Math.Abs(_position.Quantity);

        try
        {
            // OCO is used only when both prices exist and the venue check passes. Otherwise the
            // stop leg is sent before the take-profit leg. A thrown exception on the stop leg
            // skips the take-profit leg, while a rejected stop leg does not.
            if (stopLossPrice.HasValue && takeProfitPrice.HasValue && CanUseExchangeOco())
            {
                await SubmitOcoBracketAsync(entryFill, closeSide, quantity, stopLossPrice.Value, takeProfitPrice.Value, cancellationToken);
            }
            else
            {
                // Not OCO-capable or only one leg: submit each independently.
                if (stopLossPrice.HasValue)
                {
                    await SubmitBracketLegAsync(entryFill, closeSide, quantity, stopLossPrice.Value, BracketOrderKind.StopLoss, cancellationToken);
                }

                if (takeProfitPrice.HasValue)
                {
                    await SubmitBracketLegAsync(entryFill, closeSide, quantity, takeProfitPrice.Value, BracketOrderKind.TakeProfit, cancellationToken);
                }
            }
        }
        catch (Exception ex)
        {
            // Bracket submission failure must not break the live trading loop.
            // Local protection still guards the position.
            AddEvent("bracket_submission_failed",
                $"Exchange bracket submission failed: {ex.Message}. Falling back to local protection.",
                entryFill.Timestamp,
                null,
                _position.AveragePrice);
        }
        finally
        {
            // A fill bumped the generation during submission. Every tracked leg, including those
            // just placed, is cancelled and cleared so that stale orders do not remain on the
            // exchange.
            if (generation != Interlocked.Read(ref _bracketGeneration))
            {
                CancelAllBracketOrders(entryFill.Timestamp);
            }

            // Released on every path that reached the try block, including after failures.
            _bracketSubmissionGate.Release();
        }
    }

    /// <summary>
    /// 判断当前交易所是否支持 OCO 原子保护单。
    /// </summary>
    private bool CanUseExchangeOco()
    {
        // True only when the exchange is "binance" and the market type is "spot", compared
        // case-insensitively.
        return string.Equals(
            Definition.Subscription.Exchange,
            "binance",
            StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                Definition.Subscription.MarketType,
                "spot",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 通过 Binance Spot OCO 一次性提交止损限价 + 止盈限价原子挂单。
    /// 交易所保证两者中一个触发时另一个自动撤销。
    /// </summary>
    private async Task SubmitOcoBracketAsync(
        Fill entryFill,
        OrderSide closeSide,
        decimal quantity,
        decimal stopLossPrice,
        decimal takeProfitPrice,
        CancellationToken cancellationToken = default)
    {
        // The linked token source is disposed when the method returns.
        using var linkedCts = LinkOrderCancellation(cancellationToken);

        // The client id combines the bot id with the entry fill's UTC ticks, then goes through
        // `NormalizeClientOrderId`, which also returns the base id sent as
        // `OriginalClientOrderId`. Each leg's limit price equals its trigger price.
        var request = new LiveOrderRequest(
            BotId: BotId,
            CredentialId: Definition.CredentialId,
            ClientOrderId: NormalizeClientOrderId(
                $"oco-{BotId}-{entryFill.Timestamp.UtcTicks}",
                Definition.Subscription.Exchange,
                out var ocoBaseClientOrderId),
            Exchange: Definition.Subscription.Exchange,
            MarketType: Definition.Subscription.MarketType,
            Symbol: Definition.Subscription.Symbol,
            Timeframe: Definition.Subscription.Timeframe,
            Side: closeSide,
            Quantity: quantity,
            ReferencePrice: _position.AveragePrice,
            RequestedAt: entryFill.Timestamp,
            PaperRealismEnabled: IsPaperRealismEnabled(),
            PaperFeeRatePercent: GetPaperFeeRatePercent(),
            PaperSlippageBps: GetPaperSlippageBps(),
            UmLeverage: GetUmLeverage(),
            UmReduceOnly: true,
            Reason: "BracketOCO",
            OrderType: OrderType.Oco,
            LimitPrice: null,
            StopPrice: null,
            Bracket: new BracketOrderRequest(
                StopLossPrice: stopLossPrice,
                StopLossLimitPrice: stopLossPrice,
                TakeProfitPrice: takeProfitPrice,
                TakeProfitLimitPrice: takeProfitPrice),
            OrderBook: null,
            OriginalClientOrderId: ocoBaseClientOrderId,
            Intent: LiveOrderIntent.Close);

        var execution = await _orderExecutor.ExecuteAsync(request, linkedCts.Token);

        // Only a "rejected" status counts as failure. Nothing is tracked in that case, and local
        // protection remains responsible for the position.
        if (IsRejected(execution.Status))
        {
            AddEvent("oco_bracket_rejected",
                $"OCO bracket rejected: {execution.Message}. Falling back to local protection.",
                entryFill.Timestamp,
                null,
                _position.AveragePrice,
                request.ClientOrderId);
            return;
        }

        // The leg ids are local keys formed by suffixing the parent id. Both legs point at the
        // same broker list id, falling back to the broker order id when the execution returns no
        // list id.
        var stopLegClientOrderId = $"{request.ClientOrderId}-sl";
        var takeProfitLegClientOrderId = $"{request.ClientOrderId}-tp";
        var orderListId = execution.BrokerOrderListId ?? execution.BrokerOrderId;

        // Both entries carry `IsOco` true. `CancelAllBracketOrders` therefore cancels the list
        // once, and the fill handler skips cancelling a survivor.
        lock (_activeBracketOrders)
        {
            // OCO: 仅为成交语义/取消操作标记两条 leg；交易所保证互斥，本地不做撤销竞赛。
            _activeBracketOrders[stopLegClientOrderId] = new ActiveBracketOrder(
                stopLegClientOrderId,
                orderListId,
                BracketOrderKind.StopLoss,
                closeSide,
                quantity,
                stopLossPrice,
                IsOco: true,
                BrokerOrderListId: orderListId);
            _activeBracketOrders[takeProfitLegClientOrderId] = new ActiveBracketOrder(
                takeProfitLegClientOrderId,
                orderListId,
                BracketOrderKind.TakeProfit,
                closeSide,
                quantity,
                takeProfitPrice,
                IsOco: true,
                BrokerOrderListId: orderListId);
        }

        // The order is tracked under the parent id. Idempotency records are created for the parent
        // and for both leg ids, all mapped to the same broker order id.
        TrackOrder(request.ClientOrderId, closeSide, "BracketOCO", entryFill.Timestamp, execution, LiveOrderIntent.Close);
        GetOrCreateIdempotency(request.ClientOrderId, execution.BrokerOrderId);
        GetOrCreateIdempotency(stopLegClientOrderId, execution.BrokerOrderId);
        GetOrCreateIdempotency(takeProfitLegClientOrderId, execution.BrokerOrderId);

        AddEvent("oco_bracket_submitted",
            $"OCO bracket submitted: stop={stopLossPrice}, tp={takeProfitPrice}, brokerOrderId={execution.BrokerOrderId}.",
            entryFill.Timestamp,
            null,
            _position.AveragePrice,
            request.ClientOrderId,
            execution.BrokerOrderId);
    }

    /// <summary>
    /// 提交单条 bracket 保护单 leg（止损或止盈）作为 reduce-only 挂单。
    /// 失败时在日志中记录并回退到本地保护。
    /// </summary>
    private async Task SubmitBracketLegAsync(
        Fill entryFill,
        OrderSide closeSide,
        decimal quantity,
        decimal triggerPrice,
        BracketOrderKind kind,
        CancellationToken cancellationToken = default)
    {
        using var linkedCts = LinkOrderCancellation(cancellationToken);

        // A stop-loss leg becomes a StopMarket order and any other kind becomes TakeProfitMarket.
        // Both share the bot id and fill ticks, so the reason prefix is what keeps the two legs'
        // client ids distinct.
        var reason = kind == BracketOrderKind.StopLoss ? "StopLoss" : "TakeProfit";
        var orderType = kind == BracketOrderKind.StopLoss ? OrderType.StopMarket : OrderType.TakeProfitMarket;
        var clientOrderId = NormalizeClientOrderId(
            $"{reason.ToLowerInvariant()}-{BotId}-{entryFill.Timestamp.UtcTicks}",
            Definition.Subscription.Exchange,
            out var legBaseClientOrderId);

        // The trigger price is sent as both the limit and the stop price.
        var request = new LiveOrderRequest(
            BotId: BotId,
            CredentialId: Definition.CredentialId,
            ClientOrderId: clientOrderId,
            Exchange: Definition.Subscription.Exchange,
            MarketType: Definition.Subscription.MarketType,
            Symbol: Definition.Subscription.Symbol,
            Timeframe: Definition.Subscription.Timeframe,
            Side: closeSide,
            Quantity: quantity,
            ReferencePrice: _position.AveragePrice,
            RequestedAt: entryFill.Timestamp,
            PaperRealismEnabled: IsPaperRealismEnabled(),
            PaperFeeRatePercent: GetPaperFeeRatePercent(),
            PaperSlippageBps: GetPaperSlippageBps(),
            UmLeverage: GetUmLeverage(),
            UmReduceOnly: true,
            Reason: reason,
            OrderType: orderType,
            LimitPrice: triggerPrice,
            StopPrice: triggerPrice,
            Bracket: null,
            OrderBook: null,
            OriginalClientOrderId: legBaseClientOrderId,
            Intent: LiveOrderIntent.Close);

        var execution = await _orderExecutor.ExecuteAsync(request, linkedCts.Token);

        // A rejected leg returns without throwing, so when this is the stop leg the caller still
        // submits the take-profit leg.
        if (IsRejected(execution.Status))
        {
            AddEvent("bracket_leg_rejected",
                $"{reason} bracket leg rejected: {execution.Message}. Falling back to local protection.",
                entryFill.Timestamp,
                null,
                _position.AveragePrice,
                clientOrderId);
            return;
        }

        lock (_activeBracketOrders)
        {
            // Keyed by client order id. The entry has no list id, so bulk cancellation handles it
            // one by one.
            _activeBracketOrders[clientOrderId] = new ActiveBracketOrder(
                clientOrderId,
                execution.BrokerOrderId,
                kind,
                closeSide,
                quantity,
                triggerPrice,
                IsOco: false,
                BrokerOrderListId: null);
        }

        TrackOrder(clientOrderId, closeSide, reason, entryFill.Timestamp, execution, LiveOrderIntent.Close);
        GetOrCreateIdempotency(clientOrderId, execution.BrokerOrderId);

        AddEvent("bracket_leg_submitted",
            $"{reason} bracket leg submitted: price={triggerPrice}, brokerOrderId={execution.BrokerOrderId}.",
            entryFill.Timestamp,
            null,
            _position.AveragePrice,
            clientOrderId,
            execution.BrokerOrderId);
    }

    /// <summary>
    /// Case-insensitive match on "rejected" only. Every other status, including unknown ones,
    /// counts as accepted by callers.
    /// </summary>
    private static bool IsRejected(string status)
    {
        return string.Equals(status, "rejected", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// OCO legs are keyed by their suffixed ids, so the OCO parent client id is not found here.
    /// </summary>
    private bool IsTrackedBracketLeg(string localOrderId)
    {
        lock (_activeBracketOrders)
        {
            return _activeBracketOrders.ContainsKey(localOrderId);
        }
    }

    /// <summary>
    /// Snapshots and clears the map under the lock, so later submissions and fill handling see no
    /// legs. The exchange calls then run on an unawaited background task, outside the lock.
    /// </summary>
    private void CancelAllBracketOrders(DateTimeOffset timestamp)
    {
        List<ActiveBracketOrder> orders;
        lock (_activeBracketOrders)
        {
            orders = _activeBracketOrders.Values.ToList();
            _activeBracketOrders.Clear();
        }

        // With nothing tracked, no background task is started.
        if (orders.Count == 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            // OCO 组仅撤销一条 leg（交易所会联动撤销另一条），
            // 避免独立 bracket 的重复撤销。
            var ocoGroups = orders
                .Where(o => o.IsOco && !string.IsNullOrWhiteSpace(o.BrokerOrderListId))
                .GroupBy(o => o.BrokerOrderListId!, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            // Lists cancelled above are recorded so the per-order loop skips their legs, whether
            // or not that cancel succeeded.
            var handledOcoLists = new HashSet<string>(
                ocoGroups.Select(o => o.BrokerOrderListId!), StringComparer.OrdinalIgnoreCase);

            foreach (var oco in ocoGroups)
            {
                try
                {
                    // `CancellationToken.None` lets the cancel go ahead regardless of any caller
                    // cancellation. The request carries the list id with the flag set to true.
                    await _orderExecutor.CancelAsync(new LiveOrderCancelRequest(
                        BotId: BotId,
                        CredentialId: Definition.CredentialId,
                        LocalOrderId: oco.ClientOrderId,
                        BrokerOrderId: oco.BrokerOrderId,
                        ClientOrderId: oco.ClientOrderId,
                        Exchange: Definition.Subscription.Exchange,
                        MarketType: Definition.Subscription.MarketType,
                        Symbol: Definition.Subscription.Symbol,
                        oco.ClientOrderId,
                        true,
                        oco.BrokerOrderListId), CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // A failure is logged with the leg's trigger price, and the loop moves on to
                    // the remaining lists.
                    AddEvent("oco_bracket_cancel_failed",
                        $"Failed to cancel OCO bracket list after position closed: {ex.Message}.",
                        timestamp,
                        null,
                        oco.TriggerPrice,
                        oco.ClientOrderId,
                        oco.BrokerOrderListId);
                }
            }

            // 非 OCO 的独立保护单，逐条撤销。
            foreach (var bracket in orders.Where(o => !handledOcoLists.Contains(o.BrokerOrderListId ?? "")))
            {
                // Non-OCO legs have a null list id, which maps to an empty string, and that never
                // matches the set because blank ids were filtered out. OCO legs with a blank list
                // id also land here.
                try
                {
                    // Individual cancel: flag false and no list id.
                    await _orderExecutor.CancelAsync(new LiveOrderCancelRequest(
                        BotId: BotId,
                        CredentialId: Definition.CredentialId,
                        LocalOrderId: bracket.ClientOrderId,
                        BrokerOrderId: bracket.BrokerOrderId,
                        ClientOrderId: bracket.ClientOrderId,
                        Exchange: Definition.Subscription.Exchange,
                        MarketType: Definition.Subscription.MarketType,
                        Symbol: Definition.Subscription.Symbol,
                        bracket.ClientOrderId,
                        false,
                        null), CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // Each failure is logged separately, so one failed cancel does not stop the
                    // others.
                    AddEvent("bracket_cancel_failed",
                        $"Failed to cancel bracket order {bracket.Kind} after position closed: {ex.Message}.",
                        timestamp,
                        null,
                        bracket.TriggerPrice,
                        bracket.ClientOrderId);
                }
            }
        });
    }

    /// <summary>
    /// Receives the filled leg and the other leg, if any. Whether the position is fully closed is
    /// decided from `_position` as it stands when this runs, so the fill must already be applied.
    /// </summary>
    private async Task OnExchangeBracketOrderFilledAsync(
        ActiveBracketOrder filledOrder,
        ActiveBracketOrder? survivingLeg,
        string exchangeStatus,
        DateTimeOffset timestamp)
    {
        // 仅在另一条保护单（非 OCO 的独立 bracket）存在时撤销它。
        // OCO 组由交易所原子撤销，不需要本地协调。
        // 同时仅在仓位已完全关闭时撤销 survivor，避免部分成交后撤销仍需保护的剩余仓位。
        var positionFullyClosed = _position.Quantity == 0m;

        // Only independent legs need a local cancel of the survivor. When the position is still
        // open, the survivor stays in place and is logged as kept.
        if (survivingLeg != null && !filledOrder.IsOco)
        {
            if (positionFullyClosed)
            {
                try
                {
                    // A failed cancel is logged, and the map cleanup below still runs.
                    await _orderExecutor.CancelAsync(new LiveOrderCancelRequest(
                        BotId: BotId,
                        CredentialId: Definition.CredentialId,
                        LocalOrderId: survivingLeg.ClientOrderId,
                        BrokerOrderId: survivingLeg.BrokerOrderId,
                        ClientOrderId: survivingLeg.ClientOrderId,
                        Exchange: Definition.Subscription.Exchange,
                        MarketType: Definition.Subscription.MarketType,
                        Symbol: Definition.Subscription.Symbol,
                        survivingLeg.ClientOrderId,
                        false,
                        null), CancellationToken.None);

                    AddEvent("bracket_survivor_cancelled",
                        $"Cancelled surviving bracket leg {survivingLeg.Kind} after {filledOrder.Kind} filled (position fully closed).",
                        timestamp,
                        null,
                        filledOrder.TriggerPrice,
                        survivingLeg.ClientOrderId);
                }
                catch (Exception ex)
                {
                    AddEvent("bracket_survivor_cancel_failed",
                        $"Failed to cancel surviving bracket leg {survivingLeg.Kind}: {ex.Message}. Local protection remains active.",
                        timestamp,
                        null,
                        filledOrder.TriggerPrice,
                        survivingLeg.ClientOrderId);
                }
            }
            else
            {
                AddEvent("bracket_survivor_kept",
                    $"Kept surviving bracket leg {survivingLeg.Kind} after partial {filledOrder.Kind} fill. " +
                    $"Remaining position {_position.Quantity:0.########} still exchange-protected.",
                    timestamp,
                    null,
                    filledOrder.TriggerPrice,
                    survivingLeg.ClientOrderId);
            }
        }

        // Flat: the whole map is cleared. Otherwise only the filled leg's key is removed, so the
        // other leg (independent or OCO sibling) stays tracked.
        lock (_activeBracketOrders)
        {
            if (positionFullyClosed)
            {
                _activeBracketOrders.Clear();
            }
            else
            {
                _activeBracketOrders.Remove(filledOrder.ClientOrderId);
            }
        }

        if (positionFullyClosed)
        {
            // Local protection is dropped only when the position is flat; a partial fill keeps it.
            _activeTradeProtection = null;
        }

        // The wording depends only on whether the position is flat, not on whether a survivor
        // existed or was actually cancelled.
        var survivorAction = positionFullyClosed ? "cancelled" : "kept (partial fill)";
        AddEvent("exchange_bracket_filled",
            $"Exchange bracket order {filledOrder.Kind} filled (status={exchangeStatus}). " +
            $"Surviving leg {survivorAction}.",
            timestamp,
            null,
            filledOrder.TriggerPrice,
            filledOrder.ClientOrderId,
            filledOrder.BrokerOrderId);
    }

    /// <summary>
    /// Spot: a buy of 0.1 at 50000 with fee 5 gives -(5000 + 5) = -5005, and the matching sell
    /// gives 5000 - 5 = 4995. Derivatives: the fee is always deducted, opening adds no cash, and
    /// reducing realizes profit or loss against the prior average price.
    /// </summary>
    private decimal ComputeCashDelta(decimal quantityBefore, decimal averagePriceBefore, Fill fill)
    {
        if (!IsDerivativeMarket())
        {
            // 现货：买入扣现金（成交金额 + 手续费），卖出补现金（成交金额 - 手续费）。
            return fill.Side == OrderSide.Buy
                ? -(fill.Quantity * fill.Price + fill.Fee)
                : fill.Quantity * fill.Price - fill.Fee;
        }

        // 合约 USDⓈ-M Futures：开/加仓不补现金（保证金制度），
        // 减仓/平仓按持仓方向差额补现金/扣现金，再扣手续费。
        var delta = -fill.Fee;
        var quantityAbs = Math.Abs(quantityBefore);
        var reducingLong = quantityBefore > 0m && fill.Side == OrderSide.Sell;
        var reducingShort = quantityBefore < 0m && fill.Side == OrderSide.Buy;

        // Example: long 2 at average 100, sell 3 at 110, fee 1. The reduced amount is min(2, 3) =
        // 2, PnL is (110 - 100) × 2 = 20, and the delta is 19. The extra unit that flips the
        // position adds no cash.
        if ((reducingLong || reducingShort) && quantityAbs > 0m)
        {
            var reduceAmount = Math.Min(quantityAbs, fill.Quantity);
            if (reduceAmount > 0m)
            {
                var pnlDelta = reducingLong
                    ? (fill.Price - averagePriceBefore) * reduceAmount
                    : (averagePriceBefore - fill.Price) * reduceAmount;
                delta += pnlDelta;
                return delta;
            }
        }

        // 仓位已归零但仍有活跃交易记录时，按开仓数量与方向补算平仓盈亏。
        if (quantityAbs <= 0m && averagePriceBefore > 0m && _activeTradeId != null && _activeTradeEntryQuantity > 0m)
        {
            var closingLong = _activeTradeDirection == "long" && fill.Side == OrderSide.Sell;
            var closingShort = _activeTradeDirection == "short" && fill.Side == OrderSide.Buy;
            if (closingLong || closingShort)
            {
                var closeAmount = Math.Min(_activeTradeEntryQuantity, fill.Quantity);
                if (closeAmount > 0m)
                {
                    var closePnlDelta = closingLong
                        ? (fill.Price - averagePriceBefore) * closeAmount
                        : (averagePriceBefore - fill.Price) * closeAmount;
                    return delta + closePnlDelta;
                }
            }
        }

        // Opening or adding to a derivative position, or a fill that matches no reduction case,
        // costs only the fee.
        return delta;
    }

    /// <summary>
    /// 获取当前标记价格（mark price）。优先使用最近的流式蜡烛收盘价，
    /// 回退到最近已收盘的蜡烛价。
    /// </summary>
    private decimal GetCurrentMarkPrice()
    {
        // Prefers the last streaming candle's close when it is positive, then the last closed
        // candle's close. A result of 0 means no price is available.
        var streamingPrice = _lastStreamingCandle?.Close;
        if (streamingPrice is > 0m)
        {
            return streamingPrice.Value;
        }

        var closedPrice = _lastClosedCandle?.Close;
        if (closedPrice is > 0m)
        {
            return closedPrice.Value;
        }

        return 0m;
    }

    /// <summary>
    /// Simple average of true ranges over the last `period` bars. It needs `period + 1` bars
    /// because the first range uses the previous close; for example, a period of 3 with 4 bars uses
    /// indices 1 to 3. Returns null when ATR stop loss is disabled, the period is not positive, or
    /// history is too short.
    /// </summary>
    private decimal? ComputeAtrForProtection()
    {
        if (_positionProtectionSettings == null
            || !_positionProtectionSettings.EnableAtrStopLoss
            || _positionProtectionSettings.AtrStopLossPeriod <= 0)
        {
            return null;
        }

        var period = _positionProtectionSettings.AtrStopLossPeriod;
        if (_history.Count < period + 1)
        {
            return null;
        }

        var sum = 0m;
        for (var i = _history.Count - period; i < _history.Count; i++)
        {
            var current = _history[i];
            var prevClose = _history[i - 1].Close;
            // True range is the largest of high minus low and the gaps from the previous close.
            // Example: H 105, L 100, previous close 98 gives max(5, 7, 2) = 7.
            var tr = Math.Max(current.High - current.Low, Math.Max(Math.Abs(current.High - prevClose), Math.Abs(current.Low - prevClose)));
            sum += tr;
        }

        return period > 0 ? sum / period : null;
    }

    private bool IsPaperRealismEnabled()
    {
        // A missing key counts as disabled.
        return _capitalConfig.TryGetValue("paperRealismEnabled", out var value) && AsBoolean(value);
    }

    private decimal GetPaperFeeRatePercent()
    {
        // A missing key gives 0, and negative configured values are clamped to 0.
        if (!_capitalConfig.TryGetValue("paperFeeRatePercent", out var value))
        {
            return 0m;
        }

        return Math.Max(0m, AsDecimal(value));
    }

    /// <summary>
    /// 获取当前交易所市价单预估吃单手续费率（%）。优先使用 Paper 模式配置的模拟费率；
    /// 否则使用 LiveTradingExecutionOptions 中的预估费率，缺省为 0.05%。
    /// </summary>
    private decimal GetEstimatedTakerFeeRatePercent()
    {
        // The paper fee is used only in "paper" mode and only when positive. Otherwise the
        // configured safety estimate is used, or 0.05 when no options are present.
        if (_orderExecutor.ExecutionMode == "paper")
        {
            var paperFee = GetPaperFeeRatePercent();
            if (paperFee > 0m)
            {
                return paperFee;
            }
        }

        return _executionOptions?.CurrentValue.Safety.EstimatedTakerFeePercent ?? 0.05m;
    }

    private decimal GetPaperSlippageBps()
    {
        if (!_capitalConfig.TryGetValue("paperSlippageBps", out var value))
        {
            return 0m;
        }

        // Same clamping as the fee rate: a missing key or a negative value gives 0.
        return Math.Max(0m, AsDecimal(value));
    }

    /// <summary>
    /// Returns 0 outside derivative markets. "contractLeverage" takes precedence over "umLeverage".
    /// The value is truncated toward zero and floored at 0, so 5.9 gives 5 and -2 gives 0.
    /// </summary>
    private int GetUmLeverage()
    {
        if (!IsDerivativeMarket())
        {
            return 0;
        }

        if (_capitalConfig.TryGetValue("contractLeverage", out var contractLeverageValue))
        {
            return Math.Max(0, (int)decimal.Truncate(AsDecimal(contractLeverageValue)));
        }

        if (!_capitalConfig.TryGetValue("umLeverage", out var value))
        {
            return 0;
        }

        return Math.Max(0, (int)decimal.Truncate(AsDecimal(value)));
    }

    private bool GetUmReduceOnly()
    {
        if (!IsDerivativeMarket())
        {
            return false;
        }

        // "reduceOnly" takes precedence over "umReduceOnly". A missing value, or a non-derivative
        // market, gives false.
        if (_capitalConfig.TryGetValue("reduceOnly", out var reduceOnlyValue))
        {
            return AsBoolean(reduceOnlyValue);
        }

        return _capitalConfig.TryGetValue("umReduceOnly", out var value) && AsBoolean(value);
    }

    private bool IsReducingPosition(OrderSide side)
    {
        // True only on derivative markets when the order side opposes the current position; spot
        // orders are never treated as reducing.
        return IsDerivativeMarket() && ((_position.IsLong && side == OrderSide.Sell) || (_position.IsShort && side == OrderSide.Buy));
    }

    /// <summary>
    /// Public static-like helper for tests and internal decision-making:
    /// map a signal side + current position + size into an explicit order intent.
    /// </summary>
    internal LiveOrderIntent ResolveOrderIntent(OrderSide side, decimal quantity, string reason)
    {
        // Passes the current signed position quantity to the overload, so the intent depends on
        // `_position` at the moment of the call.
        return ResolveOrderIntent(_position.Quantity, side, quantity, reason);
    }
}
