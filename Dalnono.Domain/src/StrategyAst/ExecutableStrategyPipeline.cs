/*
 * Builds an ExecutableStrategyPipeline record that bundles a pipeline definition with its legacy
 * execution mapping and humanized summaries. Create derives both the legacy mapping and the
 * executable AST from the definition. CreateFromDefinition instead uses a caller-supplied AST for
 * both. CreateFromAst and CreateFromLegacy first turn their inputs into a definition through
 * StrategyPipelineAdapter, then go through Create. A separate static seam holds a startup-gate
 * override that is scoped to the current async flow.
 */
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// Composition boundary after AST normalization and before legacy execution compatibility.
/// </summary>
public sealed record ExecutableStrategyPipeline(
    StrategyPipelineDefinition Definition,
    LegacyExecutionMappingResult LegacyExecution,
    string Summary,
    string EntrySummary,
    string ExitSummary);

/// <summary>
/// Chains the definition normalization output into the compatibility executor and AST summaries.
/// </summary>
public sealed class ExecutableStrategyPipelineFactory
{
    /// <summary>
    /// The factory has no fields, so one shared instance serves every caller.
    /// </summary>
    public static ExecutableStrategyPipelineFactory Default { get; } = new();

    public ExecutableStrategyPipeline Create(StrategyPipelineDefinition definition)
    {
        // Rejects null before any adapter runs.
        ArgumentNullException.ThrowIfNull(definition);

        var legacyExecution = StrategyPipelineAdapter.ToLegacyExecution(definition);
        var executableAst = StrategyPipelineAdapter.ToExecutableSignalAst(definition);
        var summary = StrategyAstHumanizer.Describe(executableAst);
        var (entrySummary, exitSummary) = StrategyAstHumanizer.DescribeEntryExit(executableAst);

        return new ExecutableStrategyPipeline(definition, legacyExecution, summary, entrySummary, exitSummary);
    }

    public ExecutableStrategyPipeline CreateFromDefinition(
        StrategyPipelineDefinition definition,
        StrategyAst executableAst,
        bool moneyManagementResolvedExternally = false)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(executableAst);

        // The mapping here comes from the supplied AST, not the definition, which is only carried
        // into the record; the flag is passed through to the adapter.
        var legacyExecution = StrategyPipelineAdapter.ToLegacyExecution(executableAst, moneyManagementResolvedExternally);
        var summary = StrategyAstHumanizer.Describe(executableAst);
        var (entrySummary, exitSummary) = StrategyAstHumanizer.DescribeEntryExit(executableAst);
        return new ExecutableStrategyPipeline(definition, legacyExecution, summary, entrySummary, exitSummary);
    }

    public ExecutableStrategyPipeline CreateFromAst(
        StrategyAst ast,
        TradeFilterOptions? tradeFilter = null,
        MoneyManagementConfig? moneyManagement = null)
    {
        // Normalizes into a definition so the AST path ends in the same Create logic as the
        // definition path.
        var definition = StrategyPipelineAdapter.FromAst(ast, tradeFilter, moneyManagement);
        return Create(definition);
    }

    public ExecutableStrategyPipeline CreateFromLegacy(
        string strategyTemplateId,
        IReadOnlyDictionary<string, object>? strategyConfig,
        Risk.RiskProfile? riskProfile = null,
        PositionProtectionSettings? positionProtection = null,
        TradeFilterOptions? tradeFilter = null,
        MoneyManagementConfig? moneyManagement = null,
        string? name = null,
        MarketContextAst? marketContext = null)
    {
        var definition = StrategyPipelineAdapter.FromLegacy(
            strategyTemplateId,
            strategyConfig,
            riskProfile,
            positionProtection,
            tradeFilter,
            moneyManagement,
            name,
            marketContext);

        return Create(definition);
    }
}

public static class StrategyExecutionStartupGateTestSeam
{
    /// <summary>
    /// AsyncLocal scopes the override to the logical call flow. Code awaited after Install sees it,
    /// while parallel flows keep their own value; Install(null) clears it.
    /// </summary>
    private static readonly AsyncLocal<IStrategyExecutionStartupGate?> _override = new();

    public static IStrategyExecutionStartupGate? CurrentOverride => _override.Value;

    public static void Install(IStrategyExecutionStartupGate? gate) => _override.Value = gate;
}
