using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using static Dalnono.Domain.Trading.MoneyManagementMath;

namespace Dalnono.Domain.Trading;

/// <summary>
/// Serialized by name; Unknown is the default value (zero) for an unset field.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CapitalMode
{
    Unknown,
    QuoteAmount,
    BaseQuantity,
    EquityPercent,
}
