/*
 * Immutable snapshot of bar counters, loss streak, drawdown percent and open position count, set
 * only through init-only properties.
 */
namespace Dalnono.Domain.StrategyAst;

public sealed record StrategyEvaluationState
{
    public int BarsSinceEntry { get; init; }
    public int BarsSinceExit { get; init; }
    public int ConsecutiveLosses { get; init; }
    public decimal CurrentDrawdownPercent { get; init; }
    public int OpenPositionCount { get; init; }
}
