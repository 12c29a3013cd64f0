/*
 * Holds the data a portfolio backtest works with: an immutable run configuration, a mutable state
 * for each symbol with its position, last signal and recent events, and a snapshot of cash, equity
 * and profit figures at a point in time.
 */
using Dalnono.Application.Backtest.Abstractions;
using Dalnono.Domain.Backtest;
using Dalnono.Domain.Market;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Signals;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;

namespace Dalnono.Backtest.PortfolioBacktest;

/// <summary>
/// The trailing parameters are optional, so any that callers omit stay null, and Leverage defaults
/// to 1.
/// </summary>
public sealed record PortfolioBacktestConfig(
    IReadOnlyList<string> Symbols,
    string Interval,

    DateTimeOffset StartTime,
    DateTimeOffset EndTime,

    decimal InitialCash,

    StrategyConfig Strategy,
    ExecutionConfig Execution,
    RiskConfig Risk,
    PositionSizingConfig PositionSizing,

    DateTimeOffset? TradeStartTime = null,
    IReadOnlyList<BacktestActiveInterval>? ActiveIntervals = null,

    StrategyPipelineDefinition? StrategyPipeline = null,
    BacktestStrategySettings? StrategySettings = null,

    RiskProfile? RiskProfile = null,
    PositionProtectionSettings? PositionProtection = null,
    TradeFilterOptions? TradeFilter = null,

    int Leverage = 1
);

/// <summary>
/// Unlike the records, the position and last signal can be reassigned after construction, while
/// Symbol is set only at initialization and defaults to an empty string.
/// </summary>
public sealed class SymbolRuntimeState
{
    public string Symbol { get; init; } = string.Empty;

    public Position? CurrentPosition { get; set; }
    public Signal? LastSignal { get; set; }

    /// <summary>
    /// The list reference cannot be replaced, but its contents can still be changed.
    /// </summary>
    public List<RuntimeEvent> RecentEvents { get; } = new();
}

public sealed record RuntimeEvent(
    DateTimeOffset Time,
    string Symbol,
    string Type,
    string Message
);

public sealed record PortfolioEquityPoint(
    DateTimeOffset Time,
    decimal Cash,
    decimal Equity,
    decimal RealizedPnl,
    decimal UnrealizedPnl,
    int OpenPositionCount
);
