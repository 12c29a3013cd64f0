namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// Identifies which evaluator shape the input uses — Legacy DSL strategy or DalnonoStrategyDocument / StrategyDefinitionBody.
/// </summary>
public enum StrategyExecutionSourceKind
{
    /// <summary>
    /// AstBacked means the strategy is defined by an AST document, while PureLegacy means it has
    /// only the legacy DSL.
    /// </summary>
    AstBacked = 0,
    PureLegacy = 1,
    LegacyTemplate = PureLegacy,
    StrategyDefinition = AstBacked,
    StrategyAst = AstBacked,
    LegacyStrategy = PureLegacy,
}

/// <summary>
/// Severity of a compatibility issue.
/// </summary>
public enum StrategyExecutionCompatibilitySeverity
{
    /// <summary>
    /// The numeric order rises with severity, so the highest value across issues gives the worst
    /// one.
    /// </summary>
    Info = 0,
    Warning = 1,
    Error = 2,
}

/// <summary>
/// Overall compatibility result for executing the strategy in a given environment.
/// </summary>
public enum StrategyExecutionCompatibilityLevel
{
    /// <summary>Strategy can run in the target environment without warnings.</summary>
    Compatible = 0,
    /// <summary>Strategy can run but has warnings (e.g. execution-irrelevant strategy metadata).</summary>
    CompatibleWithWarnings = 1,
    /// <summary>Strategy cannot run in the target environment.</summary>
    Incompatible = 2,
}

/// <summary>
/// Which execution pipeline workflow will use a strategy.
/// </summary>
public enum StrategyExecutionEnvironment
{
    /// <summary>
    /// Different environments can give different compatibility levels for the same strategy.
    /// </summary>
    Backtest = 0,
    Live = 1,
    Replay = 2,
    BacktestIsolated = Backtest,
    Preview = 3,
    HostExecutionBrowser = 4,
    Auto = 5,
}
