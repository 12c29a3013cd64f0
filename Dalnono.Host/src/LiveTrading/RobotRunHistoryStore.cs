/*
 * Keeps robot run records in a JSON file, loading it once into an in-memory list at construction
 * and rewriting the whole list after each change. Starting a run adds a "Running" record with a
 * captured money snapshot and aborts any earlier running record of the same bot. Stopping or
 * aborting moves a running record to a terminal status. A semaphore serializes each
 * change-and-persist sequence, a lock on the list guards each short in-memory read or edit, and a
 * failed write rolls the in-memory change back before rethrowing.
 */
using System.Text.Json;

using Dalnono.Domain.Common;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Money;

namespace Dalnono.Host.LiveTrading;

public sealed class RobotRunHistoryStore:IRobotRunHistoryStore
{
    private static readonly JsonSerializerOptions JsonOptions=new(JsonSerializerDefaults.Web){ WriteIndented=true };
    private readonly string _filePath; private readonly ILogger<RobotRunHistoryStore> _logger;
    /// <summary>
    /// The semaphore is needed because the persist step awaits, which a lock cannot span; the list
    /// lock covers only synchronous sections, so GetAll never waits on file writing.
    /// </summary>
    private readonly SemaphoreSlim _gate=new(1,1); private readonly List<RobotRunHistoryRecord> _records=[];

    public RobotRunHistoryStore(ILogger<RobotRunHistoryStore> logger)
    { _logger=logger; string root=new Dalnono.Infrastructure.RuntimePaths.DalnonoRuntimePaths().AppDataRoot; _filePath=Path.Combine(root,"robot_run_history.json"); LoadFromDisk(); }

    /// <summary>
    /// Takes an explicit directory, creating it if absent, and rejects null, empty or whitespace
    /// input before any file is read.
    /// </summary>
    internal RobotRunHistoryStore(ILogger<RobotRunHistoryStore> logger,string baseDirectory)
    {
        if(string.IsNullOrWhiteSpace(baseDirectory)) throw new ArgumentException("baseDirectory must be non-empty.",nameof(baseDirectory));
        Directory.CreateDirectory(baseDirectory); _logger=logger; _filePath=Path.Combine(baseDirectory,"robot_run_history.json"); LoadFromDisk();
    }

    /// <summary>
    /// Bot ids match ignoring case; the result is a new list ordered newest start first.
    /// </summary>
    public IReadOnlyList<RobotRunHistoryRecord> GetAll(string botId)
    { lock(_records) return _records.Where(item=>string.Equals(item.BotId,botId,StringComparison.OrdinalIgnoreCase)).OrderByDescending(item=>item.StartedAt).ToList(); }

