/*
 * Kinds of decision trace entries.
 */
namespace Dalnono.Domain.Validation;

public enum DecisionTraceType
{
    NoAction,
    EntrySignal,
    ExitSignal,
    StopLoss,
    TakeProfit,
    OrderRejected,
    OrderFilled,
    /// <summary>
    /// PositionClosed equals OrderFilled rather than being a separate kind.
    /// </summary>
    BuySignal = EntrySignal,
    SellSignal = ExitSignal,
    PositionClosed = OrderFilled,
}
