using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst.Capability;

/// <summary>
/// Semantic type for a comparison-family catalog entry.
/// </summary>
[JsonConverter(typeof(CamelCaseStringEnumConverter))]
public enum OperatorKind
{
    /// <summary>
    /// Serialised in camelCase, for example "simpleComparison".
    /// </summary>
    SimpleComparison,
    ParameterizedComparison,
    CrossDirection,
    LogicalGroup,
}
