/*
 * Runs one backtest per symbol, turns each resulting trade into an entry fill and an exit fill,
 * and then replays every fill through a single account that shares one cash pool. RunAsync drives
 * the process. It validates the config, loads candles, runs the child engine per symbol and
 * collects the candidate fills. It then filters those fills by the trading window, hands them to
 * ProcessCandidateFills, and summarises the returned equity curve. The replay walks a sorted
 * timestamp grid. At each step it refreshes mark prices, settles exits, passes entries through the
 * risk coordinator and a cash check, and records an equity point, so fills a child run made can be
 * rejected at portfolio level.
 */
using Dalnono.Application.Backtest.Abstractions;
using Dalnono.Domain.Backtest;
using Dalnono.Domain.Backtest.Enums;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;

namespace Dalnono.Backtest.PortfolioBacktest;

/// <summary>
/// Runs a deterministic multi-symbol backtest that shares one cash pool across all symbols.
/// </summary>
public sealed class PortfolioBacktestEngine
{
    /// <summary>
    /// Supplies candles for all configured symbols in one call; the constructor rejects a null
    /// provider.
    /// </summary>
    private readonly IPortfolioCandleProvider _candleProvider;
    /// <summary>
    /// Runs the single-symbol simulation whose trades become candidate fills for the shared-account
    /// replay.
    /// </summary>
    private readonly IBacktestEngine _backtestEngine;

    /// <summary>
    /// Initializes a new instance of the PortfolioBacktestEngine class.
    /// </summary>
    /// <param name="candleProvider">The candle provider argument.</param>
    /// <param name="backtestEngine">The back test engine argument.</param>
    public PortfolioBacktestEngine(IPortfolioCandleProvider candleProvider, IBacktestEngine backtestEngine)
    {
        _candleProvider = candleProvider ?? throw new ArgumentNullException(nameof(candleProvider));
        _backtestEngine = backtestEngine;
    }

