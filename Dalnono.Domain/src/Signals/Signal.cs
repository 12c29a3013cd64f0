/*
 * Carries a signal type with an optional reason and strength; None() yields defaults.
 */
namespace Dalnono.Domain.Signals;

public sealed class Signal
{
    public SignalType Type { get; init; }
    public string? Reason { get; init; }
    public decimal? Strength { get; init; }

    public static Signal None() => new Signal();
}
