using Dalnono.Domain.Backtest;
using Dalnono.Domain.Risk;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;
using Dalnono.Domain.Validation;

namespace Dalnono.Application.Backtest.Abstractions;

/// <summary>
/// JSON-serialized snapshot of a backtest job stored in Redis. Contains everything a subscriber needs
/// without re-executing the backtest (used by consumers to query status and results).
/// </summary>
public sealed class BacktestJobState
{
    /// <summary>Unique job identifier.</summary>
    public string JobId { get; set; }

    /// <summary>Current lifecycle status.</summary>
    public BacktestJobStatus Status { get; set; }

    /// <summary>Market type (e.g. "crypto").</summary>
    public string MarketType { get; set; } = string.Empty;

    /// <summary>Legacy single symbol string kept for old snapshots and UI compatibility.</summary>
    public string Symbol { get; set; } = string.Empty;

    /// <summary>Normalized full symbol set for portfolio-capable backtests.</summary>
    public IReadOnlyList<string> Symbols { get; set; } = Array.Empty<string>();

    /// <summary>Candle interval (e.g. "1m", "1h").</summary>
    public string Timeframe { get; set; } = string.Empty;

    /// <summary>Business strategy identifier.</summary>
    public string StrategyCode { get; set; } = string.Empty;

    /// <summary>Snapshot of the user-supplied strategy configuration for historical replay.</summary>
    public Dictionary<string, object?>? StrategyConfig { get; set; }

    /// <summary>Stored pipeline definition id path.</summary>
    public string? StrategyDefinitionId { get; set; }

    /// <summary>Snapshot of the full user-authored pipeline definition.</summary>
    public StrategyPipelineDefinition? StrategyDefinition { get; set; }

    /// <summary>Backtest AST snapshot.</summary>
    public StrategyAst? StrategyAst { get; set; }

    /// <summary>Initial portfolio equity used by the job.</summary>
    public decimal? InitialCapital { get; set; }

    /// <summary>Capital/risk toggle applied by the job.</summary>
    public string? CapitalManagementType { get; set; }

    /// <summary>Typed per-order fee rate, or null for the downstream default.</summary>
    public decimal? FeeRate { get; set; }

    /// <summary>Typed per-fill slippage rate, or null for the downstream default.</summary>
    public decimal? SlippageRate { get; set; }

    /// <summary>Typed money-management snapshot.</summary>
    public MoneyManagementConfig? MoneyManagement { get; set; }

    /// <summary>Serialized FixedCapital amount when applicable.</summary>
    public decimal? FixedAmount { get; set; }

    /// <summary>Serialized Percentage rate when applicable.</summary>
    public decimal? Percentage { get; set; }

    /// <summary>Expanded risk profile snapshot.</summary>
    public RiskProfile? RiskProfile { get; set; }

    /// <summary>Precise order-policy settings snapshot.</summary>
    public PositionProtectionSettings? PositionProtection { get; set; }

    /// <summary>Trade-rule and advanced filter snapshot.</summary>
    public TradeFilterOptions? TradeFilter { get; set; }

    /// <summary>Temporary stake and exit overrides. Strategy and DSL remain unchanged.</summary>
    public BacktestStrategyOverrides? StrategyOverrides { get; set; }

    /// <summary>Final-test settings used by this job.</summary>
    public FinalBacktestExecutionConfig? FinalExecution { get; set; }

    /// <summary>Idempotent preflight execution summary persisted across worker/API processes.</summary>
    public PreflightReport? PreflightReport { get; set; }

    /// <summary>Inclusive backtest start time. Preserved so the job can be recorded/restarted after an interruption.</summary>
    public DateTimeOffset Start { get; set; }

    /// <summary>Inclusive backtest end time. Preserved so the job can be recorded/restarted after an interruption.</summary>
    public DateTimeOffset End { get; set; }

    /// <summary>Mutable per-symbol trade-eligibility start time preserved separately from contiguous parent reporting.</summary>
    public DateTimeOffset? TradeStartTime { get; set; }

    /// <summary>Immutable per-symbol tradable eligibility intervals preserved across worker/API processes.</summary>
    public IReadOnlyList<BacktestActiveInterval>? ActiveIntervals { get; set; }

    /// <summary>Completion percentage in [0..100].</summary>
    public int Percent { get; set; }

    /// <summary>Number of bars processed so far.</summary>
    public long ProcessedBars { get; set; }

    /// <summary>Total number of bars to process.</summary>
    public long TotalBars { get; set; }

    /// <summary>Backtest result (populated on completion).</summary>
    public BacktestResult? Result { get; set; }

    /// <summary>Failure reason or other message.</summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>Error description on failure (if any).</summary>
    public string? Error { get; set; }

    /// <summary>UTC timestamp of last mutation.</summary>
    public DateTimeOffset UpdatedAt { get; set; }
}
