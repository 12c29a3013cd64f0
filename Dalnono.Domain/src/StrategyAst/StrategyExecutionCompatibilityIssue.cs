namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// Structured incompatibility report entry produced by
/// <see cref="StrategyExecutionCompatibilityAnalyzer"/>.
/// </summary>
/// <param name="Code">
/// Identifier from the enumerated set in the analyzer.
/// </param>
/// <param name="Severity">
/// <see cref="StrategyExecutionCompatibilitySeverity.Error"/> makes the report incompatible;
/// <see cref="StrategyExecutionCompatibilitySeverity.Warning"/> makes it compatible with warnings.
/// </param>
/// <param name="Message">Diagnostic text for humans.</param>
/// <param name="RelatedNodeId">
/// Optional path or id of the authoring node that triggered this issue (e.g.,
/// <c>rules[0].left</c>).
/// </param>
/// <param name="RelatedRuleId">
/// Optional rule id that the issue is scoped to. <c>null</c> means the issue is strategy-wide
/// (e.g., an unsupported top-level direction).
/// </param>
public sealed record StrategyExecutionCompatibilityIssue(
    string Code,
    StrategyExecutionCompatibilitySeverity Severity,
    string Message,
    string? RelatedNodeId = null,
    string? RelatedRuleId = null);
