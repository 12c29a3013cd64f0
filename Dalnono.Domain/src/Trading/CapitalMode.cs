/*
 * Names how the capital for a trade is expressed, read from and written to JSON as text, with many
 * aliases folding into four values.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnono.Domain.Trading;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CapitalMode
{
    Unknown,
    QuoteAmount,
    BaseQuantity,
    EquityPercent,
    FixedValue = QuoteAmount,
    FixedAmount = QuoteAmount,
    Quote = QuoteAmount,
    FixedQuantity = BaseQuantity,
    Base = BaseQuantity,
    Percentage = EquityPercent,
    Percent = EquityPercent,
    NotConfigured = Unknown,
    Unspecified = Unknown,
    /// <summary>
    /// QuoteWithPosition folds into Unknown, not into QuoteAmount.
    /// </summary>
    QuoteWithPosition = Unknown,
}
