using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// Стратегия AST内的比较операция符.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ComparisonOperator
{
    /// <summary>
    /// &gt; (greater than).
    /// </summary>
    GreaterThan = 0,

    /// <summary>
    /// &gt;= (greater than or equal).
    /// </summary>
    GreaterThanOrEqual = 1,

    /// <summary>
    /// &lt; (less than).
    /// </summary>
    LessThan = 2,

    /// <summary>
    /// &lt;= (less than or equal).
    /// </summary>
    LessThanOrEqual = 3,

    /// <summary>
    /// == (equal).
    /// </summary>
    Equal = 4,

    /// <summary>
    /// != (not equal).
    /// </summary>
    NotEqual = 5,

    /// <summary>
    /// 区间关系检查：需要上Номер字段.
    /// </summary>
    Between = 6,

    /// <summary>
    /// 接近判断：是否在容差范围内.
    /// </summary>
    Near = 7,
}
