/*
 * Wraps an inner condition with a lookback bar count and a minimum occurrence count, both
 * defaulting to one.
 */
namespace Dalnono.Domain.StrategyAst;

public sealed record OccurrenceConditionAst : ConditionNodeAst
{
    public ConditionNodeAst Condition { get; init; } = new EventConditionAst();

    public int LookbackBars { get; init; } = 1;

    public int MinOccurrences { get; init; } = 1;
}
