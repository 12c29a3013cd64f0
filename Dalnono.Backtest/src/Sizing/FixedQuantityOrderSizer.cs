/*
 * Sizing ignores the signal's content and the context's state; both are only null-checked before
 * the quantity validated in the constructor is returned.
 */
using Dalnono.Domain.Signals;
using Dalnono.Backtest.Abstractions;
using Dalnono.Backtest.Backtest;

namespace Dalnono.Backtest.Sizing;

/// <summary>
/// Order sizer that returns the same fixed quantity for every signal.
/// </summary>
public sealed class FixedQuantityOrderSizer : IOrderSizer
{
    private readonly decimal _quantity;

    public FixedQuantityOrderSizer(decimal quantity)
    {
        // Zero or negative values are rejected here, so every quantity this sizer returns is
        // strictly positive.
        if (quantity <= 0m)
            throw new ArgumentOutOfRangeException(nameof(quantity), "Quantity must be greater than zero.");

        _quantity = quantity;
    }

    public decimal GetOrderQuantity(Signal signal, StrategyContext context)
    {
        ArgumentNullException.ThrowIfNull(signal);
        ArgumentNullException.ThrowIfNull(context);
        return _quantity;
    }
}