    /// <summary>
    /// Executes the requested action.
    /// </summary>
    /// <param name="config">The config argument.</param>
    /// <param name="cancellationToken">The cancellation token argument.</param>
    /// <returns>The requested async result.</returns>
    public async Task<PortfolioBacktestResult> RunAsync(PortfolioBacktestConfig config, CancellationToken cancellationToken)
    {
        // Validation runs before any candle request, so a bad config fails without touching the
        // provider.
        ArgumentNullException.ThrowIfNull(config);
        ValidateConfig(config);

        // The result is keyed by symbol. A symbol may be absent or map to an empty list, and the
        // loop below handles both cases.
        var candlesBySymbol = await _candleProvider.GetCandlesAsync(
            config.Symbols,
            config.Interval,
            config.StartTime,
            config.EndTime,
            cancellationToken);

        // These four lists collect output across all symbols. Trades, orders and events are filled
        // only by the replay, apart from the NoCandles events added in the loop.
        var trades = new List<TradeSummary>();
        var orders = new List<OrderSummary>();
        var events = new List<RuntimeEvent>();
        var candidateFills = new List<CandidateFill>();
        var childRiskProfile = PortfolioChildRiskProfile.Create(config.RiskProfile);
        // ToDictionary throws ArgumentException when config.Symbols contains the same symbol
        // twice, ignoring case.
        var states = config.Symbols.ToDictionary(
            symbol => symbol,
            symbol => new SymbolRuntimeState { Symbol = symbol },
            StringComparer.OrdinalIgnoreCase);

        foreach (var symbol in config.Symbols)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A symbol without candles is logged at the run start time and produces no fills, but
            // the rest of the portfolio still runs.
            if (!candlesBySymbol.TryGetValue(symbol, out var candles) || candles.Count == 0)
            {
                events.Add(new RuntimeEvent(config.StartTime, symbol, "NoCandles", "No candles returned for symbol."));
                continue;
            }

            // Throws on the first candle whose symbol or interval differs from the request,
            // aborting the whole run rather than skipping one symbol.
            ValidateCandles(symbol, config.Interval, candles);

            // When no explicit settings are given, each child run trades a fixed amount. It uses
            // FixedNotional if set, otherwise FixedQuantity times the first candle's open; for
            // example, quantity 2 at an open of 100 gives 200. ValidateConfig ensures at least one
            // of the two is positive.
            var runSettings = config.StrategySettings ?? new BacktestStrategySettings
            {
                CapitalManagementType = TradeAmountManagerType.FIXED,
                FixedAmount = config.PositionSizing.FixedNotional ?? config.PositionSizing.FixedQuantity * candles[0].Open,
                InitialCapital = config.InitialCash,
                FeeRate = config.Execution.FeeRate,
                SlippageRate = config.Execution.SlippageRate,
                MaxTradeCount = int.MaxValue
            };
            // A configured pipeline takes precedence over the template and parameters. Parameters
            // are copied into a case-insensitive dictionary, and both branches share the same ATR
            // series, risk profile, protection, filter and window arguments.
            var result = config.StrategyPipeline is null
                ? await _backtestEngine.RunAsync(
                    symbol,
                    candles,
                    config.Strategy.TemplateId,
                    config.Strategy.Parameters is null
                        ? null
                        : config.Strategy.Parameters.ToDictionary(
                            kv => kv.Key,
                            kv => kv.Value,
                            StringComparer.OrdinalIgnoreCase),
                    runSettings,
                    BuildAtrValues(candles, config.PositionProtection),
                    childRiskProfile,
                    config.PositionProtection,
                    config.TradeFilter ?? TradeFilterOptions.Default,
                    null,
                    CancellationToken.None,
                    config.TradeStartTime,
                    config.ActiveIntervals,
                    BacktestEngineExecutionScope.CandlesProvidedTrade)
                : await _backtestEngine.RunAsync(
                    symbol,
                    candles,
                    config.StrategyPipeline,
                    runSettings,
                    BuildAtrValues(candles, config.PositionProtection),
                    childRiskProfile,
                    config.PositionProtection,
                    config.TradeFilter ?? TradeFilterOptions.Default,
                    null,
                    CancellationToken.None,
                    config.TradeStartTime,
                    config.ActiveIntervals,
                    BacktestEngineExecutionScope.CandlesProvidedTrade);

            // Each per-symbol engine run owns its own private cash/equity simulation.
            // That isolated result is useful evidence, but it cannot be added or
            // subtracted across symbols without creating one aggregate notional bankroll.
            // Keep the child result attached as DTO evidence and let the portfolio
            // accounting below reconstruct one shared bankroll using allocated quantity.
            foreach (var trade in result.Trades)
            {
                // A long trade opens with a buy and closes with a sell; a short trade uses the
                // reverse sides.
                var closeSide = trade.TradeDirection == TradeDirection.LONG ? OrderSide.Sell : OrderSide.Buy;
                var openSide = trade.TradeDirection == TradeDirection.LONG ? OrderSide.Buy : OrderSide.Sell;
                var market = candles[0].Market;
                // The child trade reports one combined fee, which is split evenly between the
                // entry and exit legs; for example, 4 in fees becomes 2 on each fill.
                var halfFee = trade.Fees / 2m;
                candidateFills.Add(new CandidateFill(
                    symbol,
                    new Fill
                    {
                        Market = market,
                        Symbol = symbol,
                        Side = openSide,
                        Quantity = trade.Quantity,
                        Price = trade.OpenRate,
                        Fee = halfFee,
                        Timestamp = trade.BeginDate,
                    },
                    PortfolioCandidateFillKind.Entry,
                    trade.TradeDirection,
                    null));
                // The exit fill carries the child's close reason as text, which later becomes the
                // portfolio trade's close reason.
                candidateFills.Add(new CandidateFill(
                    symbol,
                    new Fill
                    {
                        Market = market,
                        Symbol = symbol,
                        Side = closeSide,
                        Quantity = trade.Quantity,
                        Price = trade.CloseRate,
                        Fee = halfFee,
                        Timestamp = trade.EndDate,
                    },
                    PortfolioCandidateFillKind.Exit,
                    trade.TradeDirection,
                    trade.CloseTradeReason.ToString()));
            }

            states[symbol].CurrentPosition = null;
        }

