using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// 仓位方向.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PositionSide
{
    /// <summary>
    /// Длинная позиция（суть 做多）.
    /// </summary>
    Long = 0,

    /// <summary>
    /// Короткая позиция（суть 做空）.
    /// </summary>
    Short = 1,
}
