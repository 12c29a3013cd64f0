/*
 * Queues backtest jobs in an unbounded in-memory channel: many producers may enqueue, and a single
 * consumer awaits each job in arrival order.
 */
using System.Threading.Channels;
using Dalnono.Application.Backtest.Abstractions;

namespace Dalnono.Backtest.Infrastructure;

/// <summary>
/// 回测队列实现（基于 <see cref="Channel"/>，单消费者）。
/// </summary>
public sealed class BacktestQueue : IBacktestQueue
{
    /// <summary>
    /// Unbounded, so enqueueing never waits. SingleReader is correct only while just one loop
    /// dequeues.
    /// </summary>
    private readonly Channel<BacktestJob> _ch =
        Channel.CreateUnbounded<BacktestJob>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });

    public ValueTask EnqueueAsync(BacktestJob job, CancellationToken ct)
        => _ch.Writer.WriteAsync(job, ct);

    public ValueTask<BacktestJob> DequeueAsync(CancellationToken ct)
        => _ch.Reader.ReadAsync(ct);
}