        // The trading window is applied to both legs independently, so an entry can pass while its
        // exit is filtered out, or the reverse.
        var filteredFills = FilterByTradingWindow(candidateFills, config.TradeStartTime, config.ActiveIntervals);
        // The replay fills trades, orders and events, returns the final account, and outputs the
        // equity curve and risk report used by the summary below.
        var account = ProcessCandidateFills(config, candlesBySymbol, filteredFills, trades, orders, events, out var equityCurve, out var riskReport);
        // OrderBy is stable, so trades that open at the same time and on the same symbol keep the
        // order in which the replay closed them.
        var orderedTrades = trades
            .OrderBy(item => item.OpenedAt)
            .ThenBy(item => item.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        /*
         * Aggregate closed-trade metrics are computed after the candidate-fill replay.
         * The replay owns the shared bankroll, so this summary must not sum
         * per-symbol child backtest cash changes directly.
         */
        var totalPnl = orderedTrades.Sum(item => item.RealizedPnl);
        // Trades with exactly zero PnL count as neither wins nor losses, so wins plus losses can
        // be less than the total.
        var winningTrades = orderedTrades.Count(item => item.RealizedPnl > 0m);
        var losingTrades = orderedTrades.Count(item => item.RealizedPnl < 0m);
        var totalTrades = orderedTrades.Length;
        // Win rate is wins over all closed trades, and return is total PnL as a fraction of
        // initial cash. Both fall back to zero when their divisor is zero.
        var summary = new BacktestSummary(
            config.InitialCash,
            account.Equity,
            totalPnl,
            totalTrades,
            totalTrades,
            winningTrades,
            losingTrades,
            totalTrades == 0 ? 0m : (decimal)winningTrades / totalTrades,
            totalPnl,
            config.InitialCash == 0m ? 0m : totalPnl / config.InitialCash,
            CalculateMaxDrawdown(equityCurve),
            CalculateSharpeRatio(equityCurve));

        // Orders are sorted by request time with an ordinal tie-break on order id, and events by
        // time and then symbol, so output order does not depend on processing order.
        return new PortfolioBacktestResult(
            orderedTrades,
            orders.OrderBy(item => item.RequestedAt).ThenBy(item => item.LocalOrderId, StringComparer.Ordinal).ToArray(),
            equityCurve,
            events.OrderBy(item => item.Time).ThenBy(item => item.Symbol, StringComparer.OrdinalIgnoreCase).ToArray(),
            summary,
            account,
            riskReport);
    }

    /// <summary>
    /// Returns a list aligned with the candles, holding a simple average of true range over
    /// AtrStopLossPeriod bars. Null means ATR stop loss is off or no candles were given; null
    /// entries mark bars without enough history.
    /// </summary>
    private static IReadOnlyList<decimal?>? BuildAtrValues(
        IReadOnlyList<Dalnono.Domain.Market.Entities.Candle> candles,
        PositionProtectionSettings protection)
    {
        if (protection is null || !protection.EnableAtrStopLoss || protection.AtrStopLossPeriod <= 0 || candles.Count == 0)
        {
            return null;
        }

        var values = Enumerable.Repeat<decimal?>(null, candles.Count).ToList();
        // Each true range needs the previous bar's close, so a full window requires period + 1
        // candles. With fewer, every entry stays null.
        if (candles.Count < protection.AtrStopLossPeriod + 1)
        {
            return values;
        }

        // The first value lands at index = period. For example, period 3 with 5 candles fills
        // indices 3 and 4, and index 3 averages the true ranges of bars 1 to 3.
        for (var index = protection.AtrStopLossPeriod; index < candles.Count; index++)
        {
            var trueRangeSum = 0m;
            for (var current = index - protection.AtrStopLossPeriod + 1; current <= index; current++)
            {
                var candle = candles[current];
                var previousClose = candles[current - 1].Close;
                trueRangeSum += Math.Max(candle.High - candle.Low, Math.Max(Math.Abs(candle.High - previousClose), Math.Abs(candle.Low - previousClose)));
            }

            // This is a plain arithmetic mean over the window, recomputed from scratch for each
            // bar, not a smoothed running average.
            values[index] = trueRangeSum / protection.AtrStopLossPeriod;
        }

        return values;
    }

    /// <summary>
    /// Returns the largest fall from a running peak as a fraction of that peak; for example, a peak
    /// of 1000 followed by 800 gives 0.2.
    /// </summary>
    private static decimal CalculateMaxDrawdown(IReadOnlyList<PortfolioEquityPoint> equityCurve)
    {
        var peak = 0m;
        var maxDrawdown = 0m;
        foreach (var point in equityCurve)
        {
            if (point.Equity > peak)
            {
                peak = point.Equity;
            }

            // The peak starts at zero, so points before the first positive equity are skipped and
            // cannot divide by zero.
            if (peak <= 0m)
            {
                continue;
            }

            var drawdown = (peak - point.Equity) / peak;
            if (drawdown > maxDrawdown)
            {
                maxDrawdown = drawdown;
            }
        }

        return maxDrawdown;
    }