    public async ValueTask<RobotRunHistoryRecord> RecordStartedAsync(LiveStrategyBotDefinition frozenDefinition,RobotMoneyResolution frozenResolution,DateTimeOffset startedAt,string? runId=null,CancellationToken cancellationToken=default)
    {
        if(!frozenResolution.IsExecutable || frozenResolution.Config==null)
            throw new InvalidOperationException("A successful Robot run history record requires an executable frozen money resolution.");
        // A null or blank run id becomes a fresh GUID in "N" format, 32 hex digits without
        // hyphens; any other id is trimmed first.
        string normalizedRunId=string.IsNullOrWhiteSpace(runId)?Guid.NewGuid().ToString("N"):runId.Trim();
        RobotRunHistoryRecord record=new()
        {
            RecordVersion=RobotRunHistoryRecord.CurrentRecordVersion,
            RunId=normalizedRunId,
            BotId=frozenDefinition.BotId,
            StartedAt=startedAt,
            Status="Running",
            MoneySnapshot=RobotHistoricalMoneySnapshot.Capture(frozenDefinition,frozenResolution,startedAt)
        };
        await _gate.WaitAsync(cancellationToken);
        try
        {
            List<RobotRunHistoryRecord> before;
            lock(_records)
            {
                // Run ids compare case-sensitively, so "ab" and "AB" are distinct runs.
                RobotRunHistoryRecord? existing=_records.FirstOrDefault(item=>string.Equals(item.RunId,normalizedRunId,StringComparison.Ordinal));
                if(existing!=null)
                {
                    if(!string.Equals(existing.BotId,frozenDefinition.BotId,StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException($"Robot run ID '{normalizedRunId}' already belongs to another bot.");
                    // A repeat start with the same run id and bot returns the stored record
                    // unchanged and writes nothing.
                    return existing;
                }
                // Copy taken before any edit so a failed write can restore the list exactly.
                before=_records.ToList();
                // Keeps one running record per bot: for example, if run A is still Running when
                // run B starts at 10:00, A becomes Aborted with StoppedAt 10:00.
                for(int i=0;i<_records.Count;i++)
                {
                    RobotRunHistoryRecord item=_records[i];
                    if(string.Equals(item.BotId,frozenDefinition.BotId,StringComparison.OrdinalIgnoreCase)&&item.Status=="Running")
                        _records[i]=item with { Status="Aborted", StoppedAt=startedAt };
                }
                _records.Add(record);
            }
            // On failure the restored copy undoes both the new record and any abort marks made
            // above.
            try { await PersistAsync(cancellationToken); }
            catch { lock(_records) { _records.Clear(); _records.AddRange(before); } throw; }
            return record;
        }
        finally { _gate.Release(); }
    }

    public ValueTask<RobotRunHistoryRecord> MarkStoppedAsync(string botId,string runId,DateTimeOffset stoppedAt,CancellationToken cancellationToken=default)
        => MarkTerminalAsync(botId,runId,"Stopped",stoppedAt,cancellationToken);
    public ValueTask<RobotRunHistoryRecord> MarkAbortedAsync(string botId,string runId,DateTimeOffset stoppedAt,CancellationToken cancellationToken=default)
        => MarkTerminalAsync(botId,runId,"Aborted",stoppedAt,cancellationToken);

    private async ValueTask<RobotRunHistoryRecord> MarkTerminalAsync(string botId,string runId,string terminalStatus,DateTimeOffset stoppedAt,CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            RobotRunHistoryRecord? original=null;
            RobotRunHistoryRecord? updated=null;
            int updatedIndex=-1;
            lock(_records)
            {
                updatedIndex=_records.FindIndex(item=>string.Equals(item.BotId,botId,StringComparison.OrdinalIgnoreCase)&&string.Equals(item.RunId,runId,StringComparison.Ordinal));
                if(updatedIndex>=0)
                {
                    original=_records[updatedIndex];
                    // A record already Stopped or Aborted is returned as is, with no write, so
                    // repeated stop calls are harmless.
                    if(original.Status!="Running") return original;
                    updated=original with { Status=terminalStatus, StoppedAt=stoppedAt };
                    _records[updatedIndex]=updated;
                }
            }
            if(updated!=null)
            {
                try { await PersistAsync(cancellationToken); }
                catch
                {
                    // The original is put back only if that index still holds the same run.
                    lock(_records) { if(updatedIndex>=0&&_records[updatedIndex].RunId==updated.RunId) _records[updatedIndex]=original!; }
                    throw;
                }
            }
            // When no record matches both bot and run id, nothing is written and updated is still
            // null here.
            return updated!;
        }
        finally { _gate.Release(); }
    }

    private void LoadFromDisk()
    {
        // A missing file simply means an empty history.
        if(!File.Exists(_filePath)) return;
        try
        {
            List<RobotRunHistoryRecord>? loaded=JsonSerializer.Deserialize<List<RobotRunHistoryRecord>>(File.ReadAllText(_filePath),JsonOptions);
            if(loaded==null) return;
            lock(_records) _records.AddRange(loaded);
        }
        catch(Exception ex)
        {
            // After a parse failure the list stays empty, so the next persist writes only records
            // added from then on.
            _logger.LogWarning(ex,"Robot run history file {Path} is unreadable. Existing history was left untouched and no records were loaded.",_filePath);
        }
    }

    private async Task PersistAsync(CancellationToken cancellationToken)
    {
        List<RobotRunHistoryRecord> snapshot;
        // The snapshot is taken under the lock, oldest first, so serialization and file I/O run
        // outside it.
        lock(_records) snapshot=_records.OrderBy(item=>item.StartedAt).ToList();
        await AtomicFileWriter.WriteJsonAsync(_filePath,snapshot,JsonOptions,false,cancellationToken);
    }
}
