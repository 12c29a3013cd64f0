/*
 * Defines the engine that runs a backtest over one symbol's candles with sizing settings, ATR
 * values, risk profile, position protection and trade filter, and returns a BacktestResult
 * asynchronously.
 */
using Dalnono.Domain.Backtest;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;
using Dalnono.Domain.StrategyAst;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnono.Application.Backtest.Abstractions;

public interface IBacktestEngine
{
    /// <summary>
    /// Runs a strategy given as a built pipeline definition. Progress can go to the optional
    /// callback. The trade start time, active intervals and execution scope are optional and
    /// default to null.
    /// </summary>
    Task<BacktestResult> RunAsync(
        string symbol,
        IReadOnlyList<Candle> candles,
        StrategyPipelineDefinition strategyDefinition,
        BacktestStrategySettings settings,
        IReadOnlyList<decimal?> atrValues,
        RiskProfile riskProfile,
        PositionProtectionSettings positionProtection,
        TradeFilterOptions tradeFilter,
        Action<BacktestExecutionProgress>? progressCallback,
        CancellationToken cancellationToken,
        DateTimeOffset? tradeStartTime = null,
        IReadOnlyList<BacktestActiveInterval>? activeIntervals = null,
        BacktestEngineExecutionScope? scope = null);

    /// <summary>
    /// Takes the same inputs as the overload above, except that the strategy is named by a template
    /// id plus a configuration dictionary whose values may be null, instead of a pipeline
    /// definition.
    /// </summary>
    Task<BacktestResult> RunAsync(
        string symbol,
        IReadOnlyList<Candle> candles,
        string strategyTemplateId,
        IReadOnlyDictionary<string, object?> strategyConfig,
        BacktestStrategySettings settings,
        IReadOnlyList<decimal?> atrValues,
        RiskProfile riskProfile,
        PositionProtectionSettings positionProtection,
        TradeFilterOptions tradeFilter,
        Action<BacktestExecutionProgress>? progressCallback,
        CancellationToken cancellationToken,
        DateTimeOffset? tradeStartTime = null,
        IReadOnlyList<BacktestActiveInterval>? activeIntervals = null,
        BacktestEngineExecutionScope? scope = null);
}
