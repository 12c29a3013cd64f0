namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// 条件组合节点：and / or。
/// </summary>
public sealed record ConditionGroupAst : ConditionNodeAst
{
    /// <summary>and 或 or。</summary>
    public ConditionGroupOperator Operator { get; init; }

    /// <summary>
    /// An empty list is allowed by the type; its truth value depends on the evaluator, not this
    /// record.
    /// </summary>
    public List<ConditionNodeAst> Conditions { get; init; } = [];
}
