using Dalnono.Domain.Trading;

namespace Dalnono.Backtest.Abstractions;

/// <summary>
/// Adjusts the raw fill price; the engine passes the result on to the fee model.
/// </summary>
public interface ISlippageModel
{
    /// <summary>
    /// Applies a realistic offset to a raw fill price. In backtests this is how adverse
    /// fill bias is simulated.
    /// </summary>
    decimal Apply(Order order, decimal rawPrice);
}
