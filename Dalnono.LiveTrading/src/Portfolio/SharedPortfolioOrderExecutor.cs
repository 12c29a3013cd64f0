/*
 * Wraps another order executor and keeps one shared ledger of cash, positions, last prices,
 * realized PnL and fees for every order sent through it. ExecuteAsync checks buys against cash
 * minus external reservations and in-flight buys, calls the inner executor with the lock released,
 * then retakes the lock to apply any fill. One semaphore guards the ledger; the Unsafe helpers and
 * ApplyFill expect the caller to hold it. Cancel, query and reconcile pass straight through
 * without touching the ledger.
 */
using Dalnono.Domain.Trading;
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading.Portfolio;

internal sealed record PortfolioPosition(string Symbol, decimal Quantity, decimal AveragePrice);

internal sealed class SharedPortfolioOrderExecutor : ILiveOrderExecutor, IPortfolioCashSource
{
    private readonly ILiveOrderExecutor _inner;
    private readonly CapitalReservationManager? _reservationManager;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keys ignore case, so "btc" and "BTC" share one position and one mark.
    /// </summary>
    private readonly Dictionary<string, PortfolioPosition> _positions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, decimal> _marks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Buy notional of orders currently at the inner executor, counted against cash so two
    /// concurrent buys cannot both spend the same funds.
    /// </summary>
    private decimal _pendingBuyNotional;

    public SharedPortfolioOrderExecutor(
        ILiveOrderExecutor inner,
        decimal initialCash,
        CapitalReservationManager? reservationManager = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        Cash = initialCash;
        InitialCash = initialCash;
        _reservationManager = reservationManager;
    }

    public string ExecutionMode => _inner.ExecutionMode;
    public bool SupportsExchangeBracketOrders => _inner.SupportsExchangeBracketOrders;
    public decimal InitialCash { get; }
    public decimal Cash { get; private set; }
    public decimal RealizedPnl { get; private set; }
    public decimal TotalFees { get; private set; }
    public int OpenPositionCount
    {
        get
        {
            _gate.Wait();
            // Closed positions stay in the dictionary at zero quantity, so they are filtered out
            // here.
            try { return _positions.Values.Count(item => item.Quantity != 0m); }
            finally { _gate.Release(); }
        }
    }

    public void Mark(string symbol, decimal price)
    {
        _gate.Wait();
        try { MarkUnsafe(symbol, price); }
        finally { _gate.Release(); }
    }

    private void MarkUnsafe(string symbol, decimal price)
    {
        // Blank symbols and non-positive prices are ignored, keeping every stored mark usable for
        // valuation.
        if (!string.IsNullOrWhiteSpace(symbol) && price > 0m)
            _marks[symbol] = price;
    }

    public decimal ComputeEquity()
    {
        _gate.Wait();
        try { return ComputeEquityUnsafe(); }
        finally { _gate.Release(); }
    }

    public decimal ComputeGrossExposure()
    {
        _gate.Wait();
        try
        {
            return _positions.Sum(item =>
            {
                // Absolute quantity makes longs and shorts both add to exposure; without a mark
                // the average entry price is used.
                var price = _marks.TryGetValue(item.Key, out var marked) ? marked : item.Value.AveragePrice;
                return Math.Abs(item.Value.Quantity) * price;
            });
        }
        finally { _gate.Release(); }
    }

    private decimal ComputeEquityUnsafe()
    {
        // Quantity is signed, so a short subtracts its marked value from cash that was credited
        // when it was sold.
        return Cash + _positions.Sum(item =>
        {
            var price = _marks.TryGetValue(item.Key, out var marked) ? marked : item.Value.AveragePrice;
            return item.Value.Quantity * price;
        });
    }

    public PortfolioPosition GetPosition(string symbol)
        => _positions.TryGetValue(symbol, out var value) ? value : new PortfolioPosition(symbol, 0m, 0m);

    public async ValueTask<LiveOrderExecution> ExecuteAsync(
        LiveOrderRequest request,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        LiveOrderExecution execution;
        var pendingNotional = 0m;
        try
        {
            var estimatedNotional = Math.Max(0m, request.ReferencePrice * request.Quantity);
            var reservedCash = _reservationManager?.TotalReserved ?? 0m;
            // Cash 1000, reserved 200, pending 300 leaves 500, so a buy of 6 at 100 (600) is
            // rejected; sells are never checked.
            var availableCash = Cash - reservedCash - _pendingBuyNotional;
            if (request.Side == OrderSide.Buy && availableCash < estimatedNotional)
                return Reject(request, "InsufficientCash");
            pendingNotional = request.Side == OrderSide.Buy ? estimatedNotional : 0m;
            // Recorded before the lock is released so any ExecuteAsync running meanwhile already
            // sees this buy as spent.
            _pendingBuyNotional += pendingNotional;

            // Keep the lock released while the inner executor runs.
            execution = await ExecuteWithGateReleasedAsync(
                () => _inner.ExecuteAsync(request, cancellationToken),
                cancellationToken);
        }
        catch
        {
            // The helper has retaken the gate by the time an exception arrives here, so the
            // pending amount is removed under the lock and the finally release stays balanced.
            _pendingBuyNotional -= pendingNotional;
            throw;
        }
        finally { _gate.Release(); }

        // Uses no cancellation token, so a cancelled caller cannot skip recording a fill for an
        // order that already went out.
        await _gate.WaitAsync(CancellationToken.None);
        try
        {
            _pendingBuyNotional -= pendingNotional;
            // Nothing filled means only the pending reservation is dropped and the ledger stays as
            // it was.
            if (execution.FilledQuantity <= 0m || execution.Fill.Quantity <= 0m)
                return execution;
            ApplyFill(execution.Fill);
            return execution;
        }
        finally { _gate.Release(); }
    }

