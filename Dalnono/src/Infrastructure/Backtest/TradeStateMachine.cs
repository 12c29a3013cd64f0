/*
 * Simulates a backtest's trades candle by candle, with at most one open position per symbol and at
 * most MaxTradeCount positions open across symbols at once. Each call to ProcessCandle or
 * ProcessSignal first tries to close the symbol's open position, checking the position manager's
 * protection, then the settings' trailing stop, then an opposing signal; with no position open it
 * tries to open one. Signals are first turned into AnalyzeItem values. Opening asks the position
 * manager for stop and target levels and the sizer for a stake, and closing hands the stake plus
 * net profit back to the sizer. Prices carry slippage and fees, each open and close is queued as a
 * TradeEvent, and a count of consecutive losses feeds the sizer's martingale sizing.
 */
using System.Collections.Concurrent;
using System.Linq;
using Dalnono.Application.Backtest.Abstractions;
using Dalnono.Domain.Backtest;
using Dalnono.Domain.Backtest.Enums;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Signals;
using Dalnono.Domain.Trading;
using Microsoft.Extensions.Logging;

namespace Dalnono.Infrastructure.Backtest;

public sealed class TradeStateMachine
{
    private readonly BacktestStrategySettings _settings;
    private readonly IBacktestPositionSizer _fundManagement;
    private readonly IPositionManager _positionManager;
    private readonly PositionProtectionSettings _positionProtectionSettings;
    private readonly ILogger<TradeStateMachine> _logger;
    /// <summary>
    /// Open positions keyed by symbol, so each symbol holds at most one; the number of entries is
    /// what MaxTradeCount limits.
    /// </summary>
    private readonly ConcurrentDictionary<string, OpenPosition> _activePositions = new();
    /// <summary>
    /// Highest leveraged profit percentage seen per symbol since entry. It is reset to zero on open
    /// and removed on close, and the settings' trailing stop measures retracement from it.
    /// </summary>
    private readonly ConcurrentDictionary<string, decimal> _maxProfitPercentages = new();
    /// <summary>
    /// Open and close events in the order they happened, exposed through Events.
    /// </summary>
    private readonly ConcurrentQueue<TradeEvent> _events = new();
    private readonly Action<BackTestTradeResult>? _onTradeCompleted;
    private readonly BacktestEngineExecutionScope _scope;
    /// <summary>
    /// Consecutive losing trades under the Martin bet type, passed to the sizer on each entry; any
    /// trade that does not lose resets it.
    /// </summary>
    private int _continuousFailedCount;

