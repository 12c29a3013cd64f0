/*
 * Groups a backtest run's strategy pipeline, risk, protection, money-management, filter and
 * leverage settings into one immutable record, with Sources mapping each execution parameter to
 * where its value came from.
 */
using System.Collections.Generic;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;

namespace Dalnono.Application.Backtest;

/// <summary>
/// Record equality compares all seven members, but Sources uses its own Equals, which for a plain
/// Dictionary means reference equality.
/// </summary>
public sealed record FinalBacktestExecutionConfig(
    StrategyPipelineDefinition StrategyPipeline,
    RiskProfile RiskProfile,
    PositionProtectionSettings PositionProtection,
    MoneyManagementConfig MoneyManagement,
    TradeFilterOptions TradeFilter,
    int Leverage,
    IReadOnlyDictionary<BacktestExecutionParameter, BacktestParameterSource> Sources);
