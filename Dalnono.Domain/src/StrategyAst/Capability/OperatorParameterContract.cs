using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst.Capability;

/// <summary>
/// Declaration of expected left/right parameter requirements in a comparison operator context.
/// </summary>
[JsonConverter(typeof(CamelCaseStringEnumConverter))]
public enum OperatorParameterContract
{
    /// <summary>
    /// UpperRequired and NonNegativeToleranceRequired match the Between and Near operators.
    /// </summary>
    None,
    UpperRequired,
    NonNegativeToleranceRequired,
    Direction,
}
