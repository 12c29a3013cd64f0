/*
 * Pairs an optional condition tree with a list of actions to form one strategy rule.
 */
namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// 策略规则：条件 + 动作。
/// </summary>
public sealed record RuleAst
{
    public string? Id { get; init; }

    public string? Name { get; init; }

    public ConditionNodeAst? Condition { get; init; }

    /// <summary>
    /// Defaults to empty, so a rule with no actions gets an empty list rather than null.
    /// </summary>
    public List<ActionAst> Actions { get; init; } = [];
}
