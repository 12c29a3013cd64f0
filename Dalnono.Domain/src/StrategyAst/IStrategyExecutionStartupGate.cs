namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// Common startup checks for strategy execution paths.
/// Active flows should call EnsureCanStart before they run.
/// </summary>
public interface IStrategyExecutionStartupGate
{
    /// <summary>
    /// Check only reports. EnsureCanStart is the call meant to stop a run from starting.
    /// </summary>
    StrategyExecutionCompatibilityReport Check(StrategyExecutionStartupRequest request);
    StrategyExecutionCompatibilityReport EnsureCanStart(StrategyExecutionStartupRequest request);
}
