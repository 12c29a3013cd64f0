using System.Collections.Concurrent;
using System.Text.Json;
using Dalnono.Domain.Common;
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.Host.LiveTrading;

/// <summary>
/// Per-bot ring buffer of closed-trade snapshots, persisted to JSON in the
/// per-user app-data directory. The host disposes it at shutdown, which writes what the 5 s flush
/// loop has not yet written.
/// </summary>
public sealed class LiveTradeJournalStore : IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on load;
    /// indentation here is overridden by the indented: false passed in PersistAsync.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Maximum dwell time between a close event and its disk persistence.
    /// </summary>
    private static readonly TimeSpan FlushDebounce = TimeSpan.FromSeconds(5);

    private readonly string _filePath;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Bot ids are case-insensitive here, so "BotA" and "bota" share one journal.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<LiveTradeJournalEntry>> _tradesByBot =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Read and written through Interlocked by the flush loop, so any append between two ticks
    /// leads to at most one disk write.
    /// </summary>
    private volatile int _dirty; // 0 = clean, 1 = dirty
    private readonly ILogger<LiveTradeJournalStore> _logger;

    public LiveTradeJournalStore(ILogger<LiveTradeJournalStore> logger)
    {
        _logger = logger;
        var baseDirectory = new Dalnono.Infrastructure.RuntimePaths.DalnonoRuntimePaths().AppDataRoot;
        _filePath = Path.Combine(baseDirectory, "live_trade_journal.json");

        // Runs synchronously in the constructor, so entries already on disk are visible before the
        // first append or read.
        LoadFromDisk();

        _ = RunFlushLoopAsync();
    }

    internal LiveTradeJournalStore(ILogger<LiveTradeJournalStore> logger, string baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            throw new ArgumentException("baseDirectory must be non-empty.", nameof(baseDirectory));
        }

        Directory.CreateDirectory(baseDirectory);
        _logger = logger;
        _filePath = Path.Combine(baseDirectory, "live_trade_journal.json");

        LoadFromDisk();

        // Background flush loop. Coalesces N close events into one disk write
        // per FlushDebounce window.
        _ = RunFlushLoopAsync();
    }

    public IReadOnlyList<LiveTradeJournalEntry> GetRecent(string botId, int limit = 50)
    {
        if (!_tradesByBot.TryGetValue(botId, out var all))
        {
            return Array.Empty<LiveTradeJournalEntry>();
        }
        // A limit of 0 or less falls back to 50, and larger limits are capped at 200; for example,
        // 1000 returns at most 200 entries.
        var take = limit <= 0 ? 50 : Math.Min(limit, 200);
        return ReadUnderGate(() => all.OrderByDescending(item => item.ClosedAt).Take(take).ToList());
    }

    /// <summary>
    /// Returns every retained journal entry for a bot in chronological order
    /// (oldest close first), unlike the "most recent first" ordering of
    /// <see cref="GetRecent"/>.
    /// </summary>
    public IReadOnlyList<LiveTradeJournalEntry> GetAll(string botId)
    {
        if (!_tradesByBot.TryGetValue(botId, out var all))
        {
            return Array.Empty<LiveTradeJournalEntry>();
        }
        return ReadUnderGate(() => all.OrderBy(item => item.ClosedAt).ToList());
    }

    public IReadOnlyDictionary<string, IReadOnlyList<LiveTradeJournalEntry>> GetAll()
    {
        return ReadUnderGate(() => _tradesByBot.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<LiveTradeJournalEntry>)pair.Value
                .OrderByDescending(item => item.ClosedAt)
                .ToList(),
            StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Readers copy a bot's list under the same gate AppendAsync holds while it adds to it, so a
    /// read never enumerates a list that is being changed.
    /// </summary>
    private T ReadUnderGate<T>(Func<T> read)
    {
        _gate.Wait();
        try
        {
            return read();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask AppendAsync(string botId, LiveTradeJournalEntry entry, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var list = _tradesByBot.GetOrAdd(botId, _ => new List<LiveTradeJournalEntry>());
            // A close reported again for the same TradeId, in any letter case, replaces the
            // earlier entry in place instead of adding a duplicate.
            var existingIndex = list.FindIndex(item => string.Equals(item.TradeId, entry.TradeId, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                list[existingIndex] = entry;
            }
            else
            {
                list.Add(entry);
            }

            // Keeps at most 500 entries per bot by dropping from the front of the list; after the
            // 501st append, index 0 goes.
            if (list.Count > 500)
            {
                list.RemoveRange(0, list.Count - 500);
            }

            // Mark dirty — actual disk write happens on the next 5 s tick.
            _dirty = 1;
        }
        finally
        {
            _gate.Release();
        }
    }

    private void LoadFromDisk()
    {
        if (!File.Exists(_filePath))
        {
            return;
        }

        try
        {
            var raw = File.ReadAllText(_filePath);
            var payload = JsonSerializer.Deserialize<Dictionary<string, List<LiveTradeJournalEntry>>>(raw, JsonOptions);
            if (payload is null)
            {
                return;
            }

            foreach (var pair in payload)
            {
                // Loaded lists are stored oldest close first, so the 500-entry trim drops the
                // earliest closes first.
                _tradesByBot[pair.Key] = pair.Value.OrderBy(item => item.ClosedAt).ToList();
            }
        }
        catch (Exception ex)
        {
            // File is corrupted or unreadable. Move it aside for forensics
            // and start with an empty journal — better than refusing to
            // boot. Operator can recover the .corrupted file by hand.
            var corruptedPath = _filePath + ".corrupted";
            try
            {
                File.Move(_filePath, corruptedPath);
            }
            catch
            {
                // Best-effort rename; even if it fails we still boot empty.
            }
            _logger.LogWarning(
                ex,
                "Trade journal file {Path} is corrupted or unreadable. Renamed to {CorruptedPath} for forensic recovery. Starting with empty journal.",
                _filePath,
                corruptedPath);
        }
    }

    private async Task PersistAsync(CancellationToken cancellationToken)
    {
        // Builds sorted copies of every list while the caller holds the gate, so appends cannot
        // change a list while it is being ordered or serialised.
        var payload = _tradesByBot.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.OrderBy(item => item.ClosedAt).ToList(),
            StringComparer.OrdinalIgnoreCase);
        // Atomic write so that a host kill mid-write does not leave the
        // file truncated for the next launch's LoadFromDisk().
        await AtomicFileWriter.WriteJsonAsync(_filePath, payload, JsonOptions, createBackup: false, ct: cancellationToken);
    }

    /// <summary>
    /// Background flush loop. Wakes every <see cref="FlushDebounce"/>,
    /// coalesces dirty flags, runs the disk write under the same gate as
    /// AppendAsync so writes are serialised. A single failed write does
    /// not kill the loop.
    /// </summary>
    private async Task RunFlushLoopAsync()
    {
        var ct = _lifetimeCts.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(FlushDebounce, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // The flag is cleared before writing, so an append made during the write sets it again
            // and is picked up on a later tick.
            if (Interlocked.Exchange(ref _dirty, 0) == 0)
            {
                continue;
            }

            if (!await _gate.WaitAsync(TimeSpan.FromSeconds(3), ct))
            {
                continue;
            }

            try
            {
                await PersistAsync(ct);
            }
            catch
            {
                // Best-effort. A failed flush leaves _dirty==1 so the next
                // tick retries.
                Interlocked.Exchange(ref _dirty, 1);
            }
            finally
            {
                _gate.Release();
            }
        }
    }

    /// <summary>
    /// Stops the flush loop, writes pending changes and releases the gate.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Cancelling ends the Task.Delay in the flush loop, which then returns without a further
        // write.
        _lifetimeCts.Cancel();
        _lifetimeCts.Dispose();

        // A final write happens only when an append has not yet been persisted.
        if (_dirty == 1)
        {
            try
            {
                await _gate.WaitAsync(TimeSpan.FromSeconds(3));
                await PersistAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Best-effort flush during shutdown.
                _logger.LogWarning(ex, "Final flush of trade journal failed during disposal.");
            }
            finally
            {
                _gate.Release();
            }
        }
        _gate.Dispose();
    }
}
