/*
 * Keeps a durable record of order attempts, keyed by a hash of the signal that caused them, so a
 * repeated signal is rejected as a duplicate and unfinished orders can be found again after a
 * restart. Records live in a dictionary loaded once from a JSON file in the constructor. Each
 * mutating call takes a one-permit semaphore, changes the dictionary and then rewrites the whole
 * file before releasing it. An order moves from pending to resolved through UpdateAsync, or
 * through MarkUncertainAsync and then ResolveUncertainAsync. GetPending lists the orders that are
 * not yet terminal.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.Domain.Trading;
using Microsoft.Extensions.Logging;

namespace Dalnono.LiveTrading;

/// <summary>
/// JSON-backed store for pending orders with idempotency keys.
/// Survives application restarts and enables reconciliation on startup.
/// </summary>
public sealed class PendingOrderStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching when
    /// reading; indentation keeps the file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _filePath;
    private readonly ILogger<PendingOrderStore> _logger;
    /// <summary>
    /// One permit serializes every mutation together with its file write, so two persists never
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keys compare case-insensitively, so a lowercase copy of a hex key counts as the same order.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingOrderRecord> _records =
        new(StringComparer.OrdinalIgnoreCase);

    public PendingOrderStore(ILogger<PendingOrderStore> logger, string? filePath = null)
    {
        _logger = logger;
        _filePath = filePath ?? ComputeDefaultFilePath();
        // Loading here means records are present before the first call; an unreadable file leaves
        // the store empty rather than failing construction.
        LoadFromDisk();
    }

    private static string ComputeDefaultFilePath()
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Default location is a Dalnono folder under the per-user local application data
        // directory.
        return Path.Combine(folder, "Dalnono", "pending_orders.json");
    }

    /// <summary>
    /// Compute a deterministic idempotency key. For re-placement after an authoritative
    /// rejection, set attempt &gt; 0 so the key differs from the original.
    /// </summary>
    public static string ComputeIdempotencyKey(
        string botId,
        string symbol,
        long candleCloseTimeTicks,
        string signalType,
        OrderSide side,
        int attempt = 0)
    {
        // An attempt of 0 or less adds no suffix, so the key equals the original; attempt 1
        // appends "|v1" and yields a different hash.
        var input = attempt > 0
            ? $"{botId}|{symbol}|{candleCloseTimeTicks}|{signalType}|{side}|v{attempt}"
            : $"{botId}|{symbol}|{candleCloseTimeTicks}|{signalType}|{side}";

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // SHA-256 gives 32 bytes, which is 64 uppercase hex characters; the first 32 are kept,
        // which is 128 bits. The same inputs always produce the same key.
        return Convert.ToHexString(hash)[..32];
    }

    /// <summary>
    /// Try to insert a pending order. Returns false if the key already exists (duplicate).
    /// </summary>
    public async Task<bool> TryInsertAsync(
        string key,
        string botId,
        string symbol,
        OrderSide side,
        decimal quantity,
        CancellationToken ct = default)
    {
        // This overload records the intent as Unknown.
        return await TryInsertAsync(key, botId, symbol, side, quantity, LiveOrderIntent.Unknown, ct);
    }

    public async Task<bool> TryInsertAsync(
        string key,
        string botId,
        string symbol,
        OrderSide side,
        decimal quantity,
        LiveOrderIntent intent,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // The check and the insert both happen under the gate, so when two callers race with
            // one key, only one gets true.
            if (_records.ContainsKey(key))
            {
                return false;
            }

            var record = new PendingOrderRecord
            {
                Key = key,
                BotId = botId,
                Symbol = symbol,
                Side = side.ToString(),
                Quantity = quantity,
                Intent = intent,
                Status = "pending",
                CreatedAtUtc = DateTimeOffset.UtcNow
            };

            _records[key] = record;
            // The record is written to disk before true is returned.
            await PersistAsync(ct);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Update an existing pending order with its resolved status.
    /// </summary>
    public async Task UpdateAsync(
        string key,
        string status,
        decimal filledQuantity,
        decimal averagePrice,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // An unknown key is ignored and nothing is written.
            if (!_records.TryGetValue(key, out var record))
            {
                return;
            }

            record.Status = status;
            record.FilledQuantity = filledQuantity;
            record.AveragePrice = averagePrice;
            // Once ResolvedAtUtc is set, the order drops out of GetPending unless it is flagged
            // uncertain, and PruneAsync can remove it.
            record.ResolvedAtUtc = DateTimeOffset.UtcNow;

            await PersistAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Mark a pending order as uncertain. Reconciliation will try to resolve it.
    /// </summary>
    public async Task MarkUncertainAsync(string key, string status, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (!_records.TryGetValue(key, out var record))
            {
                return;
            }

            record.Status = status;
            // The uncertain flag keeps the order in GetPending even if it was resolved before;
            // ResolvedAtUtc is left unchanged.
            record.IsUncertain = true;
            record.UpdatedAtUtc = DateTimeOffset.UtcNow;

            await PersistAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Resolve an uncertain order after reconciliation.
    /// </summary>
    public async Task ResolveUncertainAsync(
        string key,
        string status,
        decimal filledQuantity,
        decimal averagePrice,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (!_records.TryGetValue(key, out var record))
            {
                return;
            }

            record.Status = status;
            record.FilledQuantity = filledQuantity;
            record.AveragePrice = averagePrice;
            // Clearing the flag while ResolvedAtUtc is set makes the order terminal.
            record.IsUncertain = false;
            record.ResolvedAtUtc = DateTimeOffset.UtcNow;

            await PersistAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Get all pending (non-terminal) orders.
    /// </summary>
    public IReadOnlyList<PendingOrderRecord> GetPending() => GetPending(null);

    /// <summary>
    /// Get pending (non-terminal) orders filtered by botId with ordinal case-insensitive comparison.
    /// </summary>
    public IReadOnlyList<PendingOrderRecord> GetPending(string? botId)
    {
        // Non-terminal means never resolved or flagged uncertain. Values returns a snapshot, so
        // this read runs without the gate.
        IEnumerable<PendingOrderRecord> query = _records.Values
            .Where(item => !item.ResolvedAtUtc.HasValue || item.IsUncertain);

        // A null, empty or whitespace botId applies no filter.
        if (!string.IsNullOrWhiteSpace(botId))
        {
            query = query.Where(item =>
                string.Equals(item.BotId, botId, StringComparison.OrdinalIgnoreCase));
        }

        return query.OrderBy(item => item.CreatedAtUtc).ToList();
    }

    /// <summary>
    /// Prune resolved orders older than the given retention period.
    /// </summary>
    public async Task PruneAsync(TimeSpan retention, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // With a retention of 7 days, only records resolved more than 7 days ago are removed;
            // records never resolved are kept at any age.
            var cutoff = DateTimeOffset.UtcNow - retention;
            var toRemove = _records.Values
                .Where(item => item.ResolvedAtUtc.HasValue && item.ResolvedAtUtc.Value < cutoff)
                .Select(item => item.Key)
                .ToList();

            foreach (var key in toRemove)
            {
                _records.TryRemove(key, out _);
            }

            // The file rewrite is skipped when nothing was removed.
            if (toRemove.Count > 0)
            {
                await PersistAsync(ct);
            }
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
            var content = File.ReadAllText(_filePath);
            // A file holding JSON null deserializes to null and leaves the store empty.
            var list = JsonSerializer.Deserialize<List<PendingOrderRecord>>(content, JsonOptions);
            if (list is null)
            {
                return;
            }

            foreach (var record in list)
            {
                // If the file repeats a key, the later entry wins.
                _records[record.Key] = record;
            }
        }
        catch (Exception ex)
        {
            // Preserve corrupted file for forensic inspection before starting fresh
            var corruptedPath = _filePath + ".corrupted";
            try
            {
                // Moving the file aside keeps it for inspection, and the next persist creates a
                // new file. The move throws if a .corrupted file already exists, and the empty
                // catch swallows that.
                File.Move(_filePath, corruptedPath);
            }
            catch
            {
                // If move fails, proceed without losing the in-memory state
            }
            _logger.LogError(ex,
                "Pending order file {Path} is corrupted or unreadable. Renamed to {CorruptedPath} for forensic recovery. Starting with empty pending orders.",
                _filePath, corruptedPath);
        }
    }

    private async Task PersistAsync(CancellationToken ct = default)
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Every persist rewrites the full set of records, ordered by creation time.
        var snapshot = _records.Values.OrderBy(item => item.CreatedAtUtc).ToList();
        var tempPath = _filePath + ".tmp";
        try
        {
            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(stream, snapshot, JsonOptions, ct);
            }

            // Writing to a temp file and then moving it over the target means the file on disk is
            // either the old or the new full content, never a partial write.
            File.Move(tempPath, _filePath, overwrite: true);
        }
        catch
        {
            // The leftover temp file is removed if possible, and then the original error is
            // rethrown.
            try { File.Delete(tempPath); } catch { }
            throw;
        }
    }
}
