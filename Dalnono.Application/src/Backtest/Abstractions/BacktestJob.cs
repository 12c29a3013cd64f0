using Dalnono.Domain.Risk;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;

namespace Dalnono.Application.Backtest.Abstractions;

/// <summary>
/// Job definition for a backtest run. Only minimal fields are persisted in Redis.
/// Full actualized configs (result JSON, DSL, strategy code) are kept in-memory by the runner thread.
/// </summary>
public sealed class BacktestJob
{
    /// <summary>Unique job identifier.</summary>
    public string JobId { get; set; }

    /// <summary>Market type (e.g. "crypto").</summary>
    public string MarketType { get; set; }

    /// <summary>Legacy single symbol slot kept for compatibility.</summary>
    public string Symbol { get; set; }

    /// <summary>Normalized full symbol set for the job. Portfolio jobs should contain more than one symbol.</summary>
    public IReadOnlyList<string> Symbols { get; set; } = Array.Empty<string>();

    /// <summary>Candle interval (e.g. "1m", "1h").</summary>
    public string Interval { get; set; }

    /// <summary>Inclusive backtest start time.</summary>
    public DateTimeOffset Start { get; set; }

    /// <summary>Inclusive backtest end time.</summary>
    public DateTimeOffset End { get; set; }

    /// <summary>Mutable per-symbol trade-eligibility start time.</summary>
    public DateTimeOffset? TradeStartTime { get; set; }

    /// <summary>Effective replayable real-trading coverage intervals clipped to the requested backtest range.</summary>
    public IReadOnlyList<BacktestActiveInterval>? ActiveIntervals { get; set; }

    /// <summary>Strategy code (e.g. "MACD_ZeroAxis") or null when using a stored pipeline definition by id.</summary>
    public string? StrategyCode { get; set; }

    /// <summary>Snapshot of the business strategy configuration used for this job.</summary>
    public Dictionary<string, object?>? StrategyConfig { get; set; }

    /// <summary>Snapshot of the full user-authored pipeline definition for canonical AST compile.</summary>
    public StrategyPipelineDefinition? StrategyDefinition { get; set; }

    /// <summary>Canonical AST for this run.</summary>
    public StrategyAst? StrategyAst { get; set; }

    /// <summary>Stored pipeline definition id path (mutual exclusive with StrategyCode).</summary>
    public string? StrategyDefinitionId { get; set; }

    /// <summary>Initial portfolio equity.</summary>
    public decimal InitialCapital { get; set; }

    /// <summary>Per-order fee rate. Null means the downstream default is used.</summary>
    public decimal? FeeRate { get; set; }

    /// <summary>Per-fill slippage rate. Null means the downstream default is used.</summary>
    public decimal? SlippageRate { get; set; }

    /// <summary>Capital/risk settings.</summary>
    public MoneyManagementConfig? MoneyManagement { get; set; }

    /// <summary>Serialized CapitalManagementType toggle.</summary>
    public string? CapitalManagementType { get; set; }

    /// <summary>FixedCapital amount or null for non-fixed modes.</summary>
    public decimal? FixedAmount { get; set; }

    /// <summary>Percentage-of-equity rate or null for non-percentage modes.</summary>
    public decimal? Percentage { get; set; }

    /// <summary>Expanded futures risk profile used by order policy decisions.</summary>
    public RiskProfile? RiskProfile { get; set; }

    /// <summary>Precise order-policy settings.</summary>
    public PositionProtectionSettings? PositionProtection { get; set; }

    /// <summary>Trade-rule toggles plus advanced filter payload.</summary>
    public TradeFilterOptions? TradeFilter { get; set; }

    /// <summary>Temporary user stake/exit overrides.</summary>
    public BacktestStrategyOverrides? StrategyOverrides { get; set; }

    /// <summary>Final-test settings for bootstrap replay and permutations.</summary>
    public FinalBacktestExecutionConfig? FinalExecution { get; set; }

    /// <summary>Optional pre-job coverage preparation result.</summary>
    public BacktestCoveragePreparationResult? CoveragePreparation { get; set; }
}
