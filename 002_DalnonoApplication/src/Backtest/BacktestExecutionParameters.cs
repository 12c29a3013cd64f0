using System.Collections.Generic;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;

namespace Dalnono.Application.Backtest;

public enum BacktestParameterSource { Saved, Override, Request, ReadOnlyNodeSettings }

public enum BacktestExecutionParameter
{
    /// <summary>
    /// StrategyPipeline starts at 1, so the default value 0 is not a valid parameter and the
    /// following members count upward from it.
    /// </summary>
    StrategyPipeline = 1, RiskProfile, PositionProtection, MoneyManagement, TradeFilter, Leverage, SpreadPrice, Slippage,
    TradingFeePercent, SwapRatePercent, FundingRatePercent, AnnualInterestPercent, HourlyInterestNumerator,
    HourlyInterestDenominator, CarryingMode
}

/// <summary>
/// Sources maps each parameter to where its final value came from.
/// </summary>
public sealed record FinalBacktestExecutionConfig(
    StrategyPipelineDefinition StrategyPipeline,
    RiskProfile RiskProfile,
    PositionProtectionSettings PositionProtection,
    MoneyManagementConfig MoneyManagement,
    TradeFilterOptions TradeFilter,
    int Leverage,
    IReadOnlyDictionary<BacktestExecutionParameter, BacktestParameterSource> Sources);
