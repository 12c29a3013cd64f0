/*
 * Decides whether a strategy execution may start, based on a request's source kind, evaluator
 * mode, environment and optional AST. Check applies ordered rules. PureLegacy requests must use
 * CustomDsl and must carry no AST, while AstBacked requests must carry one. Requests of any other
 * source kind go to StrategyExecutionCompatibilityAnalyzer. EnsureCanStart runs Check and turns an
 * Incompatible report into a thrown exception. When a test seam override is installed, it answers
 * both methods in place of all of these rules.
 */
namespace Dalnono.Domain.StrategyAst;

public static class StrategyExecutionStartupGate
{
    /// <summary>
    /// Reported both when an AstBacked request lacks an AST and when a PureLegacy request supplies
    /// one, so the code alone does not tell the two cases apart.
    /// </summary>
    public const string CodeStrategyAstMissing = "execution_strategy_ast_missing";
    public const string CodePureLegacyAstModeUnsupported = "execution_pure_legacy_ast_mode_unsupported";

    public static StrategyExecutionCompatibilityReport Check(StrategyExecutionStartupRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The override is read once per call, and when present it replaces every rule below.
        var seam = StrategyExecutionStartupGateTestSeam.CurrentOverride;
        if (seam != null)
        {
            return seam.Check(request);
        }

        // The mode rule runs first. A PureLegacy request with the wrong mode and an AST therefore
        // reports only the mode issue.
        if (request.SourceKind == StrategyExecutionSourceKind.PureLegacy && request.EvaluatorMode != StrategyEvaluatorMode.CustomDsl)
        {
            return new StrategyExecutionCompatibilityReport(
                StrategyExecutionCompatibilityLevel.Incompatible,
                new[]
                {
                    new StrategyExecutionCompatibilityIssue(
                        CodePureLegacyAstModeUnsupported,
                        StrategyExecutionCompatibilitySeverity.Error,
                        $"SourceKind=PureLegacy requires EvaluatorMode=CustomDsl but the start-up request supplied {request.EvaluatorMode}.",
                        RelatedNodeId: "sourceKind")
                },
                request.EvaluatorMode,
                request.Environment);
        }

        if (request.SourceKind == StrategyExecutionSourceKind.AstBacked && request.Strategy is null)
        {
            return new StrategyExecutionCompatibilityReport(
                StrategyExecutionCompatibilityLevel.Incompatible,
                new[]
                {
                    new StrategyExecutionCompatibilityIssue(
                        CodeStrategyAstMissing,
                        StrategyExecutionCompatibilitySeverity.Error,
                        $"SourceKind=AstBacked requires a non-null StrategyAst for evaluator={request.EvaluatorMode} but the start-up request did not supply one.",
                        RelatedNodeId: "strategyAst")
                },
                request.EvaluatorMode,
                request.Environment);
        }

        if (request.SourceKind == StrategyExecutionSourceKind.PureLegacy && request.Strategy is not null)
        {
            return new StrategyExecutionCompatibilityReport(
                StrategyExecutionCompatibilityLevel.Incompatible,
                new[]
                {
                    new StrategyExecutionCompatibilityIssue(
                        CodeStrategyAstMissing,
                        StrategyExecutionCompatibilitySeverity.Error,
                        "SourceKind=PureLegacy must not supply a canonical StrategyAst; the legacy path will synthesise its own AST from the template id and config.",
                        RelatedNodeId: "strategyAst")
                },
                request.EvaluatorMode,
                request.Environment);
        }

        // Reaching here means PureLegacy with CustomDsl and no AST, which passes with an empty
        // issue list and never reaches the analyzer.
        if (request.SourceKind == StrategyExecutionSourceKind.PureLegacy)
        {
            return new StrategyExecutionCompatibilityReport(
                StrategyExecutionCompatibilityLevel.Compatible,
                Array.Empty<StrategyExecutionCompatibilityIssue>(),
                request.EvaluatorMode,
                request.Environment);
        }

        // For AstBacked requests the earlier null check backs the null-forgiving operator, and the
        // analyzer's report is returned as it is.
        return StrategyExecutionCompatibilityAnalyzer.Analyze(
            request.Strategy!,
            request.EvaluatorMode,
            request.Environment);
    }

    /// <summary>
    /// Throws StrategyExecutionCompatibilityException only for Incompatible reports. Any other
    /// level is returned, so callers still need to inspect warnings themselves.
    /// </summary>
    public static StrategyExecutionCompatibilityReport EnsureCanStart(StrategyExecutionStartupRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The seam is checked here as well as in Check, so an override also decides whether this
        // method throws.
        var seam = StrategyExecutionStartupGateTestSeam.CurrentOverride;
        if (seam != null)
        {
            return seam.EnsureCanStart(request);
        }

        var report = Check(request);
        // Only Level decides. A report at another level is returned even if HasErrors is true.
        if (report.Level == StrategyExecutionCompatibilityLevel.Incompatible)
        {
            throw new StrategyExecutionCompatibilityException(
                report,
                request.EvaluatorMode,
                request.Environment);
        }

        return report;
    }
}

/// <summary>
/// Strategy is optional because PureLegacy requests must leave it null, while the other three
/// properties must be set at initialisation.
/// </summary>
public sealed record StrategyExecutionStartupRequest
{
    public StrategyAst? Strategy { get; init; }

    public required StrategyEvaluatorMode EvaluatorMode { get; init; }

    public required StrategyExecutionEnvironment Environment { get; init; }

    public required StrategyExecutionSourceKind SourceKind { get; init; }
}
