using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// Размер позиции模式.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PositionSizingKind
{
    /// <summary>
    /// Фиксированный размер позиции (число单位).
    /// </summary>
    FixedQuantity = 0,

    /// <summary>
    /// Фиксированное cash size.
    /// </summary>
    FixedCashAmount = 1,

    /// <summary>
    /// Процент от капитала.
    /// </summary>
    PercentOfCapital = 2,
}
