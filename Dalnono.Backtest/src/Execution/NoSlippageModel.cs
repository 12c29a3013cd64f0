/*
 * Passes the raw price through unchanged as the fill price, rejecting only a null order.
 */
using Dalnono.Backtest.Abstractions;
using Dalnono.Domain.Trading;

namespace Dalnono.Backtest.Execution;

public sealed class NoSlippageModel : ISlippageModel
{
    public decimal Apply(Order order, decimal rawPrice)
    {
        if (order is null)
        {
            throw new ArgumentNullException(nameof(order));
        }

        return rawPrice;
    }
}
