/*
 * Immutable record grouping a live bot's realized and unrealized profit, win and loss counts,
 * fees, peak equity and drawdown ratio.
 */
namespace Dalnono.LiveTrading.Abstractions;

public sealed record LiveStrategyBotStatistics(
    decimal RealizedPnl,
    decimal UnrealizedPnl,
    int TradeCount,
    int WinCount,
    int LossCount,
    int ConsecutiveLossCount,
    decimal WinRate,
    decimal AverageRealizedPnlPerTrade,
    decimal TotalFees,
    decimal PeakEquity,
    decimal MaxDrawdownRatio);
