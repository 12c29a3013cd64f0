/*
 * How far a risk rule is supported, read from and written to JSON by member name.
 */
using System.Text.Json.Serialization;

namespace Dalnono.Domain.Validation;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RiskRuleCapability
{
    Executed,
    ExecutedWithDifferentSemantics,
    PartiallySupported,
    NotExecuted
}
