/*
 * Keeps the live bot's trade bookkeeping and its logs of recent activity. It resets the
 * active-trade fields when the position goes flat, and rebuilds PnL, drawdown and money-management
 * state by replaying the trade journal in order. It totals journaled PnL by UTC day and by
 * Monday-based week, and keeps bounded lists of events and behavior events. An external order
 * update is first checked for ownership and mapped to a local order id. It is then merged into the
 * matching recent-order snapshot and passed to the fill applier, and the merge logs an event only
 * when the status, filled quantity or average price changed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Market.ValueObjects;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Signals;
using Dalnono.Domain.Trading;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.Strategies;

namespace Dalnono.LiveTrading;

public sealed partial class LiveStrategyBot : ILiveStrategyRuntimeBot, ILiveTradingBot, IMarketHealthAwareBot
{
  /// <summary>
  /// Clears all active-trade fields only while a trade id is set, so the early return leaves every
  /// other field untouched when the id is already null.
  /// </summary>
  private void ClearActiveTradeBecauseFlat()
  {
    if (_activeTradeId == null)
    {
      return;
    }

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

  /// <summary>
  /// An empty journal resets only peak equity and max drawdown; the realized PnL, fee and count
  /// fields keep whatever values they already had.
  /// </summary>
  private void RehydrateHistoricalTradeStats(IReadOnlyList<LiveTradeJournalEntry> historicalTrades)
  {
    if (historicalTrades.Count == 0)
    {
      _peakEquity = Definition.InitialCash;
      _maxDrawdownRatio = 0m;
      return;
    }

    _realizedPnl = historicalTrades.Sum(item => item.RealizedPnl);
    _totalFees = historicalTrades.Sum(item => item.Fees);
    _tradeCount = historicalTrades.Count;
    _winCount = historicalTrades.Count(item => item.RealizedPnl > 0m);
    _lossCount = historicalTrades.Count(item => item.RealizedPnl < 0m);

    // Replays the journal in order from initial cash. For example, with 1000 of initial cash and
    // trades of +200 and then -300, equity reaches 1200 (the new peak) and then 900, so the
    // drawdown is 300 / 1200 = 0.25.
    decimal runningEquity = Definition.InitialCash;
    _peakEquity = Definition.InitialCash;
    _maxDrawdownRatio = 0m;
    foreach (LiveTradeJournalEntry item in historicalTrades)
    {
      runningEquity += item.RealizedPnl;
      if (runningEquity > _peakEquity)
      {
        _peakEquity = runningEquity;
      }

      // A peak of zero or below would make the ratio divide by zero or go negative, so those steps
      // are skipped; a peak that low can only come from non-positive initial cash.
      if (_peakEquity <= 0m)
      {
        continue;
      }

      // Equity at or below zero counts as a full drawdown of 1, and every ratio is capped at 1.
      decimal drawdown = runningEquity <= 0m
        ? 1m
        : Math.Min(1m, (_peakEquity - runningEquity) / _peakEquity);
      if (drawdown > _maxDrawdownRatio)
      {
        _maxDrawdownRatio = drawdown;
      }
    }
  }

  /// <summary>
  /// Resets the money-management state to step 0 with a breakeven result, then feeds each journaled
  /// PnL to the service in journal order, because each update builds on the state left by the
  /// previous one. An empty journal leaves the state unchanged.
  /// </summary>
  private void RehydrateMoneyManagementState(IReadOnlyList<LiveTradeJournalEntry> historicalTrades)
  {
    if (historicalTrades.Count == 0)
    {
      return;
    }

    _moneyManagementState.CurrentMoneyStep = 0;
    _moneyManagementState.LastTradePnL = 0m;
    _moneyManagementState.LastTradeResult = MoneyManagementTradeResult.Breakeven;
    _moneyManagementState.LastCalculatedOrderSize = 0m;

    foreach (LiveTradeJournalEntry item in historicalTrades)
    {
      _moneyManagementService.UpdateAfterTradeClosed(
        _moneyManagementConfig,
        _moneyManagementState,
        item.RealizedPnl,
        null);
    }
  }

  /// <summary>
  /// Takes the seven most recent UTC dates that have closed trades, not the last seven calendar
  /// days, so days without trades never appear. Each period ends one tick before the next midnight.
  /// </summary>
  private IReadOnlyList<LivePnlPeriodSummary> BuildDailyPnlSummary()
  {
    return _journalTrades
      .GroupBy(item => item.ClosedAt.UtcDateTime.Date)
      .OrderByDescending(group => group.Key)
      .Take(7)
      .Select(group =>
      {
        DateTimeOffset periodStart = new(group.Key, TimeSpan.Zero);
        DateTimeOffset periodEnd = periodStart.AddDays(1).AddTicks(-1);
        return new LivePnlPeriodSummary(
          periodStart,
          periodEnd,
          group.Sum(item => item.RealizedPnl),
          group.Sum(item => item.Fees),
          group.Count());
      })
      .ToList();
  }

  /// <summary>
  /// Takes the eight most recent weeks that have closed trades, newest first. Each week is keyed by
  /// its Monday from GetWeekStart and ends one tick before the next Monday.
  /// </summary>
  private IReadOnlyList<LivePnlPeriodSummary> BuildWeeklyPnlSummary()
  {
    return _journalTrades
      .GroupBy(item => GetWeekStart(item.ClosedAt))
      .OrderByDescending(group => group.Key)
      .Take(8)
      .Select(group =>
      {
        DateTimeOffset periodStart = group.Key;
        DateTimeOffset periodEnd = periodStart.AddDays(7).AddTicks(-1);
        return new LivePnlPeriodSummary(
          periodStart,
          periodEnd,
          group.Sum(item => item.RealizedPnl),
          group.Sum(item => item.Fees),
          group.Count());
      })
      .ToList();
  }

  private static DateTimeOffset GetWeekStart(DateTimeOffset value)
  {
    DateTime utcDate = value.UtcDateTime.Date;
    // Shifts DayOfWeek so that Monday maps to 0. Sunday (0) gives (0 + 6) % 7 = 6, so the date
    // steps back six days to Monday; Wednesday (3) steps back 2.
    int deltaDays = ((int)utcDate.DayOfWeek + 6) % 7;
    return new DateTimeOffset(utcDate.AddDays(-deltaDays), TimeSpan.Zero);
  }

  /// <summary>
  /// Treats the update's open and close times as UTC. The quote volume, trade count and taker
  /// volumes are not in the update and are set to zero.
  /// </summary>
  private Candle ToCandle(LiveCandleUpdate update)
  {
    return new Candle
    {
      Market = update.MarketType,
      Symbol = update.Symbol,
      Interval = update.Timeframe,
      OpenTime = new DateTimeOffset(update.OpenTime, TimeSpan.Zero),
      Open = update.Open,
      High = update.High,
      Low = update.Low,
      Close = update.Close,
      Volume = update.Volume,
      CloseTime = new DateTimeOffset(update.CloseTime, TimeSpan.Zero),
      QuoteAssetVolume = 0m,
      TradeCount = 0,
      TakerBuyBaseAssetVolume = 0m,
      TakerBuyQuoteAssetVolume = 0m
    };
  }

  private static TimeSpan ResolveCandleInterval(string timeframe)
  {
    // A timeframe the parser cannot read falls back to one minute.
    return IntervalParser.TryParse(timeframe) ?? TimeSpan.FromMinutes(1);
  }

  /// <summary>
  /// Builds a new Candle and copies every field of the source into it.
  /// </summary>
  private static Candle CloneCandle(Candle candle)
  {
    return new Candle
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
    };
  }

  private void AddEvent(
      string kind,
      string message,
      DateTimeOffset occurredAt,
      string? signalType = null,
      decimal? price = null,
      string? localOrderId = null,
      string? brokerOrderId = null,
      string? clientOrderId = null,
      string? previousStatus = null,
      string? newStatus = null,
      string? triggerReason = null)
  {
    // Equity is valued at the given price; without one it uses the last closed candle's close, and
    // without that it uses 0.
    _recentEvents.Add(new LiveStrategyBotEvent(
      kind,
      message,
      occurredAt,
      signalType,
      price,
      _cash,
      ComputeEquity(price ?? _lastClosedCandle?.Close ?? 0m),
      _position.Quantity,
      localOrderId,
      brokerOrderId,
      clientOrderId,
      previousStatus,
      newStatus,
      triggerReason));

    // Keeps only the 50 newest events by dropping the oldest entries from the front.
    if (_recentEvents.Count > 50)
    {
      _recentEvents.RemoveRange(0, _recentEvents.Count - 50);
    }

    // The write is skipped when no event log is set, and the returned value is not awaited, so
    // this method does not wait for the write to finish.
    _eventLog?.WriteEventAsync(BotId, kind, new
    {
      message,
      occurredAt,
      signalType,
      price,
      cash = _cash,
      equity = ComputeEquity(price ?? _lastClosedCandle?.Close ?? 0m),
      positionQuantity = _position.Quantity,
      avgPrice = _position.AveragePrice,
      localOrderId,
      brokerOrderId,
      clientOrderId,
      previousStatus,
      newStatus,
      triggerReason
    });
  }

  /// <summary>
  /// Records passive waiting behavior only while the bot is flat, unprotected and neither in error
  /// nor stopped. A Hold signal and a Buy or Sell signal use different keys, and any other signal
  /// type records nothing.
  /// </summary>
  private void MaybeAddPassiveBehavior(Signal signal, Candle candle)
  {
    if (_isTradeProtected || _state == LiveBotState.Error || _state == LiveBotState.Stopped)
    {
      return;
    }

    if (_position.Quantity != 0m)
    {
      return;
    }

    if (signal.Type == SignalType.Hold)
    {
      TryAddWeakBehaviorEvent(
        "waiting.flat.no_edge",
        StrategyBehaviorActionType.WaitingSignal,
        LiveTradingMessages.WaitingFlatNoEdge,
        candle.CloseTime);
      return;
    }

    if (signal.Type is SignalType.Buy or SignalType.Sell)
    {
      TryAddWeakBehaviorEvent(
        "waiting.flat.no_position",
        StrategyBehaviorActionType.WaitingSignal,
        LiveTradingMessages.WaitingFlatNoPosition,
        candle.CloseTime);
    }
  }

  private void TryAddWeakBehaviorEvent(
    string key,
    StrategyBehaviorActionType actionType,
    string reasonSummary,
    DateTimeOffset occurredAt,
    string? side = null,
    StrategyBehaviorRiskState? riskState = null)
  {
    // Throttles repeats of one key to once per six closed candles. A stored count below zero means
    // no weak event has been recorded yet. For example, with the last emit at candle 10, candle 15
    // is suppressed (5 < 6) and candle 16 emits; a different key always emits at once.
    bool sameKey = string.Equals(_lastWeakBehaviorKey, key, StringComparison.Ordinal);
    bool enoughCandlesElapsed = _lastWeakBehaviorClosedCandleCount < 0L ||
      (_closedCandleCount - _lastWeakBehaviorClosedCandleCount) >= 6L;
    if (sameKey && !enoughCandlesElapsed)
    {
      return;
    }

    _lastWeakBehaviorKey = key;
    _lastWeakBehaviorClosedCandleCount = _closedCandleCount;
    AddBehaviorEvent(actionType, reasonSummary, occurredAt, side, riskState);
  }

  /// <summary>
  /// Passes an empty string when no protection kind is set.
  /// </summary>
  private string BuildProtectionPauseSummary()
  {
    return LiveTradingMessages.ProtectionPauseSummary(_protectionKind ?? string.Empty);
  }

  /// <summary>
  /// Checks the limits in a fixed order and returns the first one that matches, falling back to the
  /// generic message. The position check is strictly greater-than, unlike the loss and drawdown
  /// checks.
  /// </summary>
  private string BuildRiskBlockedSummary(Candle candle)
  {
    if (_riskProfile is null)
    {
      return LiveTradingMessages.RiskLimitReached;
    }

    RiskContext riskContext = BuildRiskContext(candle);
    if (_riskProfile.MaxDailyLossPercent > 0m &&
        riskContext.DailyLossPercent >= _riskProfile.MaxDailyLossPercent)
    {
      return LiveTradingMessages.DailyLossLimitReached;
    }

    if (_riskProfile.MaxDrawdownPercent > 0m &&
        riskContext.CurrentDrawdownPercent >= _riskProfile.MaxDrawdownPercent)
    {
      return LiveTradingMessages.MaxDrawdownReached;
    }

    if (_riskProfile.MaxPositions > 0 &&
        riskContext.PendingPositionCount > _riskProfile.MaxPositions)
    {
      return LiveTradingMessages.MaxPositionsReached;
    }

    if (_riskProfile.MaxConsecutiveLosses is > 0 &&
        _riskProfile.CooldownMinutes is > 0 &&
        _consecutiveLossPauseState.IsCoolingDownAt(candle.CloseTime))
    {
      return LiveTradingMessages.ConsecutiveLossesCooldownReached;
    }

    return LiveTradingMessages.RiskLimitReached;
  }

  /// <summary>
  /// A blank summary is dropped before the sequence counter moves, so sequence numbers advance only
  /// for stored events.
  /// </summary>
  private void AddBehaviorEvent(
    StrategyBehaviorActionType actionType,
    string reasonSummary,
    DateTimeOffset occurredAt,
    string? side = null,
    StrategyBehaviorRiskState? riskState = null,
    IReadOnlyDictionary<string, string>? extraData = null,
    string? tradeIdOverride = null,
    long? epochOverride = null)
  {
    if (string.IsNullOrWhiteSpace(reasonSummary))
    {
      return;
    }

    _behaviorEventSequence++;

    // An explicit epoch wins; otherwise the active trade's epoch is used only when it is positive,
    // and null is used otherwise.
    long? resolvedEpoch = epochOverride ??
      (_activeTradeEpoch > 0 ? _activeTradeEpoch : null);
    string? resolvedTradeId = tradeIdOverride ?? _activeTradeId;

    _recentBehaviorEvents.Add(new StrategyBehaviorEvent(
      occurredAt,
      BotId,
      Definition.Subscription.Symbol,
      actionType,
      side,
      reasonSummary.Trim(),
      riskState ?? ResolveBehaviorRiskState(),
      extraData,
      resolvedTradeId,
      resolvedEpoch,
      _behaviorEventSequence));

    // Keeps only the 50 newest behavior events.
    if (_recentBehaviorEvents.Count > 50)
    {
      _recentBehaviorEvents.RemoveRange(0, _recentBehaviorEvents.Count - 50);
    }
  }

  /// <summary>
  /// Danger applies in error or protection, at three or more consecutive losses, or at a max
  /// drawdown of 12% or more. Attention applies at two losses or a drawdown of 5% or more. For
  /// example, two losses with a 4% drawdown give Attention.
  /// </summary>
  private StrategyBehaviorRiskState ResolveBehaviorRiskState()
  {
    if (_state == LiveBotState.Error || _isTradeProtected)
    {
      return StrategyBehaviorRiskState.Danger;
    }

    int losses = _consecutiveLossPauseState.ConsecutiveLosses;
    if (losses >= 3 || _maxDrawdownRatio >= 0.12m)
    {
      return StrategyBehaviorRiskState.Danger;
    }

    if (losses >= 2 || _maxDrawdownRatio >= 0.05m)
    {
      return StrategyBehaviorRiskState.Attention;
    }

    return StrategyBehaviorRiskState.Normal;
  }

  private static string BuildFillMessage(LiveOrderExecution execution, string? reason)
  {
    string side = execution.Fill.Side == OrderSide.Buy ? "Buy" : "Sell";
    // Formats the price with up to eight decimals and no trailing zeros; the quantity uses the
    // default decimal formatting.
    string price = execution.Fill.Price.ToString("0.########");
    if (string.IsNullOrWhiteSpace(reason))
    {
      return LiveTradingMessages.FillExecuted(side, $"{execution.Fill.Quantity}", price, execution.ExecutionMode);
    }

    return LiveTradingMessages.FillExecutedWithReason(side, $"{execution.Fill.Quantity}", price, execution.ExecutionMode, reason);
  }

  /// <summary>
  /// Uses the broker's message when one is present; otherwise it builds a rejection message from
  /// the requested quantity rather than the filled one.
  /// </summary>
  private static string BuildOrderStatusMessage(
    string localOrderId,
    LiveOrderExecution execution,
    decimal requestedQuantity)
  {
    if (!string.IsNullOrWhiteSpace(execution.Message))
    {
      return LiveTradingMessages.OrderStatusDetailWithBrokerMessage(
        localOrderId,
        execution.Status,
        $"{execution.FilledQuantity:0.########}",
        execution.ExecutionMode,
        execution.Message);
    }

    string side = execution.Fill.Side == OrderSide.Buy ? "Buy" : "Sell";
    return LiveTradingMessages.OrderRejected(
      side,
      $"{requestedQuantity:0.########}",
      execution.Status,
      execution.ExecutionMode);
  }

  private void ApplyOrderStatusUpdate(int index, LiveOrderSnapshot previous, LiveOrderStatusResult status)
  {
    // Any side text other than "Buy" (matched case-insensitively) is treated as Sell.
    OrderSide side = string.Equals(previous.Side, nameof(OrderSide.Buy), StringComparison.OrdinalIgnoreCase)
      ? OrderSide.Buy
      : OrderSide.Sell;

    bool wasTerminal = IsTerminalOrderStatus(status.Status);
    bool isRegression = IsTerminalOrderStatus(previous.Status) && !wasTerminal;
    bool hasNewFill = status.FilledQuantity > previous.FilledQuantity;

    // When the old status was terminal and the new one is not, the old status is kept unless more
    // quantity has been filled. A late non-terminal report without a new fill therefore cannot
    // reopen a finished order.
    string acceptedStatus = isRegression && !hasNewFill ? previous.Status : status.Status;

    // Takes the new average price only when it is positive and the filled quantity grew; otherwise
    // the previous average price stays.
    decimal acceptedAveragePrice = status.AveragePrice > 0m && status.FilledQuantity > previous.FilledQuantity
      ? status.AveragePrice
      : previous.AveragePrice;

    LiveOrderSnapshot merged = new(
      previous.LocalOrderId,
      previous.ClientOrderId,
      previous.ExecutionMode,
      previous.Side,
      previous.RequestedQuantity,
      status.FilledQuantity,
      acceptedAveragePrice,
      status.Fee,
      acceptedStatus,
      status.BrokerOrderId ?? previous.BrokerOrderId,
      status.Message ?? previous.Message,
      previous.RequestedAt,
      status.UpdatedAt,
      previous.Reason,
      status.OriginalClientOrderId ?? previous.OriginalClientOrderId,
      previous.Intent);

    _recentOrders[index] = merged;

    // Sends the fill to the idempotent applier with the accepted status but the raw average price
    // from the report.
    ApplyOrderFillIdempotently(
      previous.LocalOrderId,
      status.BrokerOrderId ?? previous.BrokerOrderId,
      acceptedStatus,
      status.FilledQuantity,
      status.AveragePrice,
      status.Fee,
      side,
      status.UpdatedAt,
      previous.Reason,
      status.ExecutionMode);

    // Logs an event only when the merge changed something visible, so repeated identical reports
    // produce no log entries.
    bool statusChanged = !string.Equals(previous.Status, merged.Status, StringComparison.OrdinalIgnoreCase);
    bool fillChanged = previous.FilledQuantity != merged.FilledQuantity;
    bool averagePriceChanged = previous.AveragePrice != merged.AveragePrice;
    if (statusChanged || fillChanged || averagePriceChanged)
    {
      string message = string.IsNullOrWhiteSpace(merged.Message)
        ? LiveTradingMessages.OrderStatusDetail(
          merged.LocalOrderId,
          merged.Status,
          $"{merged.FilledQuantity:0.########}",
          merged.ExecutionMode)
        : LiveTradingMessages.OrderStatusDetailWithBrokerMessage(
          merged.LocalOrderId,
          merged.Status,
          $"{merged.FilledQuantity:0.########}",
          merged.ExecutionMode,
          merged.Message);
      AddEvent(
        "order_update",
        message,
        merged.UpdatedAt,
        signalType: null,
        price: merged.AveragePrice > 0m ? merged.AveragePrice : _lastClosedCandle?.Close,
        localOrderId: merged.LocalOrderId,
        brokerOrderId: merged.BrokerOrderId,
        clientOrderId: merged.LocalOrderId,
        previousStatus: previous.Status,
        newStatus: merged.Status);
    }
  }

  private void ApplyOrderStatusUpdate(LiveOrderUpdate update, string symbol, bool isExternalWebSocketSource)
  {
    // Only updates from the external websocket source are processed; every other call returns at
    // once.
    if (!isExternalWebSocketSource)
    {
      return;
    }

    // An order this bot does not own is logged with the "not_owned" trigger and not merged.
    if (!IsOrderOwnedByThisBot(update.ClientOrderId, update.BrokerOrderId))
    {
      AddEvent(
        "external_order_status_not_owned",
        $"External order status update rejected: not owned by bot {BotId}.",
        update.Timestamp,
        signalType: null,
        price: update.AveragePrice,
        localOrderId: update.ClientOrderId,
        brokerOrderId: update.BrokerOrderId,
        clientOrderId: null,
        previousStatus: null,
        newStatus: null,
        triggerReason: "not_owned");
      return;
    }

    // An update whose local id cannot be resolved, or that matches no recent order, is dropped
    // without an event.
    string localOrderId = ResolveLocalOrderIdForExternalUpdate(update);
    if (string.IsNullOrWhiteSpace(localOrderId))
    {
      return;
    }

    int index = _recentOrders.FindIndex(o => string.Equals(o.LocalOrderId, localOrderId, StringComparison.OrdinalIgnoreCase));
    if (index < 0)
    {
      return;
    }

    LiveOrderSnapshot previous = _recentOrders[index];
    // Builds the status with a null message so that the merge keeps the previous message, and a
    // missing fee becomes 0.
    LiveOrderStatusResult status = new(
      _orderExecutor.ExecutionMode,
      previous.LocalOrderId,
      NormalizeExternalStatus(update.Status),
      update.BrokerOrderId ?? previous.BrokerOrderId,
      null,
      update.FilledQuantity,
      update.AveragePrice,
      update.Fee ?? 0m,
      update.Timestamp);
    ApplyOrderStatusUpdate(index, previous, status);
  }

  /// <summary>
  /// Looks up the idempotency state first through the broker-id mapping and then by local id. A
  /// broker id is bound to an existing entry only when that entry has none yet and the broker id is
  /// not already mapped to another order.
  /// </summary>
  private OrderIdempotencyState GetOrCreateIdempotency(string localOrderId, string? brokerOrderId)
  {
    if (!string.IsNullOrWhiteSpace(brokerOrderId) &&
        _brokerIdToLocalId.TryGetValue(brokerOrderId, out string? mappedLocalId) &&
        _idempotencyCache.TryGetValue(mappedLocalId, out OrderIdempotencyState? byBrokerId))
    {
      return byBrokerId;
    }

    if (_idempotencyCache.TryGetValue(localOrderId, out OrderIdempotencyState? existing))
    {
      if (!string.IsNullOrWhiteSpace(brokerOrderId) &&
          existing.BrokerOrderId is null &&
          !_brokerIdToLocalId.ContainsKey(brokerOrderId))
      {
        existing.BrokerOrderId = brokerOrderId;
        _brokerIdToLocalId[brokerOrderId] = localOrderId;
      }

      return existing;
    }

    // A new entry takes both its created and updated times from the injected time provider.
    DateTimeOffset now = _timeProvider.UtcNow;
    OrderIdempotencyState state = new()
    {
      LocalOrderId = localOrderId,
      BrokerOrderId = brokerOrderId,
      CreatedAt = now,
      UpdatedAt = now
    };
    _idempotencyCache[localOrderId] = state;
    if (!string.IsNullOrWhiteSpace(brokerOrderId))
    {
      _brokerIdToLocalId[brokerOrderId] = localOrderId;
    }

    return state;
  }

  /// <summary>
  /// Fills in a missing cumulative cost as quantity times average price. For example, 0.5 filled at
  /// 20000 gives 10000. A cost that is already nonzero is left as it is.
  /// </summary>
  private static void BackfillCumulativeCost(OrderIdempotencyState state)
  {
    if (state.AppliedCumulativeCost == 0m &&
        state.AppliedFillQuantity > 0m &&
        state.AppliedAveragePrice > 0m)
    {
      state.AppliedCumulativeCost = state.AppliedFillQuantity * state.AppliedAveragePrice;
    }
  }
}
