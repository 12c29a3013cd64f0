/*
 * Base sizing modes for money management, read from and written to JSON by member name.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnono.Domain.Trading;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MoneyManagementBaseSizingMode
{
    FixedAmount,
    EquityPercent,
    BaseQuantity,
    /// <summary>
    /// FixedQuantity equals BaseQuantity, and the four other aliases equal FixedAmount.
    /// </summary>
    FixedQuantity = BaseQuantity,
    Quote = FixedAmount,
    Fixed = FixedAmount,
    AbsoluteAmount = FixedAmount,
    CashAmount = FixedAmount,
}
