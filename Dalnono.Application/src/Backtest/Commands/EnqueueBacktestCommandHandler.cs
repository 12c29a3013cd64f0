/*
 * Validates an enqueue-backtest command, gives it a new ULID job id, and seeds the job store with
 * its normalized symbols and a Queued progress event. Only then does it build a BacktestJob from
 * the same values and put it on the queue, returning the id to the caller.
 */
using MediatR;
using Dalnono.Application.Backtest.Abstractions;
using Microsoft.Extensions.Logging;

namespace Dalnono.Application.Backtest.Commands;

/// <summary>
/// 入队回测命令处理程序
/// </summary>
public sealed class EnqueueBacktestCommandHandler : IRequestHandler<EnqueueBacktestCommand, EnqueueBacktestResponse>
{
    private readonly IBacktestQueue _queue;
    private readonly IBacktestJobStore _store;
    private readonly ILogger<EnqueueBacktestCommandHandler> _logger;

    public EnqueueBacktestCommandHandler(IBacktestQueue queue, IBacktestJobStore store, ILogger<EnqueueBacktestCommandHandler> logger)
    {
        _queue = queue;
        _store = store;
        _logger = logger;
    }

    /// <summary>
    /// Checks run in order and the first failure throws ArgumentException before any id is made or
    /// any store entry is written. Equal start and end times are rejected as well, since the check
    /// uses &gt;=.
    /// </summary>
    public async Task<EnqueueBacktestResponse> Handle(EnqueueBacktestCommand request, CancellationToken cancellationToken)
    {
        // 参数验证
        if (request.Start >= request.End)
        {
            throw new ArgumentException("Backtest start time must be earlier than end time.");
        }

        if (string.IsNullOrWhiteSpace(request.MarketType))
        {
            throw new ArgumentException("MarketType is required.");
        }

        if (string.IsNullOrWhiteSpace(request.Symbol))
        {
            throw new ArgumentException("Symbol is required.");
        }

        if (string.IsNullOrWhiteSpace(request.Interval))
        {
            throw new ArgumentException("Interval is required.");
        }

        if (string.IsNullOrWhiteSpace(request.StrategyCode))
        {
            throw new ArgumentException("StrategyCode is required.");
        }

        // Zero or negative capital is refused, so a job always starts with a positive balance.
        if (request.InitialCapital <= 0)
        {
            throw new ArgumentException("Initial capital must be greater than zero.");
        }

        // 生成作业ID
        var jobId = Ulid.NewUlid().ToString();
        _logger.LogInformation(
            "Enqueue backtest job: {JobId} {MarketType} {Symbol} {Interval} [{Start} - {End}]",
            jobId, request.MarketType, request.Symbol, request.Interval, request.Start, request.End);

        // Only the single request symbol is passed in, with null for the list. Element 0 of the
        // result becomes the primary symbol on both the store entry and the job.
        var symbols = BacktestSymbolNormalizer.Normalize(request.Symbol, null);
        // The id was just generated, so this creates a fresh entry rather than reusing one.
        var jobState = _store.GetOrCreate(jobId);
        jobState.Symbol = symbols[0];
        jobState.Symbols = symbols;
        // 立即设置状态为排队中
        _store.Publish(new BacktestProgressEvent(
            jobId,
            BacktestJobStatus.Queued,
            0,
            0,
            0,
            "Queued",
            DateTimeOffset.UtcNow));

        var job = new BacktestJob
        {
            JobId = jobId,
            MarketType = request.MarketType,
            Symbol = symbols[0],
            Symbols = symbols,
            Interval = request.Interval,
            Start = request.Start,
            End = request.End,
            StrategyCode = request.StrategyCode,
            InitialCapital = request.InitialCapital,
        };
        // The store already holds this job as Queued when it reaches the queue.
        await _queue.EnqueueAsync(job, cancellationToken);
        return new EnqueueBacktestResponse { JobId = jobId };
    }
}

/// <summary>
/// 入队回测响应
/// </summary>
public sealed class EnqueueBacktestResponse
{
    /// <summary>
    /// 作业ID
    /// </summary>
    public string JobId { get; set; }
}
