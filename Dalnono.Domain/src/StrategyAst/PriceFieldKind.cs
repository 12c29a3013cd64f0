using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// 价格字段Тип.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PriceFieldKind
{
    /// <summary>
    /// Цена открытия.
    /// </summary>
    Open = 0,

    /// <summary>
    /// 最高价.
    /// </summary>
    High = 1,

    /// <summary>
    /// 最低价.
    /// </summary>
    Low = 2,

    /// <summary>
    /// 收盘价.
    /// </summary>
    Close = 3,
}
