/*
 * Replays one market's candles through a strategy and simulates its trades. For each bar except
 * the last, RunAsync marks the portfolio to that bar's close, builds a StrategyContext from the
 * growing history and holdings, and turns the strategy's signal into up to two orders that the
 * execution model fills against the following bar. Fills update a per-run
 * BacktestPortfolioService, and a snapshot and equity point are recorded per bar before the
 * results and total return are returned.
 */
using Dalnono.Backtest.Abstractions;
using Dalnono.Backtest.Backtest;
using Dalnono.Backtest.Portfolio;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Portfolio;
using Dalnono.Domain.Signals;
using Dalnono.Domain.Trading;
using Dalnono.Strategies.Abstractions;

namespace Dalnono.Backtest.Engine;

public sealed class BacktestEngine : IBacktestEngine
{
    private readonly IExecutionModel _executionModel;
    private readonly IOrderSizer _orderSizer;

    public BacktestEngine(IExecutionModel executionModel, IOrderSizer orderSizer)
    {
        _executionModel = executionModel ?? throw new ArgumentNullException(nameof(executionModel));
        _orderSizer = orderSizer ?? throw new ArgumentNullException(nameof(orderSizer));
    }

    public Task<BacktestResult> RunAsync(
        IReadOnlyList<Candle> bars,
        IStrategy strategy,
        BacktestConfig config,
        CancellationToken cancellationToken = default)
    {
        if (bars is null)
        {
            throw new ArgumentNullException(nameof(bars));
        }

        if (strategy is null)
        {
            throw new ArgumentNullException(nameof(strategy));
        }

        if (config is null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        // The last bar is only ever used as a fill bar, so at least one signal bar plus one
        // following bar is needed.
        if (bars.Count < 2)
        {
            throw new ArgumentException("At least two bars are required for backtesting.", nameof(bars));
        }

        // Validation runs before any state is built, so mismatched or unsorted input fails without
        // producing a partial result.
        ValidateBars(bars, config);

        // Portfolio state is created per call, so repeated runs on one engine instance do not
        // share cash or positions.
        var portfolioService = new BacktestPortfolioService(config.InitialCash);
        var fills = new List<Fill>();
        var snapshots = new List<PortfolioSnapshot>();
        var equityCurve = new List<EquityPoint>();
        // The same list instance is handed to the strategy on every bar and grows by one each
        // time, so History always ends with CurrentBar.
        var historyBuffer = new List<Candle>(bars.Count);

        // Use only bars[0] .. bars[N-2] to generate signals.
        // bars[N-1] is only used as nextBar for the final signal execution.
        for (var i = 0; i < bars.Count - 1; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var currentBar = bars[i];
            var nextBar = bars[i + 1];

            historyBuffer.Add(currentBar);

            // Marking first means the cash and equity passed to the strategy are valued at this
            // bar's close.
            portfolioService.MarkToMarket(currentBar.Market, currentBar.Symbol, currentBar.Close);
            var currentPosition = portfolioService.GetPosition(currentBar.Market, currentBar.Symbol);

            var context = new StrategyContext
            {
                CurrentBar = currentBar,
                History = historyBuffer,
                CurrentPosition = currentPosition,
                Cash = portfolioService.Cash,
                Equity = portfolioService.Equity,
                BarIndex = i
            };

            var signal = strategy.Evaluate(context);
            if (signal.Type != SignalType.None)
            {
                // Close/reverse semantics:
                // If there is an opposite position, first close it, then open a fresh position with the
                // signal-sized quantity.
                if (currentPosition.IsLong && signal.Type == SignalType.Short)
                {
                    // The closing quantity is the full held size rather than the sizer's figure,
                    // so the flip flattens the position before the new order is placed.
                    var closeOrder = CreateSizedOrder(
                        currentBar,
                        OrderSide.Sell,
                        signal,
                        Math.Abs(currentPosition.Quantity));

                    if (closeOrder is not null)
                    {
                        var closeFill = _executionModel.TryExecute(closeOrder, currentBar, nextBar);
                        if (closeFill is not null)
                        {
                            portfolioService.ApplyFill(closeFill, nextBar.Close);
                            fills.Add(closeFill);
                            // Only this local is refreshed; the context later passed to
                            // CreateOrder keeps the position, cash and equity read before the
                            // close. If the close does not fill, the opening order below is still
                            // attempted.
                            currentPosition = portfolioService.GetPosition(currentBar.Market, currentBar.Symbol);
                        }
                    }
                }
                else if (currentPosition.IsShort && signal.Type == SignalType.Long)
                {
                    var closeOrder = CreateSizedOrder(
                        currentBar,
                        OrderSide.Buy,
                        signal,
                        Math.Abs(currentPosition.Quantity));

                    if (closeOrder is not null)
                    {
                        var closeFill = _executionModel.TryExecute(closeOrder, currentBar, nextBar);
                        if (closeFill is not null)
                        {
                            portfolioService.ApplyFill(closeFill, nextBar.Close);
                            fills.Add(closeFill);
                            currentPosition = portfolioService.GetPosition(currentBar.Market, currentBar.Symbol);
                        }
                    }
                }

                // For a reversal this is the second order of the bar, so two fills can be recorded
                // against the same next bar.
                var order = CreateOrder(signal, context);
                if (order is not null)
                {
                    var fill = _executionModel.TryExecute(order, currentBar, nextBar);
                    if (fill is not null)
                    {
                        portfolioService.ApplyFill(fill, nextBar.Close);
                        fills.Add(fill);
                    }
                }
            }

            // Snapshot and equity point are stamped with the signal bar's close time, even though
            // any fill was applied using the next bar's close.
            snapshots.Add(portfolioService.CreateSnapshot(currentBar.CloseTime));
            equityCurve.Add(new EquityPoint
            {
                Timestamp = currentBar.CloseTime,
                Equity = portfolioService.Equity
            });
        }

        // The last bar never produces a signal and is only marked to its close, so N bars yield N
        // snapshots and N equity points; for example 3 bars give two points from the loop plus
        // this one.
        var finalBar = bars[^1];
        portfolioService.MarkToMarket(finalBar.Market, finalBar.Symbol, finalBar.Close);
        snapshots.Add(portfolioService.CreateSnapshot(finalBar.CloseTime));
        equityCurve.Add(new EquityPoint
        {
            Timestamp = finalBar.CloseTime,
            Equity = portfolioService.Equity
        });

        var finalEquity = portfolioService.Equity;
        // Zero initial cash yields 0 rather than dividing by zero. Example: 1000 in and 1100 out
        // gives (1100 - 1000) / 1000 * 100 = 10.
        var totalReturnPct = config.InitialCash == 0m
            ? 0m
            : (finalEquity - config.InitialCash) / config.InitialCash * 100m;

        // The work is synchronous, so the task is already completed. TotalTrades counts fills, so
        // a reversal counts as two.
        return Task.FromResult(new BacktestResult
        {
            StrategyName = strategy.Name,
            InitialCash = config.InitialCash,
            FinalEquity = finalEquity,
            TotalReturnPct = totalReturnPct,
            TotalTrades = fills.Count,
            Fills = fills,
            Snapshots = snapshots,
            EquityCurve = equityCurve
        });
    }

    /// <summary>
    /// Long and Short are sized by the order sizer regardless of the current position; exits are
    /// sized to the full held quantity and only apply when holding that side, so ExitLong while
    /// flat or short returns null, as does None.
    /// </summary>
    private Order? CreateOrder(Signal signal, StrategyContext context)
    {
        var currentBar = context.CurrentBar;
        var currentPosition = context.CurrentPosition;

        return signal.Type switch
        {
            SignalType.Long => CreateSizedOrder(currentBar, OrderSide.Buy, signal, _orderSizer.GetOrderQuantity(signal, context)),
            SignalType.Short => CreateSizedOrder(currentBar, OrderSide.Sell, signal, _orderSizer.GetOrderQuantity(signal, context)),
            SignalType.ExitLong when currentPosition.IsLong => CreateSizedOrder(
                currentBar,
                OrderSide.Sell,
                signal,
                Math.Abs(currentPosition.Quantity)),
            SignalType.ExitShort when currentPosition.IsShort => CreateSizedOrder(
                currentBar,
                OrderSide.Buy,
                signal,
                Math.Abs(currentPosition.Quantity)),
            _ => null
        };
    }

    /// <summary>
    /// A zero or negative quantity means no order, which is how a sizer of zero declines a trade.
    /// The order is stamped with the signal bar's close time.
    /// </summary>
    private static Order? CreateSizedOrder(
        Candle currentBar,
        OrderSide side,
        Signal signal,
        decimal quantity)
    {
        if (quantity <= 0m)
        {
            return null;
        }

        return new Order
        {
            Market = currentBar.Market,
            Symbol = currentBar.Symbol,
            Side = side,
            Type = OrderType.MarketLike,
            Quantity = quantity,
            CreatedAt = currentBar.CloseTime,
            Reason = signal.Reason
        };
    }

    /// <summary>
    /// Market, symbol and interval must match the config ignoring case, and OpenTime must strictly
    /// increase across the list.
    /// </summary>
    private static void ValidateBars(IReadOnlyList<Candle> bars, BacktestConfig config)
    {
        if (bars.Count == 0)
        {
            throw new InvalidOperationException("Bars cannot be empty.");
        }

        for (var i = 0; i < bars.Count; i++)
        {
            var bar = bars[i];
            if (!string.Equals(bar.Market, config.Market, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Bar market mismatch at index {i}.");
            }

            if (!string.Equals(bar.Symbol, config.Symbol, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Bar symbol mismatch at index {i}.");
            }

            if (!string.Equals(bar.Interval, config.Interval, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Bar interval mismatch at index {i}.");
            }

            // Equal times count as unsorted, so a duplicated bar fails here rather than being
            // evaluated twice.
            if (i > 0 && bars[i - 1].OpenTime >= bar.OpenTime)
            {
                throw new InvalidOperationException("Bars must be sorted by OpenTime ascending.");
            }
        }
    }
}
