/*
 * Fills an order at the next bar's open, first adjusting that price through the injected slippage
 * model and then charging the fee model on the adjusted price, so fees reflect slippage. The fill
 * copies the order's id, market, symbol, side, quantity and reason, and is stamped with the next
 * bar's open time.
 */
using Dalnono.Backtest.Abstractions;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Trading;

namespace Dalnono.Backtest.Execution;

public sealed class SimpleBarExecutionModel : IExecutionModel
{
    private readonly IFeeModel _feeModel;
    private readonly ISlippageModel _slippageModel;

    public SimpleBarExecutionModel(IFeeModel feeModel, ISlippageModel slippageModel)
    {
        _feeModel = feeModel ?? throw new ArgumentNullException(nameof(feeModel));
        _slippageModel = slippageModel ?? throw new ArgumentNullException(nameof(slippageModel));
    }

    public Fill? TryExecute(Order order, Candle signalBar, Candle? nextBar)
    {
        if (order is null)
        {
            throw new ArgumentNullException(nameof(order));
        }

        if (signalBar is null)
        {
            throw new ArgumentNullException(nameof(signalBar));
        }

        // With no following bar there is no price to fill at, so the order goes unfilled and null
        // is returned instead of throwing.
        if (nextBar is null)
        {
            return null;
        }

        // The signal bar is only null-checked; it contributes nothing to the fill price or
        // timestamp.
        var rawPrice = nextBar.Open;
        var fillPrice = _slippageModel.Apply(order, rawPrice);
        var fee = _feeModel.Calculate(order, fillPrice);

        return new Fill
        {
            OrderId = order.Id,
            Market = order.Market,
            Symbol = order.Symbol,
            Side = order.Side,
            Quantity = order.Quantity,
            Price = fillPrice,
            Fee = fee,
            Reason = order.Reason,
            Timestamp = nextBar.OpenTime
        };
    }
}