    /// <summary>
    /// Computes the mean of step-to-step equity returns divided by their population standard
    /// deviation. No risk-free rate or annualising is applied, and a flat or single-point curve
    /// yields zero.
    /// </summary>
    private static decimal CalculateSharpeRatio(IReadOnlyList<PortfolioEquityPoint> equityCurve)
    {
        // Zip pairs each point with its successor. A step from zero equity counts as a zero return
        // instead of dividing by zero.
        var returns = equityCurve
            .Zip(equityCurve.Skip(1), (previous, current) => previous.Equity == 0m ? 0m : (current.Equity - previous.Equity) / previous.Equity)
            .ToArray();
        if (returns.Length == 0)
        {
            return 0m;
        }

        var average = returns.Average();
        // Divides by the number of returns rather than that number minus one, giving the
        // population variance.
        var variance = returns.Sum(item => (item - average) * (item - average)) / returns.Length;
        if (variance <= 0m)
        {
            return 0m;
        }

        var sigma = DecimalMath.Sqrt(variance);
        return sigma == 0m ? 0m : average / sigma;
    }

    /// <summary>
    /// Keeps only candidate fills whose timestamp lies inside the allowed trading window,
    /// preserving their original order.
    /// </summary>
    private static List<CandidateFill> FilterByTradingWindow(
        IReadOnlyList<CandidateFill> fills,
        DateTimeOffset? tradeStartTime,
        IReadOnlyList<BacktestActiveInterval>? activeIntervals)
    {
        var normalizedIntervals = NormalizeActiveIntervals(activeIntervals);

        return fills
            .Where(fill => IsTradingAllowed(fill.Fill.Timestamp, tradeStartTime, normalizedIntervals))
            .ToList();
    }

    private static bool IsTradingAllowed(DateTimeOffset time, DateTimeOffset? tradeStartTime, IReadOnlyList<BacktestActiveInterval> activeIntervals)
    {
        // When at least one valid interval exists, the intervals alone decide and tradeStartTime
        // is ignored. Both interval bounds are inclusive.
        if (activeIntervals.Count > 0)
        {
            return activeIntervals.Any(interval => time >= interval.Start && time <= interval.End);
        }

        // Without intervals, a null start time allows every fill; otherwise the fill must be at or
        // after the start.
        return tradeStartTime is null || time >= tradeStartTime.Value;
    }

    private static IReadOnlyList<BacktestActiveInterval> NormalizeActiveIntervals(IReadOnlyList<BacktestActiveInterval>? activeIntervals)
    {
        if (activeIntervals is null || activeIntervals.Count == 0)
        {
            return Array.Empty<BacktestActiveInterval>();
        }

        // Intervals whose end precedes their start are dropped. If all are dropped, the list is
        // empty and the start-time rule applies instead.
        return activeIntervals
            .Where(interval => interval.End >= interval.Start)
            .OrderBy(interval => interval.Start)
            .ToArray();
    }

    /// <summary>
    /// Rejects configs with no symbols, a blank interval, negative cash, or no positive sizing.
    /// Zero initial cash is allowed.
    /// </summary>
    private static void ValidateConfig(PortfolioBacktestConfig config)
    {
        if (config.Symbols.Count == 0)
        {
            throw new ArgumentException("At least one symbol is required.", nameof(config));
        }

        if (string.IsNullOrWhiteSpace(config.Interval))
        {
            throw new ArgumentException("Interval is required.", nameof(config));
        }

        if (config.InitialCash < 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(config), "Initial cash cannot be negative.");
        }