    public TradeStateMachine(
        BacktestStrategySettings settings,
        IBacktestPositionSizer fundManagement,
        IPositionManager positionManager,
        PositionProtectionSettings positionProtectionSettings,
        ILogger<TradeStateMachine> logger,
        Action<BackTestTradeResult>? onTradeCompleted = null,
        BacktestEngineExecutionScope scope = default)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _fundManagement = fundManagement ?? throw new ArgumentNullException(nameof(fundManagement));
        _positionManager = positionManager ?? throw new ArgumentNullException(nameof(positionManager));
        // Protection settings are kept in their normalized form and reused for every entry.
        _positionProtectionSettings = positionProtectionSettings?.Normalize();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _onTradeCompleted = onTradeCompleted;
        _scope = scope;
    }

    /// <summary>
    /// Counts positions currently open across all symbols, not completed trades.
    /// </summary>
    public int TradingCount => _activePositions.Count;
    public IReadOnlyCollection<TradeEvent> Events => _events;

    public bool HasActivePosition(string symbol) => _activePositions.ContainsKey(symbol);

    /// <summary>
    /// Judges the item alone. It ignores the trade cap, any position already open and the
    /// protection check, so an actual open can still be refused.
    /// </summary>
    public bool WouldOpenPosition(AnalyzeItem analyzeItem) =>
        CanOpenLong(analyzeItem) || CanOpenShort(analyzeItem);

    /// <summary>
    /// Only the two open types count; close signals never start a position here.
    /// </summary>
    public bool WouldOpenPosition(Signal signal) =>
        signal.Type is SignalType.OpenLong or SignalType.OpenShort;

    /// <summary>
    /// With a position open, only an exit is tried, and a new entry may follow only after a signal
    /// exit; with none open, an entry is tried if the cap allows. Only closed trades are returned,
    /// so null means either that nothing happened or that a position was opened.
    /// </summary>
    public BackTestTradeResult? ProcessCandle(
        string symbol,
        Candle candle,
        AnalyzeItem analyzeItem,
        int index,
        IReadOnlyList<Candle> candles,
        decimal? atr = null,
        bool allowReversalEntry = true,
        Func<Candle, bool>? canEnterAfterExit = null)
    {
        try
        {
            if (_activePositions.TryGetValue(symbol, out var position))
            {
                var exitResult = TryExitPosition(symbol, position, candle, analyzeItem, index, candles);
                // A reversal needs all of these: the caller allows it, the exit came from an
                // opposing signal rather than a stop, target or trailing stop, the optional gate
                // accepts this candle, and there is room under the cap, which the just-closed
                // position has already freed.
                if (
                    allowReversalEntry &&
                    exitResult is not null &&
                    exitResult.CloseTradeReason == CloseTradeReason.ExitSignal &&
                    (canEnterAfterExit?.Invoke(candle) ?? true) &&
                    TradingCount < _settings.MaxTradeCount)
                {
                    TryOpenPosition(symbol, candle, analyzeItem, index, candles, atr);
                }

                return exitResult;
            }

            // At or above the cap, no entry is attempted for a symbol that has no position.
            if (TradingCount >= _settings.MaxTradeCount)
                return null;

            TryOpenPosition(symbol, candle, analyzeItem, index, candles, atr);
            return null;
        }
        catch (Exception ex)
        {
            // The error is logged with symbol and index, then rethrown unchanged so the run still
            // fails.
            _logger.LogError(ex, "Error processing candle. Symbol={Symbol}, Index={Index}", symbol, index);
            throw;
        }
    }

    private void TryOpenPosition(
        string symbol,
        Candle candle,
        AnalyzeItem analyzeItem,
        int index,
        IReadOnlyList<Candle> candles,
        decimal? atr)
    {
        // Long is checked first, so an item that permits both directions with LongAndShort advice
        // opens long.
        if (CanOpenLong(analyzeItem))
        {
            OpenPosition(symbol, candle, analyzeItem, TradeDirection.Long, index, candles, atr);
            return;
        }

        if (CanOpenShort(analyzeItem))
        {
            OpenPosition(symbol, candle, analyzeItem, TradeDirection.Short, index, candles, atr);
        }
    }

    public BackTestTradeResult? ProcessSignal(
        string symbol,
        Candle candle,
        Signal signal,
        int index,
        IReadOnlyList<Candle> candles,
        decimal? atr = null,
        bool allowReversalEntry = true,
        Func<Candle, bool>? canEnterAfterExit = null) =>
        ProcessCandle(symbol, candle, MapSignalToAnalyzeItem(signal), index, candles, atr, allowReversalEntry, canEnterAfterExit);

    /// <summary>
    /// True only when a position is open and the signal asks for the opposite direction; a
    /// same-direction signal or a close signal gives false.
    /// </summary>
    public bool WouldReversePosition(string symbol, Signal signal)
    {
        if (!_activePositions.TryGetValue(symbol, out var position))
            return false;

        return (position.Direction == TradeDirection.Long && signal.Type == SignalType.OpenShort)
               || (position.Direction == TradeDirection.Short && signal.Type == SignalType.OpenLong);
    }

    /// <summary>
    /// Builds a strategy-facing Position by applying one synthetic fill at the entry price to an
    /// empty position. With no open position, the empty position is returned under the market name
    /// backtest.
    /// </summary>
    public Position GetStrategyPositionSnapshot(string symbol)
    {
        if (!_activePositions.TryGetValue(symbol, out var position))
            return new Position("backtest", symbol, 0m, 0m);

        var market = position.EntryCandle.Market ?? "backtest";
        var snapshot = new Position(market, symbol, 0m, 0m);
        // Quantity includes leverage, as in CalculateQuantity, and is floored at 0.00000001 so the
        // fill is never zero; a non-positive entry rate falls back to a quantity of 1.
        var quantity = position.EntryRate <= 0m
            ? 1m
            : Math.Max(0.00000001m, CalculateQuantity(position.EntryAmount, position.EntryRate));
        var side = position.Direction == TradeDirection.Long ? OrderSide.Buy : OrderSide.Sell;

        return snapshot.ApplyFill(new Fill
        {
            Market = market,
            Symbol = symbol,
            Side = side,
            Quantity = quantity,
            Price = position.EntryRate,
            Timestamp = position.EntryCandle.CloseTime
        });
    }

    /// <summary>
    /// Closes at this candle's close with exit slippage and both fees, whatever the protection or
    /// signal state. The result is tagged ExitSignal and carries the given reason, or a default
    /// text, as its close info.
    /// </summary>
    public BackTestTradeResult? ForceClosePosition(string symbol, Candle candle, string? reason = null)
    {
        if (!_activePositions.TryGetValue(symbol, out var position))
            return null;

        var closeInfos = new List<string>
        {
            string.IsNullOrWhiteSpace(reason) ? "Force close on final candle" : reason
        };

        var openRate = position.EntryRate;
        var quantity = CalculateQuantity(position.EntryAmount, openRate);
        var closeRate = ApplySlippage(candle.Close, position.Direction, isEntry: false);
        var grossProfit = position.Direction == TradeDirection.Long
            ? (closeRate - openRate) * quantity
            : (openRate - closeRate) * quantity;
        var closeFee = CalculateFee(quantity, closeRate);
        var fees = position.EntryFee + closeFee;
        var profit = grossProfit - fees;
        // Net profit over the stake, as a percentage: a stake of 100 and a profit of 5 give 5.
        var currentProfitPercentage = position.EntryAmount == 0m
            ? 0m
            : (profit / position.EntryAmount) * 100m;

        var result = BuildTradeResult(
            symbol,
            position,
            candle,
            closeRate,
            quantity,
            fees,
            profit,
            currentProfitPercentage,
            CloseTradeReason.ExitSignal,
            closeInfos);

        FinalizePosition(symbol, position, result);
        return result;
    }

    private void OpenPosition(
        string symbol,
        Candle candle,
        AnalyzeItem analyzeItem,
        TradeDirection direction,
        int index,
        IReadOnlyList<Candle> candles,
        decimal? atr)
    {
        // Entry slippage is applied before protection is built, so stop and target levels rest on
        // the filled price, not the raw close.
        var openRate = ApplySlippage(candle.Close, direction, isEntry: true);
        var protectionCreation = _positionManager.CreateProtection(
            openRate,
            direction == TradeDirection.Long,
            _positionProtectionSettings,
            candles,
            index,
            atr,
            candle.CloseTime);
        // A denied protection blocks the entry entirely: no stake is requested and no event is
        // queued.
        if (!protectionCreation.ShouldOpen)
        {
            _logger.LogInformation(
                "[PositionProtection] Entry blocked. Symbol={Symbol}, Direction={Direction}, Reason={Reason}, CandleTime={CandleTime}",
                symbol,
                direction,
                protectionCreation.DenyReason,
                candle.CloseTime);
            return;
        }
        var protection = protectionCreation.Protection;
        var tradeId = Ulid.NewUlid();
        // The sizer is told the candle time before the stake is requested.
        _fundManagement.NotifyCandleCloseTime(candle.CloseTime);
        // The multiplier is 1 for fixed betting and MartingaleNumber otherwise; the loss streak
        // lets the sizer scale the stake after losses.
        var stakeAmount = _fundManagement.BeginTradeAndGetBetMoney(
            tradeId,
            CalculateMartingaleMultiplier(),
            _continuousFailedCount);
        // A zero or negative stake skips the entry without logging.
        if (stakeAmount <= 0m)
            return;

        // Example: stake 100, leverage 5 and open rate 50 give quantity 10; with fee rate 0.001
        // the entry fee is 10 × 50 × 0.001 = 0.5, charged on the leveraged notional.
        var quantity = CalculateQuantity(stakeAmount, openRate);
        var entryFee = CalculateFee(quantity, openRate);

        var openPosition = new OpenPosition
        {
            Id = tradeId,
            EntryCandle = candle,
            EntryRate = openRate,
            EntryFee = entryFee,
            EntryAmount = stakeAmount,
            EntryInfos = analyzeItem.OpenInfos.ToList(),
            Direction = direction,
            Protection = protection,
            EntryCandleIndex = index
        };

        // Assignment replaces any entry for the symbol; callers reach here only when none is open
        // or the previous one has just been removed.
        _activePositions[symbol] = openPosition;
        // The peak starts at zero and is only ever raised, so a trade that only loses keeps a peak
        // of zero.
        _maxProfitPercentages[symbol] = 0m;
        if (openPosition.Protection is not null)
        {
            // The stop description prefers the ATR form, then the structure form, and shows a dash
            // when neither applies.
            _logger.LogInformation(
                "[PositionProtection] Initialized. Symbol={Symbol}, Direction={Direction}, Entry={EntryPrice}, StopLoss={StopLossPrice}, AtrStopLoss={AtrStopLoss}, TakeProfit={TakeProfitPrice}, TimeStop={TimeStop}",
                symbol,
                direction,
                openRate,
                openPosition.Protection.StopLossPrice,
                openPosition.Protection.IsAtrStopLoss
                    ? $"{openPosition.Protection.AtrStopLossPeriod}x{openPosition.Protection.AtrStopLossMultiplier}"
                    : openPosition.Protection.IsStructureStopLoss
                        ? $"Structure{(openPosition.Protection.IsTrailingStructureStopLoss ? "Trail" : string.Empty)} {openPosition.Protection.StructureLeftBars}/{openPosition.Protection.StructureRightBars} {openPosition.Protection.StructureBufferPercent}%"
                    : "-",
                openPosition.Protection.TakeProfitPrice,
                openPosition.Protection.TimeStopMinutes.HasValue
                    ? $"{openPosition.Protection.TimeStopMinutes.Value}m"
                    : "-");
        }

        _events.Enqueue(new TradeEvent
        {
            Id = Ulid.NewUlid(),
            Symbol = symbol,
            Price = openRate,
            Time = candle.CloseTime,
            EventType = direction == TradeDirection.Long ? TradeEventType.OpenLong : TradeEventType.OpenShort,
            Direction = direction,
            Candle = candle
        });
    }

    private BackTestTradeResult? TryExitPosition(
        string symbol,
        OpenPosition position,
        Candle candle,
        AnalyzeItem analyzeItem,
        int index,
        IReadOnlyList<Candle> candles)
    {
        // The direction sign makes the percentages positive for gains in either direction.
        var directionSign = position.Direction == TradeDirection.Long ? 1 : -1;
        var openPrice = position.EntryRate;
        var quantity = CalculateQuantity(position.EntryAmount, openPrice);
        // Leveraged percentages from the candle's close, low and high: a long opened at 100, with
        // a close of 102 and leverage 3, shows 6.
        var profitPercentages = CalculateProfitPercentages(directionSign, openPrice, candle, _settings.Leverage);
        var currentProfitPercentage = profitPercentages.CloseProfitPercentage;
        // The peak is updated before any exit check, so this candle's extreme already counts
        // toward the trailing stop.
        UpdateMaxProfitPercentage(symbol, profitPercentages);

        CloseTradeReason? closeReason = null;
        decimal? closePrice = null;

        // Bars held is the distance in candle indexes from entry, or null when the entry index is
        // unknown.
        var evaluation = _positionManager.Evaluate(
            candle,
            position.Direction == TradeDirection.Long,
            position.Protection,
            candles,
            index,
            position.EntryCandleIndex.HasValue ? index - position.EntryCandleIndex.Value : null);
        // An updated protection, such as a moved stop, is stored even when the position stays
        // open, so the next candle is judged against it.
        if (evaluation.UpdatedProtection is not null)
        {
            position.Protection = evaluation.UpdatedProtection;
        }

        // Exit priority is protection, then the settings' trailing stop, then an opposing signal;
        // only the first match applies.
        if (evaluation.ShouldClose)
        {
            // The reason text is matched without regard to case; any reason other than TakeProfit,
            // TrailingStop or TimeStop is recorded as StopLoss.
            closeReason = string.Equals(evaluation.CloseReason, "TakeProfit", StringComparison.OrdinalIgnoreCase)
                ? CloseTradeReason.TakeProfit
                : string.Equals(evaluation.CloseReason, "TrailingStop", StringComparison.OrdinalIgnoreCase)
                    ? CloseTradeReason.TrailingStopLoss
                    : string.Equals(evaluation.CloseReason, "TimeStop", StringComparison.OrdinalIgnoreCase)
                        ? CloseTradeReason.TimeStopLoss
                        : CloseTradeReason.StopLoss;
            // A protection exit fills at its trigger price when one is given, otherwise at the
            // close.
            closePrice = evaluation.TriggerPrice ?? candle.Close;
            _logger.LogInformation(
                "[PositionProtection] Triggered. Symbol={Symbol}, Reason={Reason}, TriggerPrice={TriggerPrice}, CandleTime={CandleTime}",
                symbol,
                evaluation.CloseReason,
                closePrice,
                candle.CloseTime);
        }
        else if (NeedTrailingStop(symbol, currentProfitPercentage))
        {
            // The settings' trailing stop leaves the price unset, so it fills at the candle close.
            closeReason = CloseTradeReason.TrailingStopLoss;
        }
        else if (CanExitBySignal(analyzeItem, position.Direction))
        {
            closeReason = CloseTradeReason.ExitSignal;
            closePrice = candle.Close;
        }

        // With no exit reason the position stays open and nothing is returned.
        if (closeReason is null)
            return null;

        var basePrice = closePrice ?? candle.Close;
        // Exit slippage works against the trade: a long sells below the base price and a short
        // buys above it.
        var closeRate = ApplySlippage(basePrice, position.Direction, isEntry: false);
        var grossProfit = position.Direction == TradeDirection.Long
            ? (closeRate - openPrice) * quantity
            : (openPrice - closeRate) * quantity;
        var closeFee = CalculateFee(quantity, closeRate);
        var fees = position.EntryFee + closeFee;
        var profit = grossProfit - fees;
        // Replaces the leveraged mark-to-market percentage with net profit over stake, matching
        // ForceClosePosition.
        currentProfitPercentage = position.EntryAmount == 0m
            ? 0m
            : (profit / position.EntryAmount) * 100m;

        var result = BuildTradeResult(
            symbol,
            position,
            candle,
            closeRate,
            quantity,
            fees,
            profit,
            currentProfitPercentage,
            closeReason.Value,
            analyzeItem.CloseInfos);

        FinalizePosition(symbol, position, result);
        return result;
    }

    /// <summary>
    /// Shared close path. It settles funds with the sizer, drops the per-symbol state, updates the
    /// loss streak, notifies the callback and queues the close event, in that order.
    /// </summary>
    private void FinalizePosition(string symbol, OpenPosition position, BackTestTradeResult result)
    {
        _fundManagement.NotifyCandleCloseTime(result.EndDate);
        // The sizer receives the stake plus net profit, which is less than the stake after a loss.
        _fundManagement.EndTradeAndUpdateBalance(position.Id, result.StakeAmount + result.Profit);
        _activePositions.TryRemove(symbol, out _);
        _maxProfitPercentages.TryRemove(symbol, out _);
        UpdateContinuousFailedCount(result.Profit);
        _onTradeCompleted?.Invoke(result);
        // The event percentage is multiplied by 100 because the result's ProfitPercentage is a
        // fraction.
        _events.Enqueue(new TradeEvent
        {
            Id = Ulid.NewUlid(),
            Symbol = symbol,
            Price = result.CloseRate,
            Time = result.EndDate,
            EventType = MapToEventType(result.CloseTradeReason),
            Direction = result.TradeDirection,
            Profit = result.Profit,
            ProfitPercentage = result.ProfitPercentage * 100m,
            Candle = new Candle { Close = result.CloseRate, CloseTime = result.EndDate }
        });
    }

    /// <summary>
    /// The capital figure is read from the sizer here, before FinalizePosition returns the proceeds
    /// to it.
    /// </summary>
    private BackTestTradeResult BuildTradeResult(
        string symbol,
        OpenPosition position,
        Candle closeCandle,
        decimal closeRate,
        decimal quantity,
        decimal fees,
        decimal profit,
        decimal currentProfitPercentage,
        CloseTradeReason closeReason,
        List<string>? closeInfos)
    {
        // ProfitPercentage is a fraction of the leveraged notional: stake 100 at leverage 5 with
        // profit 10 gives 10 / 500 = 0.02. Duration is the whole minutes between entry and exit
        // close times, with any fraction dropped.
        return new BackTestTradeResult
        {
            Symbol = symbol,
            Quantity = quantity,
            OpenRate = position.EntryRate,
            CloseRate = closeRate,
            StakeAmount = position.EntryAmount,
            CapitalWhenCloseTrade = _fundManagement.GetBalance() + profit,
            Fees = fees,
            Profit = profit,
            ProfitPercentage = quantity <= 0m || position.EntryRate <= 0m
                ? 0m
                : profit / (quantity * position.EntryRate),
            ProfitPercentageRelativeToTotal = _settings.InitialCapital == 0m
                ? 0m
                : profit / _settings.InitialCapital,
            Duration = (int)(closeCandle.CloseTime - position.EntryCandle.CloseTime).TotalMinutes,
            BeginDate = position.EntryCandle.CloseTime,
            EndDate = closeCandle.CloseTime,
            Leverage = _settings.Leverage,
            TradeDirection = position.Direction,
            CloseTradeReason = closeReason,
            OpenInfos = position.EntryInfos.ToList(),
            CloseInfos = closeInfos?.ToList() ?? []
        };
    }

    /// <summary>
    /// All three values use the entry price as their base; for a short, the low gives the highest
    /// value.
    /// </summary>
    private static (decimal CloseProfitPercentage, decimal LowProfitPercentage, decimal HighProfitPercentage) CalculateProfitPercentages(
        int directionSign,
        decimal openPrice,
        Candle closeCandle,
        int leverage)
    {
        return (
            directionSign * (closeCandle.Close - openPrice) / openPrice * 100m * leverage,
            directionSign * (closeCandle.Low - openPrice) / openPrice * 100m * leverage,
            directionSign * (closeCandle.High - openPrice) / openPrice * 100m * leverage);
    }

    /// <summary>
    /// Keeps the best of the close, low and high figures, and only ever raises the stored peak,
    /// never lowers it.
    /// </summary>
    private void UpdateMaxProfitPercentage(
        string symbol,
        (decimal CloseProfitPercentage, decimal LowProfitPercentage, decimal HighProfitPercentage) profitPercentages)
    {
        var maxPercentage = Math.Max(
            profitPercentages.CloseProfitPercentage,
            Math.Max(profitPercentages.LowProfitPercentage, profitPercentages.HighProfitPercentage));

        if (_maxProfitPercentages.TryGetValue(symbol, out var currentMax))
        {
            if (maxPercentage > currentMax)
                _maxProfitPercentages[symbol] = maxPercentage;
        }
        else
        {
            _maxProfitPercentages[symbol] = maxPercentage;
        }
    }

    /// <summary>
    /// Both the permission flag and the advice must allow the direction; LongAndShort advice
    /// satisfies either side.
    /// </summary>
    private bool CanOpenLong(AnalyzeItem analyzeItem) =>
        analyzeItem.CanLong && analyzeItem.TradeAdvice is TradeAdvice.Long or TradeAdvice.LongAndShort;

    private bool CanOpenShort(AnalyzeItem analyzeItem) =>
        analyzeItem.CanShort && analyzeItem.TradeAdvice is TradeAdvice.Short or TradeAdvice.LongAndShort;

    /// <summary>
    /// Any advice pointing the other way, including LongAndShort, closes the position; the CanLong
    /// and CanShort flags are not consulted here.
    /// </summary>
    private static bool CanExitBySignal(AnalyzeItem analyzeItem, TradeDirection direction)
    {
        return direction == TradeDirection.Long
            ? analyzeItem.TradeAdvice is TradeAdvice.Short or TradeAdvice.LongAndShort
            : analyzeItem.TradeAdvice is TradeAdvice.Long or TradeAdvice.LongAndShort;
    }

    /// <summary>
    /// Fires once the peak exceeds the offset percentage and the drop from the peak, measured on a
    /// 100-based scale, exceeds the active percentage.
    /// </summary>
    private bool NeedTrailingStop(string symbol, decimal currentProfitPercentage)
    {
        if (!_settings.EnableTrailingStopLoss)
            return false;

        if (!_maxProfitPercentages.TryGetValue(symbol, out var maxPercentage))
            return false;

        if (maxPercentage <= _settings.TrailingStopOffsetPercentage)
            return false;

        // Example: a peak of 10 and a current value of 4 give 1 − 104/110 ≈ 0.0545; with an active
        // percentage of 5 the threshold is 0.05, so the stop fires.
        var retracementRatio = 1m - ((100m + currentProfitPercentage) / (100m + maxPercentage));
        return retracementRatio > (_settings.TrailingStopActivePercentage / 100m);
    }

    private double CalculateMartingaleMultiplier() =>
        _settings.BetType == BetStrategy.Fixed ? 1d : _settings.MartingaleNumber;

    /// <summary>
    /// Returns the leveraged quantity; leverage below 1 counts as 1, and a non-positive price gives
    /// zero.
    /// </summary>
    private decimal CalculateQuantity(decimal stakeAmount, decimal openPrice)
    {
        if (openPrice <= 0m)
            return 0m;

        return stakeAmount * Math.Max(1, _settings.Leverage) / openPrice;
    }

    /// <summary>
    /// Buys fill above the price and sells below it by the slippage rate, and negative rates count
    /// as zero. Example: rate 0.001 turns 100 into 100.1 for a long entry and 99.9 for its exit.
    /// </summary>
    private decimal ApplySlippage(decimal price, TradeDirection direction, bool isEntry)
    {
        var slippageRate = Math.Max(0m, _settings.SlippageRate);
        if (price <= 0m || slippageRate <= 0m)
            return price;

        // A long buys on entry, and a short buys on exit.
        var isBuyFill = direction == TradeDirection.Long ? isEntry : !isEntry;
        return isBuyFill
            ? price * (1m + slippageRate)
            : price * (1m - slippageRate);
    }

    /// <summary>
    /// The fee is the notional times the rate; any non-positive input gives zero.
    /// </summary>
    private decimal CalculateFee(decimal quantity, decimal price)
    {
        var feeRate = Math.Max(0m, _settings.FeeRate);
        if (quantity <= 0m || price <= 0m || feeRate <= 0m)
            return 0m;

        return quantity * price * feeRate;
    }

    /// <summary>
    /// Only losses under the Martin bet type raise the streak, capped at MaxFailedCount unless that
    /// is 0, which means no cap. A zero or positive result resets it, while a loss under another
    /// bet type leaves it unchanged.
    /// </summary>
    private void UpdateContinuousFailedCount(decimal currentProfit)
    {
        if (currentProfit < 0m && _settings.BetType == BetStrategy.Martin)
        {
            _continuousFailedCount++;
            if (_settings.MaxFailedCount != 0 && _continuousFailedCount > _settings.MaxFailedCount)
            {
                _continuousFailedCount = _settings.MaxFailedCount;
            }

            return;
        }

        if (currentProfit >= 0m)
        {
            _continuousFailedCount = 0;
        }
    }

    /// <summary>
    /// Time stops and signal exits both map to Close; only stop loss, take profit and trailing stop
    /// get their own event types.
    /// </summary>
    private static TradeEventType MapToEventType(CloseTradeReason reason) =>
        reason switch
        {
            CloseTradeReason.StopLoss => TradeEventType.Loss,
            CloseTradeReason.TakeProfit => TradeEventType.Win,
            CloseTradeReason.TrailingStopLoss => TradeEventType.TrailingStopLoss,
            CloseTradeReason.TimeStopLoss => TradeEventType.Close,
            _ => TradeEventType.Close
        };

    /// <summary>
    /// Turns a signal into the advice and permission flags the candle path expects; a blank reason
    /// falls back to the signal type's name.
    /// </summary>
    private static AnalyzeItem MapSignalToAnalyzeItem(Signal signal)
    {
        var reason = string.IsNullOrWhiteSpace(signal.Reason) ? signal.Type.ToString() : signal.Reason;

        // Close signals set the opposite advice so that CanExitBySignal fires, but they grant only
        // the permission of the direction being closed. CanOpenLong and CanOpenShort therefore
        // both fail and no reversal opens. Other types give None advice, which neither opens nor
        // closes.
        return signal.Type switch
        {
            SignalType.OpenLong => new AnalyzeItem
            {
                TradeAdvice = TradeAdvice.Long,
                CanLong = true,
                OpenInfos = new List<string> { reason }
            },
            SignalType.OpenShort => new AnalyzeItem
            {
                TradeAdvice = TradeAdvice.Short,
                CanShort = true,
                OpenInfos = new List<string> { reason }
            },
            SignalType.CloseLong => new AnalyzeItem
            {
                TradeAdvice = TradeAdvice.Short,
                CanLong = true,
                CloseInfos = new List<string> { reason }
            },
            SignalType.CloseShort => new AnalyzeItem
            {
                TradeAdvice = TradeAdvice.Long,
                CanShort = true,
                CloseInfos = new List<string> { reason }
            },
            _ => new AnalyzeItem { TradeAdvice = TradeAdvice.None }
        };
    }
}
