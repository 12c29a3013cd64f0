/*
 * Keeps bot definitions in a concurrent dictionary keyed by bot id, ignoring case, and mirrors
 * them to bot_definitions.json. Each constructor loads the file once, applying a file-level
 * position-sizing migration and then a per-record migration, and rewrites the file if any record
 * was upgraded. Upserts and deletes share one semaphore, so each dictionary change and its file
 * write finish before the next starts. Reads skip the semaphore and use the dictionary directly.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Dalnono.Domain.Common;

namespace Dalnono.Host.LiveTrading;

public sealed class BotDefinitionStore
{
    private readonly string _filePath;
    private readonly ILogger<BotDefinitionStore> _logger;
    /// <summary>
    /// Without this single-slot gate, two writers could persist snapshots out of order and leave an
    /// older state on disk.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Ids that differ only in casing, such as "BotA" and "bota", address the same entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, BotDefinitionRecord> _definitions =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Web defaults write camelCase names and match property names case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public BotDefinitionStore(ILogger<BotDefinitionStore> logger)
    {
        _logger = logger;

        var baseDirectory = new Dalnono.Infrastructure.RuntimePaths.DalnonoRuntimePaths().AppDataRoot;
        _filePath = Path.Combine(baseDirectory, "bot_definitions.json");

        LoadFromDisk();
    }

    /// <summary>
    /// Stores bot definitions under an explicit directory instead of
    /// %LocalAppData%.
    /// </summary>
    internal BotDefinitionStore(ILogger<BotDefinitionStore> logger, string baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            throw new ArgumentException("baseDirectory must be non-empty.", nameof(baseDirectory));
        }

        // Created before loading so later writes have a directory to land in.
        Directory.CreateDirectory(baseDirectory);

        _logger = logger;
        _filePath = Path.Combine(baseDirectory, "bot_definitions.json");
        LoadFromDisk();
    }

    /// <summary>
    /// Returns a detached list ordered by UpdatedAt, with ties broken by bot id ignoring case.
    /// </summary>
    public IReadOnlyList<BotDefinitionRecord> GetAll() =>
        _definitions.Values
            .OrderBy(item => item.UpdatedAt)
            .ThenBy(item => item.BotId, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public BotDefinitionRecord? Get(string botId) =>
        _definitions.TryGetValue(botId, out var record)
            ? record
            : null;

    public async ValueTask<BotDefinitionRecord> UpsertAsync(
        BotDefinitionRecord definition,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            _definitions[definition.BotId] = definition;
            // The dictionary is already updated here, so if persisting throws or is cancelled,
            // memory keeps the new record while the file lags.
            await PersistAsync(cancellationToken);
            return definition;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask<bool> DeleteAsync(string botId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var removed = _definitions.TryRemove(botId, out _);
            // Deleting an unknown id returns false and leaves the file untouched.
            if (removed)
            {
                await PersistAsync(cancellationToken);
            }

            return removed;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Synchronous load path used by the constructor.
    /// Swallows load errors (the file is renamed to ".corrupted" for forensic
    /// recovery) so a single bad JSON file cannot stop the entire app
    /// from starting.
    /// </summary>
    private void LoadFromDisk()
    {
        if (!File.Exists(_filePath))
        {
            return;
        }

        try
        {
            // A failure here is logged and parsing proceeds with the unmigrated file.
            BotDefinitionPositionSizingFileMigrator.MigrateFile(_filePath, _logger);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Position-sizing file migration failed for {Path}; continuing with the on-disk file.", _filePath);
        }

        try
        {
            var json = File.ReadAllText(_filePath);
            var items = JsonSerializer.Deserialize<List<BotDefinitionRecord>>(json, JsonOptions);
            if (items is null)
            {
                return;
            }

            // Replay each record through the migration pipeline.  Older
            // shapes are upgraded in place; if any record changed, the
            // file is rewritten right away so the on-disk file catches up.
            var migratedAny = false;
            foreach (var raw in items)
            {
                var migrated = BotDefinitionMigrator.Migrate(raw, _logger);
                // An unchanged record comes back as the same instance, so a different reference
                // marks an upgrade.
                if (!ReferenceEquals(migrated, raw))
                {
                    migratedAny = true;
                }
                // When the file holds ids equal ignoring case, the later record overwrites the
                // earlier one.
                _definitions[migrated.BotId] = migrated;
            }

            if (migratedAny)
            {
                // Best-effort rewrite.  A failure here is logged but does
                // not fail the load; the next normal mutation will persist.
                try
                {
                    // Constructors cannot await, so the async write is blocked on here.
                    PersistAsync(CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception persistEx)
                {
                    _logger.LogWarning(persistEx, "Failed to rewrite {Path} after migration; will retry on next save.", _filePath);
                }
            }
        }
        catch (Exception ex)
        {
            // Records added before the failure stay loaded. If the rename fails, the bad file
            // stays in place and is read again on the next start.
            var corruptedPath = _filePath + ".corrupted";
            try { File.Move(_filePath, corruptedPath); } catch { /* ignore */ }

            _logger.LogError(ex,
                "Bot definition file {Path} is corrupted or unreadable. " +
                "Renamed to {CorruptedPath} for forensic recovery. " +
                "Starting with empty definitions.",
                _filePath, corruptedPath);
        }
    }

    private async Task PersistAsync(CancellationToken cancellationToken)
    {
        // The file is ordered by bot id, unlike GetAll, which orders by UpdatedAt.
        var items = _definitions.Values
            .OrderBy(item => item.BotId, StringComparer.OrdinalIgnoreCase)
            .ToList();

        await AtomicFileWriter.WriteJsonAsync(_filePath, items, JsonOptions,
            createBackup: true, cancellationToken);
    }
}
