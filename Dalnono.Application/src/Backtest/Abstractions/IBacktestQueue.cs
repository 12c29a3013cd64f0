/*
 * Queues backtest jobs. Enqueue and dequeue are asynchronous and take a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Dalnono.Application.Backtest.Abstractions;

public interface IBacktestQueue
{
    ValueTask EnqueueAsync(BacktestJob job, CancellationToken ct);
    ValueTask<BacktestJob> DequeueAsync(CancellationToken ct);
}