        // Sizing is valid if either FixedQuantity is positive or FixedNotional is set and
        // positive.
        if (config.PositionSizing.FixedQuantity <= 0m && (config.PositionSizing.FixedNotional is null || config.PositionSizing.FixedNotional.Value <= 0m))
        {
            throw new ArgumentException("Fixed quantity or fixed notional must be greater than zero.", nameof(config));
        }
    }

    /// <summary>
    /// Checks every candle against the requested symbol, ignoring case, and the requested interval,
    /// reporting the index of the first mismatch.
    /// </summary>
    private static void ValidateCandles(string symbol, string interval, IReadOnlyList<Dalnono.Domain.Market.Entities.Candle> candles)
    {
        for (var index = 0; index < candles.Count; index++)
        {
            var candle = candles[index];
            if (!string.Equals(candle.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Candle symbol mismatch for {symbol} at index {index}.");
            }

            if (!string.Equals(candle.Interval, interval, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Candle interval mismatch for {symbol} at index {index}.");
            }
        }
    }

    /*
     * This is the second phase of the portfolio replay:
     * 1. build a time grid from all candle timestamps,
     * 2. update marks for each symbol at each timestamp,
     * 3. apply candidate exits before candidate entries within the same timestamp,
     * 4. recompute equity after every fill-processing step.
     *
     * That ordering is intentional. When several symbols line up on the same
     * candle boundary, the portfolio account should first settle exits and then
     * look for new entries from the resulting available cash/slot state.
     */
    private static PortfolioAccountState ProcessCandidateFills(
        PortfolioBacktestConfig config,
        IReadOnlyDictionary<string, IReadOnlyList<Dalnono.Domain.Market.Entities.Candle>> candlesBySymbol,
        IReadOnlyList<CandidateFill> candidateFills,
        ICollection<TradeSummary> trades,
        ICollection<OrderSummary> orders,
        ICollection<RuntimeEvent> events,
        out IReadOnlyList<PortfolioEquityPoint> equityCurve,
        out PortfolioRiskReport riskReport)
    {
        // Holds at most one open position per symbol. An entry for a symbol already held is
        // rejected below.
        var openPositions = new Dictionary<string, PortfolioOpenPosition>(StringComparer.OrdinalIgnoreCase);
        var lastMarkPrices = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var cash = config.InitialCash;
        var realizedPnl = 0m;
        var equityPoints = new List<PortfolioEquityPoint>();
        // Receives equity before each step's entries, gates every entry, and observes the
        // open-position count after entries; its final state becomes the risk report.
        var riskCoordinator = new PortfolioRiskCoordinator(config.RiskProfile, config.InitialCash);
        // Maps each symbol to its config position. Fills at the same timestamp are processed in
        // this order, which decides which entry gets scarce cash first.
        var symbolOrder = config.Symbols
            .Select((symbol, index) => new { symbol, index })
            .ToDictionary(item => item.symbol, item => item.index, StringComparer.OrdinalIgnoreCase);
        var groupedFills = candidateFills
            .GroupBy(item => item.Fill.Timestamp)
            .ToDictionary(item => item.Key, item => item.ToList());
        // The grid is the sorted, distinct union of every candle close time and every fill
        // timestamp, so each fill gets a step even if no candle closes at that moment.
        var tradeableTimes = candlesBySymbol.Values
            .SelectMany(candles => candles.Select(candle => candle.CloseTime))
            .Concat(groupedFills.Keys)
            .Distinct()
            .OrderBy(item => item)
            .ToArray();

        for (var index = 0; index < tradeableTimes.Length; index++)
        {
            var time = tradeableTimes[index];

            // Mark every symbol to the most recent candle that has already printed
            // by this timestamp. This lets the account continue to value positions
            // even when another symbol has no candle on the current grid point.
            foreach (var symbol in config.Symbols)
            {
                if (!candlesBySymbol.TryGetValue(symbol, out var candles))
                {
                    continue;
                }

                // Scans for the last candle closed at or before this time. A symbol with no such
                // candle yet keeps no mark, and its valuation falls back to the entry price.
                var mark = candles.LastOrDefault(candle => candle.CloseTime <= time);
                if (mark is not null)
                {
                    lastMarkPrices[symbol] = mark.Close;
                }
            }

            groupedFills.TryGetValue(time, out var fillsAtTime);

            // Exits settle before entries so freed capital and freed slot counts are
            // not artificially blocked by a new order at the same timestamp.
            if (fillsAtTime is not null)
            {
                // Exits run first, in config symbol order, so cash and slots freed at this
                // timestamp are available to same-time entries.
                foreach (var candidate in fillsAtTime
                    .Where(item => item.Kind == PortfolioCandidateFillKind.Exit)
                    .OrderBy(item => symbolOrder[item.Symbol]))
                {
                    ProcessExit(candidate);
                }
            }

            // The risk coordinator receives the equity measured after exits but before any entry
            // at this timestamp.
            var snapshotBeforeEntries = ComputeSnapshot();
            riskCoordinator.UpdateState(time, snapshotBeforeEntries.Equity);

            if (fillsAtTime is not null)
            {
                foreach (var candidate in fillsAtTime
                    .Where(item => item.Kind == PortfolioCandidateFillKind.Entry)
                    .OrderBy(item => symbolOrder[item.Symbol]))
                {
                    var fill = candidate.Fill;
                    var direction = candidate.Direction;
                    // The risk gate is checked before cash, so a risk rejection is recorded even
                    // when cash would also be short.
                    if (!riskCoordinator.CheckEntry(time, openPositions.Count, out var gateReason))
                    {
                        AddOrder(fill, orders, "Rejected", 0m, 0m, $"RiskLimitReached:{gateReason}");
                        events.Add(new RuntimeEvent(fill.Timestamp, candidate.Symbol, "RiskLimitRejected", $"Entry rejected by portfolio risk limit ({gateReason})."));
                        continue;
                    }

                    // Cash required is the entry notional plus the entry fee; for example, 2 units
                    // at 100 with a fee of 1 needs 201.
                    var cashRequired = fill.Price * fill.Quantity + fill.Fee;
                    // An already open position for the symbol and a cash shortfall are both
                    // reported with the InsufficientCash reason.
                    if (openPositions.ContainsKey(candidate.Symbol) || cash < cashRequired)
                    {
                        AddOrder(fill, orders, "Rejected", 0m, 0m, "InsufficientCash");
                        events.Add(new RuntimeEvent(fill.Timestamp, candidate.Symbol, "InsufficientCash", $"Order rejected. Required={cashRequired}, Cash={cash}."));
                        continue;
                    }

                    // The shared portfolio spends cash immediately on entry. This does not
                    // simulate a margin model; it simply reserves the notional and holds a
                    // one-position-per-symbol slot until the next compatible exit.
                    cash -= cashRequired;
                    // The stored entry fill is what a later exit settles against, so its price,
                    // quantity and fee define the trade.
                    openPositions[candidate.Symbol] = new PortfolioOpenPosition(fill, direction);
                    // The entry price becomes the mark immediately, so unrealized PnL starts at
                    // zero until a later candle mark replaces it.
                    lastMarkPrices[candidate.Symbol] = fill.Price;
                    AddOrder(fill, orders, "Filled", fill.Quantity, fill.Price, null);
                    events.Add(new RuntimeEvent(fill.Timestamp, candidate.Symbol, "EntryFill", fill.Reason));
                }
            }

            // Observation happens after entries, so the coordinator sees the count that includes
            // positions opened at this step.
            riskCoordinator.ObserveOpenPositions(openPositions.Count);
            var snapshotAtTime = ComputeSnapshot();
            // Each grid step produces one equity point, recorded after all exits and entries at
            // that time.
            equityPoints.Add(new PortfolioEquityPoint(time, cash, snapshotAtTime.Equity, realizedPnl, snapshotAtTime.UnrealizedPnl, openPositions.Count));
        }

        riskReport = riskCoordinator.ToReport();
        // Remaining open positions are reported at entry price and entry notional. Account equity
        // is cash plus that notional, with no mark-to-market adjustment.
        var positions = openPositions.ToDictionary(
            item => item.Key,
            item => new PortfolioPositionState(item.Key, item.Value.EntryFill.Quantity, item.Value.EntryFill.Price, item.Value.EntryFill.Price * item.Value.EntryFill.Quantity),
            StringComparer.OrdinalIgnoreCase);
        var investedNotional = positions.Values.Sum(item => item.InvestedNotional);
        equityCurve = equityPoints;
        return new PortfolioAccountState(
            config.InitialCash,
            cash,
            investedNotional,
            cash + investedNotional,
            positions);

        (decimal Equity, decimal UnrealizedPnl, decimal InvestedNotional) ComputeSnapshot()
        {
            // Unrealized PnL marks each open position to its latest known price, or to its entry
            // price if no mark exists, with the sign reversed for shorts.
            var unrealizedPnl = openPositions.Sum(item =>
            {
                var entryFill = item.Value.EntryFill;
                var mark = lastMarkPrices.TryGetValue(item.Key, out var computedMark)
                    ? computedMark
                    : entryFill.Price;
                var pnlPerUnit = item.Value.Direction == TradeDirection.LONG
                    ? mark - entryFill.Price
                    : entryFill.Price - mark;
                return pnlPerUnit * entryFill.Quantity;
            });
            var investedNotional = openPositions.Values.Sum(item => item.EntryFill.Price * item.EntryFill.Quantity);
            // Adding the invested notional back restores the capital removed from cash at entry.
            // Equity is then cash plus notional plus unrealized PnL.
            return (cash + investedNotional + unrealizedPnl, unrealizedPnl, investedNotional);
        }

        // Settles an exit against the symbol's open position and records the closed trade. An exit
        // with no matching position becomes a rejected order and produces no trade.
        void ProcessExit(CandidateFill candidate)
        {
            var fill = candidate.Fill;
            if (!openPositions.TryGetValue(candidate.Symbol, out var position))
            {
                AddOrder(fill, orders, "Rejected", 0m, 0m, "NoOpenPosition");
                events.Add(new RuntimeEvent(fill.Timestamp, candidate.Symbol, "OrderRejected", "Exit rejected because no open position exists for symbol."));
                return;
            }

            var entryFill = position.EntryFill;
            var direction = position.Direction;
            // Only the smaller of the entry and exit quantities is closed, and the position is
            // then removed entirely.
            var closedQuantity = Math.Min(entryFill.Quantity, fill.Quantity);
            var tradeFees = entryFill.Fee + fill.Fee;
            var pricePnlPerUnit = direction == TradeDirection.LONG
                ? fill.Price - entryFill.Price
                : entryFill.Price - fill.Price;
            // Cash gets back the entry notional plus price PnL, minus the exit fee. For example, a
            // long of 2 at 100 closed at 110 with fee 1 adds 200 + 20 - 1 = 219.
            cash += entryFill.Price * closedQuantity - fill.Fee + pricePnlPerUnit * closedQuantity;
            openPositions.Remove(candidate.Symbol);
            lastMarkPrices[candidate.Symbol] = fill.Price;
            AddOrder(fill, orders, "Filled", closedQuantity, fill.Price, null);
            events.Add(new RuntimeEvent(fill.Timestamp, candidate.Symbol, "ExitFill", fill.Reason));

            // Trade PnL subtracts both legs' fees; in the example above it is 20 - 2 = 18,
            // matching the net change from 201 spent and 219 returned.
            var tradePnl = pricePnlPerUnit * closedQuantity - tradeFees;
            realizedPnl += tradePnl;
            var notional = entryFill.Price * closedQuantity;
            // The trade id combines the symbol with the UTC ticks of entry and exit. The return is
            // PnL over entry notional, and the duration is measured in minutes.
            trades.Add(new TradeSummary(
                $"portfolio-{candidate.Symbol}-{entryFill.Timestamp.UtcTicks}-{fill.Timestamp.UtcTicks}",
                candidate.Symbol,
                TradeSummarySemantics.NormalizeDirection(direction),
                closedQuantity,
                entryFill.Price,
                fill.Price,
                config.Leverage,
                entryFill.Timestamp,
                fill.Timestamp,
                (decimal)(fill.Timestamp - entryFill.Timestamp).TotalMinutes,
                tradePnl,
                notional == 0m ? 0m : tradePnl / notional,
                tradeFees,
                entryFill.Reason,
                candidate.CloseReason ?? fill.Reason));
        }
    }

    /// <summary>
    /// Builds an order record from a fill. The fill's order id fills both id fields, fees count
    /// only for filled orders, and the fill ratio is filled over requested quantity, guarded
    /// against zero.
    /// </summary>
    private static void AddOrder(Fill fill, ICollection<OrderSummary> orders, string status, decimal filledQuantity, decimal averagePrice, string? message)
    {
        orders.Add(new OrderSummary(
            fill.OrderId,
            fill.OrderId,
            "Backtest",
            fill.Side.ToString(),
            fill.Quantity,
            filledQuantity,
            averagePrice,
            status == "Filled" ? fill.Fee : 0m,
            status,
            null,
            message,
            fill.Timestamp,
            fill.Timestamp,
            fill.Reason,
            false,
            false,
            fill.Quantity == 0m ? 0m : filledQuantity / fill.Quantity));
    }

    /// <summary>
    /// Pairs a fill from a child run with its symbol, its entry or exit role and its trade
    /// direction. CloseReason is set only on exits.
    /// </summary>
    private sealed record CandidateFill(
        string Symbol,
        Fill Fill,
        PortfolioCandidateFillKind Kind,
        TradeDirection Direction,
        string? CloseReason);
}
