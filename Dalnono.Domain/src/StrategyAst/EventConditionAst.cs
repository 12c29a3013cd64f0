/*
 * Condition naming an event type, with parameters keyed case-insensitively by default.
 */
namespace Dalnono.Domain.StrategyAst;

public sealed record EventConditionAst : ConditionNodeAst
{
    public string EventType { get; init; } = string.Empty;

    public Dictionary<string, object?> Parameters { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
