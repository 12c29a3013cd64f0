/*
 * Record of one strategy signal at a bar, with its reason and named decimal values.
 */
namespace Dalnono.Backtest.Signals;

public sealed record SignalEvent(
    DateTimeOffset Time,
    int BarIndex,
    string Symbol,
    string Interval,
    SignalEventType Type,
    SignalDirection Direction,
    string Reason,
    IReadOnlyDictionary<string, decimal> Values);
