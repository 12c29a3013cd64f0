/*
 * Trade outcomes for money management; None is zero, so it is the default.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnono.Domain.Trading;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MoneyManagementTradeResult
{
    None,
    Win,
    Loss,
    BreakEven,
    /// <summary>
    /// Alternate spelling with the same value.
    /// </summary>
    Breakeven = BreakEven,
}
