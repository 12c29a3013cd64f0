using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// Направление пересечения.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CrossDirection
{
    /// <summary>
    /// Золотой крест：比较left快线Снизу Вверх穿越right慢线.
    /// </summary>
    GoldenCross = 0,

    /// <summary>
    /// Мертвый крест：比较left快线Сверху Вниз穿越right慢线.
    /// </summary>
    DeathCross = 1,
    Up = GoldenCross,
    Above = GoldenCross,
    Below = DeathCross,
    CrossDown = DeathCross,
}
