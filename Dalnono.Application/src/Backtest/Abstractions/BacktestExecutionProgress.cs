/*
 * Reports how many bars a backtest has processed out of the total.
 */
namespace Dalnono.Application.Backtest.Abstractions;

public sealed record BacktestExecutionProgress(
    int ProcessedBars,
    int TotalBars);
