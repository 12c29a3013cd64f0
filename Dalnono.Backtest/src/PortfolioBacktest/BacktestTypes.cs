/*
 * Configuration records for a portfolio backtest: strategy template and parameters, fee and
 * slippage rates, an empty risk record and position sizing.
 */
using Dalnono.Domain.Market;
using Dalnono.Strategies;

namespace Dalnono.Backtest.PortfolioBacktest;

public sealed record StrategyConfig(
    string TemplateId,
    IReadOnlyDictionary<string, object>? Parameters = null);

public sealed record ExecutionConfig(
    decimal FeeRate, decimal SlippageRate);

public sealed record RiskConfig;

public sealed record PositionSizingConfig(
    decimal FixedQuantity,
    decimal? FixedNotional = null);
