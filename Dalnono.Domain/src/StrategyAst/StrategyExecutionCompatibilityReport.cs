/*
 * Holds a compatibility check's overall level and its issues, along with the evaluator mode and
 * environment that were checked.
 */
namespace Dalnono.Domain.StrategyAst;

public sealed record StrategyExecutionCompatibilityReport(
    StrategyExecutionCompatibilityLevel Level,
    IReadOnlyList<StrategyExecutionCompatibilityIssue> Issues,
    StrategyEvaluatorMode EvaluatorMode,
    StrategyExecutionEnvironment Environment)
{
    /// <summary>
    /// True when any issue has Error severity; Level is not consulted.
    /// </summary>
    public bool HasErrors => Issues.Any(issue => issue.Severity == StrategyExecutionCompatibilitySeverity.Error);
}
