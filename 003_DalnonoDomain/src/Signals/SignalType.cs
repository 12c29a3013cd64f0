namespace Dalnono.Domain.Signals;

/// <summary>
/// Sell and CloseLong are separate values, so Sell can open a short.
/// </summary>
public enum SignalType
{
    None = 0,
    Buy = 1,
    Sell = 2,
    CloseLong = 3,
    CloseShort = 4
}
