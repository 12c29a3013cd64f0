/*
 * Groups a portfolio backtest's outputs (trades, orders, equity curve, events, summary and account
 * state) into one record.
 */
using Dalnono.Domain.Trading;

namespace Dalnono.Backtest.PortfolioBacktest;

/// <summary>
/// Risk is optional and stays null when omitted.
/// </summary>
public sealed record PortfolioBacktestResult(
    IReadOnlyList<TradeSummary> Trades,
    IReadOnlyList<OrderSummary> Orders,
    IReadOnlyList<PortfolioEquityPoint> EquityCurve,
    IReadOnlyList<RuntimeEvent> Events,
    BacktestSummary Summary,
    PortfolioAccountState Account,
    PortfolioRiskReport? Risk = null);
