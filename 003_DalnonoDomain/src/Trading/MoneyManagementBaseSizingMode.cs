using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using static Dalnono.Domain.Trading.MoneyManagementMath;

namespace Dalnono.Domain.Trading;

/// <summary>
/// Serialized by name; renaming a member breaks saved configurations.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MoneyManagementBaseSizingMode
{
    FixedAmount,
    EquityPercent,
    BaseQuantity
}
