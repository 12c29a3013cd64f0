using Dalnono.Domain.Trading;

namespace Dalnono.Backtest.Abstractions;

/// <summary>
/// Fee is charged only after a fill price exists, so slippage is applied before fees.
/// </summary>
public interface IFeeModel
{
    /// <summary>
    /// Computes the fee for a completed fill. Notional is Quantity * FillPrice — the order
    /// does not carry its own price, so the engine supplies the fill price it already
    /// computed via ISlippageModel.
    /// </summary>
    decimal Calculate(Order order, decimal fillPrice);
}
