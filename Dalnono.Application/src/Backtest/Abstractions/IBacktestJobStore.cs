/*
 * Keeps backtest job state by job id and exposes each job's progress events through a channel
 * reader. Publish adds events, and Complete or Fail ends a job with an optional result or an
 * exception.
 */
using System.Collections.Generic;
using System.Threading.Channels;
using Dalnono.Domain.Backtest;
using System;

namespace Dalnono.Application.Backtest.Abstractions;

public interface IBacktestJobStore
{
    BacktestJobState GetOrCreate(string jobId);
    bool TryGet(string jobId, out BacktestJobState state);
    IReadOnlyList<BacktestJobState> ListRecent(int take);

    ChannelReader<BacktestProgressEvent> GetEventReader(string jobId);

    void Publish(BacktestProgressEvent evt);
    void Complete(string jobId, BacktestResult? result = null);
    void Fail(string jobId, Exception ex);

}
