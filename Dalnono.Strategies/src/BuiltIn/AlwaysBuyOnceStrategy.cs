/*
 * Emits one Buy signal the first time it is evaluated with no open position, then no signal
 * thereafter.
 */
using System;
using Dalnono.Backtest.Backtest;
using Dalnono.Domain.Signals;
using Dalnono.Strategies.Abstractions;

namespace Dalnono.Strategies.BuiltIn;

public sealed class AlwaysBuyOnceStrategy : IStrategy
{
    /// <summary>
    /// Never reset, so a reused instance stays silent after its single buy.
    /// </summary>
    private bool _hasBought;

    public string Name => "Always Buy Once";

    public Signal Evaluate(StrategyContext context)
    {
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        if (_hasBought)
        {
            return Signal.None();
        }

        // A null position fails this pattern and so counts as flat.
        if (context.CurrentPosition is { IsFlat: false })
        {
            return Signal.None();
        }

        _hasBought = true;

        return new Signal
        {
            Type = SignalType.Buy,
            Reason = "First entry"
        };
    }
}
