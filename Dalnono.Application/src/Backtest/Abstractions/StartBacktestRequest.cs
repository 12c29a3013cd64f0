using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;
using Dalnono.Domain.Risk;
using System.Text.Json.Serialization;

namespace Dalnono.Application.Backtest.Abstractions;

/// <summary>
/// 回测启动请求。
/// </summary>
public sealed record StartBacktestRequest(
    string MarketType,
    string Symbol,
    string Timeframe,
    DateTimeOffset? From,
    DateTimeOffset? To,
    DateTimeOffset? TradeStartTime,
    IReadOnlyList<BacktestActiveInterval> ActiveIntervals,
    string? StrategyTemplateId,
    Dictionary<string, object>? StrategyConfig,
    string? StrategyDefinitionId,
    StrategyPipelineDefinition? StrategyDefinition,
    StrategyAst? StrategyAst,
    decimal InitialCapital,
    decimal? FeeRate,
    decimal? SlippageRate,
    MoneyManagementConfig? MoneyManagement,
    string? CapitalManagementType,
    decimal? FixedAmount,
    decimal? Percentage,
    RiskProfile? RiskProfile,
    PositionProtectionSettings? PositionProtection,
    TradeFilterOptions? TradeFilter,
    IReadOnlyList<string>? Symbols = null,
    BacktestStrategyOverrides? StrategyOverrides = null);

/// <summary>
/// 回测启动响应。
/// </summary>
public sealed record StartBacktestResponse(string JobId);
