namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// 交叉条件节点。用于两个时间序列之间的上穿/下穿判断。
/// 常见场景：EMA10 上穿 EMA20（上穿）、EMA10 下穿 EMA20（下穿）、
/// 或价格上穿/下穿某个指标。
/// </summary>
public sealed record CrossConditionAst : ConditionNodeAst
{
    /// <summary>交叉的快线。可以是价格字段、指标、或指标+历史引用。</summary>
    public ValueNodeAst? Left { get; init; }

    /// <summary>up（上穿）或 down（下穿）。</summary>
    public CrossDirection Direction { get; init; }

    /// <summary>交叉的慢线。可以是价格字段、指标、或指标+历史引用。</summary>
    public ValueNodeAst? Right { get; init; }
}
