namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// 比较条件节点。left 一般是指标或价格字段，right 可以是数值或字段。
/// 当 Operator 为 between 或 outside 时，Right 为较低边界，Upper 为较高边界。
/// </summary>
public sealed record ComparisonConditionAst : ConditionNodeAst
{
    /// <summary>
    /// Has no default value, so a comparison missing either side deserializes with a null
    /// operand for that side.
    /// </summary>
    public ValueNodeAst? Left { get; init; }

    /// <summary>eq、ne、gt、gte、lt、lte、between 或 outside。</summary>
    public ComparisonOperator Operator { get; init; }

    /// <summary>
    /// Has no default value, so a comparison missing it deserializes with a null right operand.
    /// </summary>
    public ValueNodeAst? Right { get; init; }

    /// <summary>
    /// between 或 outside 运算符的较高边界。
    /// 仅当 Operator 为 between 或 outside 时使用；其他运算符为 null。
    /// </summary>
    public ValueNodeAst? Upper { get; init; }

    /// <summary>
    /// 容差覆盖。当通过 JSON 传入时必须显式携带，仅用于测试覆盖。
    /// 正常运行时使用 MarketSemanticProfile 的默认容差。
    /// </summary>
    public decimal? Tolerance { get; init; }
}
