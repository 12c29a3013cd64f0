using Dalnono.Domain.Market;
using Dalnono.Domain.Trading;
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading.Execution;

internal sealed class PaperLiveOrderExecutor : ILiveOrderExecutor
{
    public string ExecutionMode => "paper";

    public bool SupportsExchangeBracketOrders => false;

    public ValueTask<LiveOrderExecution> ExecuteAsync(LiveOrderRequest request, CancellationToken cancellationToken = default)
    {
        var fillPrice = request.ReferencePrice;
        var fillQuantity = request.Quantity;
        if (request.PaperRealismEnabled && request.OrderBook is not null)
        {
            (fillQuantity, fillPrice) = MatchAgainstOrderBook(request, request.OrderBook);
        }

        // Covers an empty book, a book too thin to fill anything, and a zero or negative requested
        // quantity.
        if (fillQuantity <= 0)
        {
            return ValueTask.FromResult(BuildRejectedExecution(request, "Paper executor: insufficient market depth."));
        }

        // Slippage is applied on top of the depth-weighted price, so realism mode counts both book
        // impact and the configured bps.
        var finalFillPrice = ApplyPaperSlippage(fillPrice, request.Side, request.PaperRealismEnabled ? request.PaperSlippageBps : 0);
        var fee = ComputePaperFee(fillQuantity, finalFillPrice, request.PaperRealismEnabled ? request.PaperFeeRatePercent : 0, request.MarketType);
        // A fill short of the requested quantity is reported as partial; the remainder is not kept
        // or retried here.
        var status = fillQuantity >= request.Quantity ? "filled" : "partially_filled";
        var fill = new Fill
        {
            OrderId = request.ClientOrderId,
            Market = request.MarketType,
            Symbol = request.Symbol,
            Side = request.Side,
            Quantity = fillQuantity,
            Price = finalFillPrice,
            Fee = fee,
            Timestamp = request.RequestedAt
        };

        return ValueTask.FromResult(new LiveOrderExecution(
            ExecutionMode: ExecutionMode,
            Status: status,
            Fill: fill,
            ClientOrderId: request.ClientOrderId,
            BrokerOrderId: request.ClientOrderId,
            Message: request.PaperRealismEnabled
                ? "Executed by paper executor with order-book depth, fee and slippage settings."
                : "Executed by paper executor",
            RequestedQuantity: request.Quantity,
            FilledQuantity: fillQuantity,
            OriginalClientOrderId: request.OriginalClientOrderId));
    }

    public ValueTask<LiveOrderCancelResult> CancelAsync(LiveOrderCancelRequest request, CancellationToken cancellationToken = default)
    {
        // Paper executor always fills market orders immediately.
        // Simulate a ~50% race: some cancels arrive after the fill has already processed.
        var filledBeforeCancel = Random.Shared.NextDouble() < 0.5;
        var status = filledBeforeCancel ? "filled_before_cancel" : "not_cancellable";
        var message = filledBeforeCancel
            ? "Paper executor: order filled before cancel request was processed."
            : "Paper executor fills market orders immediately, so there is nothing left to cancel.";

        return ValueTask.FromResult(new LiveOrderCancelResult(
            ExecutionMode,
            request.LocalOrderId,
            status,
            request.BrokerOrderId,
            message,
            DateTimeOffset.UtcNow,
            request.OriginalClientOrderId));
    }

    public ValueTask<LiveOrderStatusResult> QueryOrderAsync(LiveOrderStatusRequest request, CancellationToken cancellationToken = default)
    {
        // In paper mode, market orders fill immediately - return a terminal filled state
        // Apply slippage and fee simulation based on paper mode enablement
        var fillPrice = ApplyPaperSlippage(
            request.ReferencePrice ?? 0m,
            request.Side,
            request.PaperRealismEnabled ? request.PaperSlippageBps : 0);

        // The fee is charged on the full requested quantity, since every paper order is reported
        // as fully filled here.
        var fee = ComputePaperFee(
            request.RequestedQuantity,
            fillPrice,
            request.PaperRealismEnabled ? request.PaperFeeRatePercent : 0,
            request.MarketType);

        return ValueTask.FromResult(new LiveOrderStatusResult(
            ExecutionMode,
            request.LocalOrderId,
            "filled",
            request.BrokerOrderId,
            request.PaperRealismEnabled
                ? "Paper orders fill immediately with realistic fee/slippage settings."
                : "Paper orders fill immediately.",
            request.RequestedQuantity,
            fillPrice,
            fee,
            DateTimeOffset.UtcNow,
            request.OriginalClientOrderId));
    }

