/*
 * Keeps backtest job states in memory, streams each job's progress events through a per-job
 * channel, and mirrors the newest jobs to a JSON file. The constructor loads the file first and
 * turns jobs left queued or running into failures. GetOrCreate lazily pairs a job id with a state
 * and a channel. Publish updates the state and pushes the event, while Complete and Fail also
 * close the stream through PublishTerminal. Disk writes start on creation, completion, failure and
 * after load repairs; they are not awaited, and a semaphore serializes them.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Dalnono.Application.Backtest.Abstractions;
using Dalnono.Domain.Backtest;
using Dalnono.Domain.Common;
using Microsoft.Extensions.Logging;

namespace Dalnono.Backtest.Infrastructure;

public sealed class InMemoryBacktestJobStore : IBacktestJobStore
{
    /// <summary>
    /// Caps both ListRecent's result and the jobs written to disk. Older jobs stay in memory but
    /// drop out of the file.
    /// </summary>
    private const int MaxPersistedJobs = 200;
    private readonly string _filePath;
    private readonly ILogger<InMemoryBacktestJobStore> _logger;

    /// <summary>
    /// Callers receive these live instances, so later mutations are visible to them.
    /// </summary>
    private readonly ConcurrentDictionary<string, BacktestJobState> _states = new();
    private readonly ConcurrentDictionary<string, Channel<BacktestProgressEvent>> _channels = new();
    /// <summary>
    /// Lets only one PersistAsync write the file at a time, because un-awaited calls can overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reads, so LoadFromDisk reads back
    /// what PersistAsync writes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Persisted-state store for backtest jobs. When <paramref name="filePath"/> is empty, the
    /// state file is kept under the LocalApplicationData folder.
    /// </summary>
    public InMemoryBacktestJobStore(ILogger<InMemoryBacktestJobStore> logger, string? filePath = null)
    {
        _logger = logger;

        if (!string.IsNullOrWhiteSpace(filePath))
        {
            _filePath = filePath;
            LoadFromDisk();
            return;
        }

        // With no path given, the store falls back to a Dalnono folder under local application
        // data. The folder is created on the first write, not here.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalnono");
        _filePath = Path.Combine(dir, "backtest_jobs.json");
        LoadFromDisk();
    }

    public BacktestJobState GetOrCreate(string jobId)
    {
        var created = false;
        // The created flag records whether the factory ran, and that decides the persist below.
        var state = _states.GetOrAdd(jobId, id =>
        {
            created = true;
            return new BacktestJobState { JobId = id };
        });

        // Each job gets a channel here, so Publish and GetEventReader can index _channels directly
        // afterwards. Asynchronous continuations keep writers from running readers' code inline.
        _channels.GetOrAdd(jobId, _ => Channel.CreateUnbounded<BacktestProgressEvent>(new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        }));

        // Not awaited: PersistAsync logs its own failures, so the caller never blocks or sees an
        // exception.
        if (created)
            _ = PersistAsync(CancellationToken.None);

        return state;
    }

    public bool TryGet(string jobId, out BacktestJobState state) => _states.TryGetValue(jobId, out state!);

    public IReadOnlyList<BacktestJobState> ListRecent(int take)
    {
        // take 0 gives 1 and take 500 gives 200. The newest UpdatedAt comes first, with ties
        // ordered by JobId descending. The elements are the live state objects.
        var max = Math.Clamp(take, 1, MaxPersistedJobs);
        return _states.Values
            .OrderByDescending(state => state.UpdatedAt)
            .ThenByDescending(state => state.JobId)
            .Take(max)
            .ToArray();
    }

    public ChannelReader<BacktestProgressEvent> GetEventReader(string jobId)
    {
        // Unknown ids are created, so a client can subscribe before the first event. After the job
        // ends, this returns the replacement channel that holds only the terminal event.
        GetOrCreate(jobId);
        return _channels[jobId].Reader;
    }

    public void Publish(BacktestProgressEvent evt)
    {
        // Progress fields change only in memory; disk is written only on creation, Complete and
        // Fail.
        var state = GetOrCreate(evt.JobId);

        state.Status = evt.Status;
        state.Percent = evt.Percent;
        state.ProcessedBars = evt.ProcessedBars;
        state.TotalBars = evt.TotalBars;
        state.Message = evt.Message;
        state.UpdatedAt = evt.Ts;

        // Once the job's channel is completed, TryWrite returns false and no reader gets the
        // event, though the state above has still changed.
        _channels[evt.JobId].Writer.TryWrite(evt);
    }

    public void Complete(string jobId, BacktestResult? result = null)
    {
        var state = GetOrCreate(jobId);
        // Sets 100 percent whatever progress was last reported. The bar counts keep their last
        // published values.
        state.Status = BacktestJobStatus.Succeeded;
        state.Percent = 100;
        state.Message = "Completed";
        state.UpdatedAt = DateTimeOffset.UtcNow;
        state.Result = result;

        PublishTerminal(new BacktestProgressEvent(jobId, state.Status, state.Percent,
            state.ProcessedBars, state.TotalBars, state.Message, state.UpdatedAt));

        _ = PersistAsync(CancellationToken.None);
    }

    public void Fail(string jobId, Exception ex)
    {
        var state = GetOrCreate(jobId);
        state.Status = BacktestJobStatus.Failed;
        // Publish later overwrites Message with the event text, so a failure "timeout" ends as
        // "Failed: timeout" in the state. Error keeps the full exception text.
        state.Message = ex.Message;
        state.Error = ex.ToString();
        state.UpdatedAt = DateTimeOffset.UtcNow;

        PublishTerminal(new BacktestProgressEvent(jobId, state.Status, state.Percent,
            state.ProcessedBars, state.TotalBars, "Failed: " + ex.Message, state.UpdatedAt));

        _ = PersistAsync(CancellationToken.None);
    }

    private void PublishTerminal(BacktestProgressEvent last)
    {
        // The terminal event enters the live channel before it is completed, so current readers
        // receive it before their reads end.
        Publish(last);

        // Current readers drain and finish; later subscribers only see the terminal event.
        _channels[last.JobId].Writer.TryComplete();
        var closed = Channel.CreateUnbounded<BacktestProgressEvent>();
        closed.Writer.TryWrite(last);
        closed.Writer.TryComplete();
        _channels[last.JobId] = closed;
    }

    private void LoadFromDisk()
    {
        if (!File.Exists(_filePath))
            return;

        try
        {
            var json = File.ReadAllText(_filePath);
            var items = JsonSerializer.Deserialize<List<BacktestJobState>>(json, JsonOptions);
            if (items is null)
                return;

            var interrupted = false;
            foreach (var item in items)
            {
                // Entries without an id cannot be keyed, so they are dropped.
                if (string.IsNullOrWhiteSpace(item.JobId))
                {
                    continue;
                }

                // Nothing here resumes work after a restart, so queued or running entries are
                // closed as failed and stamped with the current time.
                if (item.Status is BacktestJobStatus.Queued or BacktestJobStatus.Running)
                {
                    item.Status = BacktestJobStatus.Failed;
                    item.Message = "Interrupted by host restart";
                    item.Error = "The backtest job was interrupted by a host restart and cannot be resumed.";
                    item.UpdatedAt = DateTimeOffset.UtcNow;
                    interrupted = true;
                }

                _states[item.JobId] = item;
            }

            if (interrupted)
            {
                // Writes the repaired statuses back so the file matches memory.
                _ = PersistAsync(CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            // Rename the broken file to `<path>.corrupted` so operators can inspect it later
            // (forensic recovery, JSON syntax diagnosis). The process proceeds without it.
            var corruptedPath = _filePath + ".corrupted";
            // A failed rename is ignored so the constructor still completes.
            try { File.Move(_filePath, corruptedPath); } catch { /* best-effort */ }
            _logger.LogWarning(ex,
                "Backtest jobs file {Path} is corrupted or unreadable. Renamed to {CorruptedPath} for forensic recovery. Starting with empty jobs.",
                _filePath, corruptedPath);
        }
    }

    private async Task PersistAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);

        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The snapshot is taken inside the gate. With more than 200 jobs, only the newest 200
            // are kept.
            var snapshot = _states.Values
                .OrderByDescending(item => item.UpdatedAt)
                .ThenByDescending(item => item.JobId)
                .Take(MaxPersistedJobs)
                .Select(TrimForPersistence)
                .ToList();

            await AtomicFileWriter.WriteJsonAsync(
                _filePath, snapshot, JsonOptions, false, cancellationToken);
        }
        catch (Exception ex)
        {
            // Only logged, because every caller discards the task.
            _logger.LogWarning(ex, "Best-effort persistence of backtest jobs failed.");
        }
        finally
        {
            _gate.Release();
        }
    }

    private static BacktestJobState TrimForPersistence(BacktestJobState state)
    {
        // Jobs without a result are serialized as the live object itself.
        if (state.Result is null)
        {
            return state;
        }

        // 注意：这里重建的是“持久化用的副本”，未在此显式列出的结果字段不会被持久化。
        var trimmedResult = new BacktestResult
        {
            Symbol = state.Result.Symbol,
            Trades = state.Result.Trades,
            CapitalCurve = state.Result.CapitalCurve,
            DataWarnings = state.Result.DataWarnings,
            SellSignalCount = state.Result.SellSignalCount,
            StopLossCount = state.Result.StopLossCount,
            TakeProfitCount = state.Result.TakeProfitCount,
            TrailingStopCount = state.Result.TrailingStopCount,
            TimeStopCount = state.Result.TimeStopCount,
            CompletionTime = state.Result.CompletionTime,
            FinalEquity = state.Result.FinalEquity,
            MoneyManagement = state.Result.MoneyManagement,
            RiskProfile = state.Result.RiskProfile,
            PositionProtection = state.Result.PositionProtection,
            TradeFilter = state.Result.TradeFilter,
            BlockedSignalCount = state.Result.BlockedSignalCount,
            RiskTriggeredCount = state.Result.RiskTriggeredCount,
            FilterBlockedSignalCount = state.Result.FilterBlockedSignalCount,
            InsufficientCashCount = state.Result.InsufficientCashCount,
            MaxDrawdownProtectionTriggered = state.Result.MaxDrawdownProtectionTriggered,
            DailyLossProtectionTriggered = state.Result.DailyLossProtectionTriggered,
            MaxConcurrentPositions = state.Result.MaxConcurrentPositions,
            RiskTriggerReason = state.Result.RiskTriggerReason,
            RiskTriggerTime = state.Result.RiskTriggerTime
        };

        // Copies the state rather than changing it, so the in-memory job keeps its full result.
        // Collections such as Trades are shared by reference, not cloned.
        return new BacktestJobState
        {
            JobId = state.JobId,
            Status = state.Status,
            MarketType = state.MarketType,
            Symbol = state.Symbol,
            Symbols = state.Symbols,
            Timeframe = state.Timeframe,
            StrategyCode = state.StrategyCode,
            StrategyConfig = state.StrategyConfig,
            StrategyDefinitionId = state.StrategyDefinitionId,
            StrategyDefinition = state.StrategyDefinition,
            StrategyAst = state.StrategyAst,
            InitialCapital = state.InitialCapital,
            CapitalManagementType = state.CapitalManagementType,
            FeeRate = state.FeeRate,
            SlippageRate = state.SlippageRate,
            MoneyManagement = state.MoneyManagement,
            FixedAmount = state.FixedAmount,
            Percentage = state.Percentage,
            RiskProfile = state.RiskProfile,
            PositionProtection = state.PositionProtection,
            TradeFilter = state.TradeFilter,
            StrategyOverrides = state.StrategyOverrides,
            FinalExecution = state.FinalExecution,
            PreflightReport = state.PreflightReport,
            Start = state.Start,
            End = state.End,
            TradeStartTime = state.TradeStartTime,
            ActiveIntervals = state.ActiveIntervals,
            Percent = state.Percent,
            ProcessedBars = state.ProcessedBars,
            TotalBars = state.TotalBars,
            Message = state.Message,
            Error = state.Error,
            UpdatedAt = state.UpdatedAt,
            Result = trimmedResult
        };
    }
}
