using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// 条件组逻辑操作符.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConditionGroupOperator
{
    /// <summary>
    /// 且：所有子条件рез必须为 true.
    /// </summary>
    And = 0,

    /// <summary>
    /// 或：任一子条件рез为 true.
    /// </summary>
    Or = 1,

    /// <summary>
    /// 非：子条件рез取反（子条件必须只有 1个）.
    /// </summary>
    Not = 2,
}
