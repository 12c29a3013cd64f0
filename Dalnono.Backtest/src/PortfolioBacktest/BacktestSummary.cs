/*
 * Immutable record of a backtest's cash, equity, profit and trade statistics.
 */
namespace Dalnono.Backtest.PortfolioBacktest;

/// <summary>
/// Only the first four values are required; every later statistic defaults to zero when omitted.
/// </summary>
public sealed record BacktestSummary(
    decimal InitialCash,
    decimal FinalEquity,
    decimal TotalPnl,
    int TradeCount,
    int TotalTrades = 0,
    int WinTrades = 0,
    int LossTrades = 0,
    decimal WinRate = 0m,
    decimal NetProfit = 0m,
    decimal ReturnRate = 0m,
    decimal MaxDrawdown = 0m,
    decimal SharpeRatio = 0m);
