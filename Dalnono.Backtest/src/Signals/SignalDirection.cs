namespace Dalnono.Backtest.Signals;

/// <summary>
/// The side a signal event enters or exits.
/// </summary>
public enum SignalDirection
{
    Long,
    Short
}