    private async Task<T> ExecuteWithGateReleasedAsync<T>(
        Func<ValueTask<T>> operation,
        CancellationToken cancellationToken)
    {
        // Caller must hold the gate; it is always retaken in finally, even on failure, so the
        // caller's own release is matched.
        _gate.Release();
        try { return await operation.Invoke(); }
        finally { await _gate.WaitAsync(CancellationToken.None); }
    }

    public ValueTask<LiveOrderCancelResult> CancelAsync(
        LiveOrderCancelRequest request,
        CancellationToken cancellationToken = default)
        => _inner.CancelAsync(request, cancellationToken);

    public ValueTask<LiveOrderStatusResult> QueryOrderAsync(
        LiveOrderStatusRequest request,
        CancellationToken cancellationToken = default)
        => _inner.QueryOrderAsync(request, cancellationToken);

    public ValueTask<LiveExecutionReconciliation> ReconcileAsync(
        LiveExecutionReconciliationRequest request,
        CancellationToken cancellationToken = default)
        => _inner.ReconcileAsync(request, cancellationToken);

    private void ApplyFill(Fill fill)
    {
        TotalFees += fill.Fee;
        MarkUnsafe(fill.Symbol, fill.Price);
        if (!_positions.TryGetValue(fill.Symbol, out var existing))
            existing = new PortfolioPosition(fill.Symbol, 0m, 0m);

        var delta = fill.Side == OrderSide.Buy ? fill.Quantity : -fill.Quantity;
        var oldQuantity = existing.Quantity;
        var nextQuantity = oldQuantity + delta;
        // Buys debit price × quantity plus fee; sells credit price × quantity minus fee.
        Cash += fill.Side == OrderSide.Buy
            ? -((fill.Price * fill.Quantity) + fill.Fee)
            : (fill.Price * fill.Quantity) - fill.Fee;

        // Only the part that offsets the old position realizes PnL: long 10 at 100, sell 4 at 110
        // gives 40.
        var closedQuantity = Math.Min(Math.Abs(oldQuantity), fill.Quantity);
        if (closedQuantity > 0m && oldQuantity != 0m && Math.Sign(oldQuantity) != Math.Sign(delta))
        {
            var pnl = oldQuantity > 0m
                ? (fill.Price - existing.AveragePrice) * closedQuantity
                : (existing.AveragePrice - fill.Price) * closedQuantity;
            RealizedPnl += pnl;
        }

        // Adding on the same side re-averages: long 10 at 100 plus buy 10 at 120 gives (1000 +
        // 1200) / 20 = 110.
        if (oldQuantity != 0m && Math.Sign(oldQuantity) == Math.Sign(delta))
        {
            var notional = (oldQuantity * existing.AveragePrice) + (delta * fill.Price);
            _positions[fill.Symbol] = existing with
            {
                Quantity = nextQuantity,
                AveragePrice = nextQuantity == 0m ? 0m : notional / nextQuantity
            };
            return;
        }

        // A partial reduction keeps the side and therefore the original average price.
        if (nextQuantity != 0m && oldQuantity != 0m && Math.Sign(nextQuantity) == Math.Sign(oldQuantity))
        {
            _positions[fill.Symbol] = existing with { Quantity = nextQuantity };
            return;
        }

        // Opening from flat, closing to flat, or flipping sides: long 10 at 100, sell 15 at 110
        // realizes 100 and leaves short 5 averaged at 110.
        _positions[fill.Symbol] = existing with
        {
            Quantity = nextQuantity,
            AveragePrice = nextQuantity == 0m ? 0m : fill.Price
        };
    }

    /// <summary>
    /// Builds a zero-quantity rejection at the reference price; ExecuteAsync returns it before any
    /// pending notional is added.
    /// </summary>
    private static LiveOrderExecution Reject(LiveOrderRequest request, string message) =>
        new(
            ExecutionMode: "portfolio",
            Status: "rejected",
            Fill: new Fill
            {
                OrderId = request.ClientOrderId,
                Market = request.MarketType,
                Symbol = request.Symbol,
                Side = request.Side,
                Quantity = 0m,
                Price = request.ReferencePrice,
                Fee = 0m,
                Timestamp = request.RequestedAt
            },
            ClientOrderId: request.ClientOrderId,
            BrokerOrderId: string.Empty,
            Message: message,
            RequestedQuantity: request.Quantity,
            FilledQuantity: 0m);
}
