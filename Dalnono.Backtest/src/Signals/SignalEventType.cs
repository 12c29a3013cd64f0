namespace Dalnono.Backtest.Signals;

/// <summary>
/// Whether a signal event opens a position or closes one.
/// </summary>
public enum SignalEventType
{
    Entry,
    Exit
}