    public ValueTask<LiveExecutionReconciliation> ReconcileAsync(LiveExecutionReconciliationRequest request, CancellationToken cancellationToken = default)
    {
        var (baseAsset, quoteAsset) = ExchangeSpotAssetResolver.Resolve(request.Symbol);

        return ValueTask.FromResult(new LiveExecutionReconciliation(
            ExecutionMode: ExecutionMode,
            ReconciledAt: DateTimeOffset.UtcNow,
            BaseAsset: baseAsset,
            QuoteAsset: quoteAsset,
            LocalCash: request.LocalCash,
            LocalPositionQuantity: request.LocalPositionQuantity,
            LocalPositionAveragePrice: request.LocalPositionAveragePrice,
            ExchangeCash: request.LocalCash,
            ExchangePositionQuantity: request.LocalPositionQuantity,
            Message: "Paper reconciliation mirrors the bot's in-memory cash and position state."));
    }

    /// <summary>
    /// Walks the order-book depth and returns the simulated (fillQuantity, vwapPrice).
    /// </summary>
    private static (decimal FillQuantity, decimal VwapPrice) MatchAgainstOrderBook(
        LiveOrderRequest request,
        OrderBookSnapshot book)
    {
        // Walk the book on the correct side from the BEST quote outward:
        //   BUY  consumes ASKS, lowest price first;
        //   SELL consumes BIDS, highest price first.
        // Snapshot order/pricing is the engine's job, not the snapshot builder's, so this is
        // sorted here rather than relying on the exchange's return order.
        var levels = request.Side == OrderSide.Buy
            ? book.Asks.OrderBy(static level => level.Price).ToList()           // ASC = best ask first
            : book.Bids.OrderByDescending(static level => level.Price).ToList(); // DESC = best bid first
        var remaining = request.Quantity;
        var notional = 0m;
        var filledQuantity = 0m;

        foreach (var level in levels)
        {
            // Stops once the order is filled so deeper levels add nothing to the notional.
            if (remaining <= 0)
            {
                break;
            }

            var consumed = Math.Min(remaining, level.Quantity);
            notional += consumed * level.Price;
            filledQuantity += consumed;
            remaining -= consumed;
        }

        // Example: buying 3 against asks 1@100 and 5@101 gives notional 100+202=302 over 3, a VWAP
        // of about 100.67.
        var vwap = filledQuantity > 0 ? notional / filledQuantity : 0m;
        return (filledQuantity, vwap);
    }

    private static LiveOrderExecution BuildRejectedExecution(LiveOrderRequest request, string message)
    {
        var fill = new Fill
        {
            OrderId = request.ClientOrderId,
            Market = request.MarketType,
            Symbol = request.Symbol,
            Side = request.Side,
            Quantity = 0m,
            Price = request.ReferencePrice,
            Fee = 0m,
            Timestamp = request.RequestedAt
        };

        return new LiveOrderExecution(
            ExecutionMode: "paper",
            Status: "rejected",
            Fill: fill,
            ClientOrderId: request.ClientOrderId,
            BrokerOrderId: request.ClientOrderId,
            Message: message,
            RequestedQuantity: request.Quantity,
            FilledQuantity: 0m,
            OriginalClientOrderId: request.OriginalClientOrderId);
    }

    /// <summary>
    /// Applies slippage to the reference price based on order side.
    /// BUY orders get worse (higher) price, SELL orders get worse (lower) price.
    /// </summary>
    private static decimal ApplyPaperSlippage(decimal referencePrice, OrderSide side, decimal slippageBps)
    {
        // A zero or negative price is passed through unchanged so a missing price stays visibly
        // zero.
        if (referencePrice <= 0 || slippageBps <= 0)
        {
            return referencePrice;
        }

        // Example: 25 bps turns a buy at 100 into 100.25 and a sell at 100 into 99.75.
        var slippageMultiplier = slippageBps / 10_000m;
        return side == OrderSide.Buy
            ? referencePrice * (1m + slippageMultiplier)
            : referencePrice * (1m - slippageMultiplier);
    }

    /// <summary>
    /// Computes simulated fee for the fill based on market type conventions.
    /// Spot: fee = qty * price * rate (applied to notional)
    /// Futures CM: fee = qty * rate * price
    /// Futures UM: fee = qty * price * rate
    /// </summary>
    private static decimal ComputePaperFee(decimal quantity, decimal fillPrice, decimal feeRatePercent, string marketType)
    {
        if (quantity <= 0 || fillPrice <= 0 || feeRatePercent <= 0)
        {
            return 0m;
        }

        // The rate is given in percent, so 0.1 becomes 0.001; 2 units at 100 then cost 0.2 in fee.
        var rateMultiplier = feeRatePercent / 100m;
        var normalizedMarket = (marketType ?? string.Empty).Trim().ToLowerInvariant();

        // Every branch computes quantity × price × rate, so market type does not change the
        // result.
        return normalizedMarket switch
        {
            "cm" => quantity * rateMultiplier * fillPrice,
            "um" => quantity * fillPrice * rateMultiplier,
            _ => quantity * fillPrice * rateMultiplier
        };
    }
}
