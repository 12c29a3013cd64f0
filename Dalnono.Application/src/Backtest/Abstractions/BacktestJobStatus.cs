/*
 * Lists backtest job states. Succeeded and Canceled share values with Completed and Cancelled.
 */
namespace Dalnono.Application.Backtest.Abstractions;

public enum BacktestJobStatus
{
    Queued,
    Running,
    Completed,
    Failed,
    Cancelled,
    Succeeded = Completed,
    Canceled = Cancelled
}
