/*
 * Charges a fee proportional to traded notional: quantity times fill price times a fixed
 * non-negative rate set at construction.
 */
using Dalnono.Backtest.Abstractions;
using Dalnono.Domain.Trading;

namespace Dalnono.Backtest.Execution;

public sealed class PercentageFeeModel : IFeeModel
{
    private readonly decimal _rate;

    public PercentageFeeModel(decimal rate)
    {
        if (rate < 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(rate), "Fee rate cannot be negative.");
        }

        _rate = rate;
    }

    public decimal Calculate(Order order, decimal fillPrice)
    {
        if (order is null)
        {
            throw new ArgumentNullException(nameof(order));
        }

        if (fillPrice < 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(fillPrice), "Fill price cannot be negative.");
        }

        // Example: 2 units at a fill price of 100 with rate 0.001 gives 2 * 100 * 0.001 = 0.2.
        return order.Quantity * fillPrice * _rate;
    }
}
