/*
 * A filter outcome pairs an allow flag with a reason and a state. The factories keep these
 * consistent: Allow alone sets IsAllowed to true, while Block and Cooldown both deny.
 */
namespace Dalnono.Domain.Trading.Filters;

public sealed record TradeFilterDecision(bool IsAllowed, string Reason, FilterState State)
{
    public static TradeFilterDecision Allow(string reason)
    {
        return new TradeFilterDecision(true, reason, FilterState.Allow);
    }

    public static TradeFilterDecision Block(string reason)
    {
        return new TradeFilterDecision(false, reason, FilterState.Block);
    }

    public static TradeFilterDecision Cooldown(string reason)
    {
        return new TradeFilterDecision(false, reason, FilterState.Cooldown);
    }
}
