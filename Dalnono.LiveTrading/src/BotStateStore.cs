using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Threading.Channels;
using Dalnono.LiveTrading.Abstractions;
using Microsoft.Extensions.Logging;
using Dalnono.Domain.Common;

namespace Dalnono.LiveTrading;

/// <summary>
/// Persists <see cref="LiveStrategyBotRuntimeState"/> to a JSON file so the
/// bot can resume on restart without losing position state or order history.
/// </summary>
public sealed class BotStateStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. Load and save must keep using
    /// these same options, or existing files may not round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private static readonly TimeSpan MinSaveInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// State saves use the shared 5-second interval. Protection checkpoints use a much shorter
    /// window because they change more often.
    /// </summary>
    private static readonly TimeSpan MinStateSaveInterval = MinSaveInterval;
    private static readonly TimeSpan MinProtectionSaveInterval =
        TimeSpan.FromMilliseconds(500);

    private readonly string _baseDir;
    private readonly ILogger<BotStateStore> _logger;
    /// <summary>
    /// Keys ignore case, so "Bot1" and "bot1" share one throttle clock and one channel. They match
    /// GetPath only when the file system is also case-insensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastFlush =
        new (StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Channel<StateSaveMessage>> _stateSaveChannels =
        new (StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DateTime> _lastProtectionFlush =
        new (StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Channel<CheckpointMessage>> _protectionChannels =
        new (StringComparer.OrdinalIgnoreCase);

    public BotStateStore(ILogger<BotStateStore>? logger = null)
    {
        // With no logger supplied, consumer-loop failures are discarded silently.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<BotStateStore>
            .Instance;
        // Store state files in %LocalAppData%\Dalnono\
        var appData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        _baseDir = Path.Combine(appData, "Dalnono");
        Directory.CreateDirectory(_baseDir);
    }

    /// <summary>
    /// Internal test-only constructor that targets a custom directory. Tests
    /// use this to exercise the store in isolation from the AppData root that
    /// production code uses.
    /// </summary>
    internal BotStateStore(ILogger<BotStateStore>? logger, string baseDirectory)
    {
        // Whitespace-only paths are rejected up front instead of letting Path.Combine resolve
        // files against the current directory.
        if (string.IsNullOrWhiteSpace(baseDirectory))
            throw new ArgumentException("baseDirectory must be non-empty.", nameof(baseDirectory));

        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<BotStateStore>
            .Instance;
        _baseDir = baseDirectory;
        Directory.CreateDirectory(_baseDir);
    }

    private string GetPath(string botId) =>
        Path.Combine(_baseDir, $"bot_{Sanitize(botId)}_state.json");

    private string GetBackupPath(string botId) =>
        Path.Combine(_baseDir, $"bot_{Sanitize(botId)}_state.bak");

    public async Task SaveAsync(string botId, LiveStrategyBotRuntimeState state, bool force = false, CancellationToken ct = default)
    {
        var channel = GetOrCreateStateSaveChannel(botId);
        // Serializing on the caller's side snapshots the state at call time. Later mutations of
        // the object do not change what the queued message writes.
        var json = JsonSerializer.Serialize(state, JsonOptions);
        await channel.Writer.WriteAsync(new StateSaveMessage(
            SerializedState: json,
            Force: force,
            Completion: null), ct);
    }

    /// <summary>
    /// Waits until the state save channel for <paramref name="botId"/> has drained
    /// all queued messages. Used by tests to ensure writes are flushed to disk.
    /// </summary>
    public async Task FlushStateSaveChannelAsync(string botId, CancellationToken ct = default)
    {
        var channel = GetOrCreateStateSaveChannel(botId);
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await channel.Writer.WriteAsync(new StateSaveMessage(
            SerializedState: null,
            Force: false,
            Completion: tcs), ct);
        // The sentinel carries no state and is queued behind every earlier message. The single
        // FIFO reader completes it only after all of those have been handled.
        await tcs.Task.WaitAsync(ct);
    }

    public LiveStrategyBotRuntimeState? Load(string botId)
    {
        var path = GetPath(botId);
        var backupPath = GetBackupPath(botId);

        // A missing primary with a present backup means the backup is the only surviving copy, so
        // it is read directly.
        if (!File.Exists(path))
        {
            // Primary file missing — try backup directly
            if (File.Exists(backupPath))
            {
                try
                {
                    var json = File.ReadAllText(backupPath);
                    // If the backup contains the JSON literal null, this returns null and the
                    // caller sees the same result as a fresh bot.
                    return JsonSerializer.Deserialize<LiveStrategyBotRuntimeState>(json, JsonOptions);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Bot state file for '{botId}' is missing and the backup is corrupted: {backupPath}. " +
                        $"Delete the backup to start fresh.",
                        ex);
                }
            }
            // Primary and backup both missing — genuinely fresh (file was deleted)
            return null;
        }

        try
        {
            var json = File.ReadAllText(path);
            // A primary file containing the JSON literal null returns null here without consulting
            // the backup.
            return JsonSerializer.Deserialize<LiveStrategyBotRuntimeState>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            // Primary file exists but is unreadable — try backup recovery
            if (File.Exists(backupPath))
            {
                try
                {
                    var json = File.ReadAllText(backupPath);
                    var recovered = JsonSerializer.Deserialize<LiveStrategyBotRuntimeState>(json, JsonOptions);
                    // A backup that deserializes to null, for example a file holding the JSON
                    // literal null, is not accepted. Control falls through to the throw reporting
                    // the primary file's error.
                    if (recovered is not null)
                        return recovered;
                }
                catch (Exception backupEx)
                {
                    // Both failures are preserved, the primary's first, so the message can name
                    // both paths.
                    throw new InvalidOperationException(
                        $"Bot state file for '{botId}' is corrupted and the backup is also unreadable: " +
                        $"{path}, {backupPath}. Delete both files to start fresh.",
                        new AggregateException(ex, backupEx));
                }
            }
            throw new InvalidOperationException(
                $"Bot state file for '{botId}' exists but is corrupted or unreadable: {path}. " +
                $"Restore from backup or delete the file to start fresh.",
                ex);
        }
    }

    public void Delete(string botId)
    {
        var path = GetPath(botId);
        var backupPath = GetBackupPath(botId);
        // Channels are detached first so their consumers skip any still-queued writes.
        // Completing the writer lets the reader loop end once any already-queued messages are
        // consumed. A later Save or Flush for the same id creates a fresh channel and consumer.
        if (_protectionChannels.TryRemove(botId, out var protChannel))
            protChannel.Writer.TryComplete();
        if (_stateSaveChannels.TryRemove(botId, out var ssChannel))
            ssChannel.Writer.TryComplete();
        // Delete is best-effort. Failures removing either file are swallowed.
        try { File.Delete(path); } catch { }
        try { File.Delete(backupPath); } catch { }
        DeleteProtectionCheckpoint(botId);
    }

    private Channel<StateSaveMessage> GetOrCreateStateSaveChannel(string botId)
    {
        Channel<StateSaveMessage>? channel;
        if (_stateSaveChannels.TryGetValue(botId, out channel))
            return channel;

        channel = Channel.CreateUnbounded<StateSaveMessage>();
        // When two callers race, only the TryAdd winner starts a consumer. The loser's channel is
        // discarded unread, and everyone uses the stored channel.
        if (_stateSaveChannels.TryAdd(botId, channel))
        {
            _ = ProcessStateSaveChannelAsync(botId, channel);
            return channel;
        }

        return _stateSaveChannels[botId];
    }

    private async Task ProcessStateSaveChannelAsync(string botId, Channel<StateSaveMessage> channel)
    {
        // The consumer runs until Delete completes the writer. A state save that throws is logged
        // and the loop continues with the next message.
        await foreach (var message in channel.Reader.ReadAllAsync())
        {
            try
            {
                if (message.SerializedState is not null)
                {
                    // A channel detached by Delete drops its remaining writes.
                    if (!_stateSaveChannels.TryGetValue(botId, out var current) || !ReferenceEquals(current, channel))
                        continue;
                    var now = DateTime.UtcNow;
                    var last = _lastFlush.GetOrAdd(botId, DateTime.MinValue);
                    // Throttled saves are dropped, not deferred. With a write at t=0, a non-forced
                    // save at t=3s is discarded and one at t=6s is written, so only Force
                    // guarantees that the latest state reaches disk.
                    if (!message.Force && now - last < MinStateSaveInterval)
                        continue;
                    // The timestamp is recorded before the write. A failed write therefore still
                    // suppresses non-forced saves for the next 5 seconds.
                    _lastFlush[botId] = now;

                    // CancellationToken.None is passed because a message already dequeued is
                    // written regardless of the caller's token. The token only governs enqueueing.
                    await WriteAtomicAsync(GetPath(botId), message.SerializedState, createBackup: true, CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "State save channel consumer failed for BotId={BotId}. The next periodic save will retry.",
                    botId);
            }
            finally
            {
                // Completion is signalled in finally, so a flush waiter is released even when the
                // write fails or is throttled away. Flush means "processed", not "persisted".
                message.Completion?.TrySetResult();
            }
        }
    }

    // ─── Protection checkpoint persistence ───────────────────────────────

    // Checkpoint files are stored alongside state files using .json.
    private string GetProtectionCheckpointPath(string botId) =>
        Path.Combine(_baseDir, $"bot_{Sanitize(botId)}_protection.json");

    /// <summary>
    /// Queues a <see cref="ProtectionCheckpoint"/> for persistence. Writes are
    /// throttled to at most one per <see cref="MinProtectionSaveInterval"/>.
    /// </summary>
    public async Task SaveProtectionCheckpointAsync(
        string botId, ProtectionCheckpoint checkpoint,
        CancellationToken ct = default)
    {
        var channel = GetOrCreateProtectionChannel(botId);
        await channel.Writer.WriteAsync(new CheckpointMessage(
            Checkpoint: checkpoint,
            Completion: null), ct);
    }

    /// <summary>
    /// Waits until the checkpoint channel for <paramref name="botId"/> has
    /// drained all queued messages. Used by tests to ensure writes are flushed.
    /// </summary>
    public async Task FlushProtectionCheckpointAsync(string botId, CancellationToken ct = default)
    {
        var channel = GetOrCreateProtectionChannel(botId);
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await channel.Writer.WriteAsync(new CheckpointMessage(
            Checkpoint: null,
            Completion: tcs), ct);
        await tcs.Task.WaitAsync(ct);
    }

    private Channel<CheckpointMessage> GetOrCreateProtectionChannel(string botId)
    {
        Channel<CheckpointMessage>? channel;
        if (_protectionChannels.TryGetValue(botId, out channel))
            return channel;

        // The same TryAdd race rule applies here. Only the channel that wins the add gets a reader
        // loop.
        channel = Channel.CreateUnbounded<CheckpointMessage>();
        if (_protectionChannels.TryAdd(botId, channel))
        {
            _ = ProcessProtectionChannelAsync(botId, channel);
            return channel;
        }

        return _protectionChannels[botId];
    }

    private async Task ProcessProtectionChannelAsync(
        string botId, Channel<CheckpointMessage> channel)
    {
        // Channel.Reader.ReadAllAsync() ends when the writer is completed
        // (bot removal in Delete).
        await foreach (var message in channel.Reader.ReadAllAsync())
        {
            try
            {
                if (message.Checkpoint is not null
                    && _protectionChannels.TryGetValue(botId, out var current)
                    && ReferenceEquals(current, channel))
                {
                    var now = DateTime.UtcNow;
                    var lastFlush = _lastProtectionFlush.GetOrAdd(botId, DateTime.MinValue);
                    // Checkpoints are throttled the same way at 500 ms. A checkpoint arriving 200
                    // ms after the last write is discarded, not retried.
                    if (now - lastFlush >= MinProtectionSaveInterval)
                    {
                        // As with state saves, the timestamp is set before writing, so a failing
                        // write still starts the 500 ms window.
                        _lastProtectionFlush[botId] = now;
                        // No backup is kept for checkpoints, which is why LoadProtectionCheckpoint
                        // has no recovery path.
                        await WriteAtomicAsync(GetProtectionCheckpointPath(botId),
                            JsonSerializer.Serialize(message.Checkpoint, JsonOptions), createBackup: false, CancellationToken.None);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Protection checkpoint save failed for BotId={BotId}.",
                    botId);
            }
            finally
            {
                message.Completion?.TrySetResult();
            }
        }
    }

    public ProtectionCheckpoint? LoadProtectionCheckpoint(string botId)
    {
        var path = GetProtectionCheckpointPath(botId);
        // A missing checkpoint is normal and yields null. Only an existing but unreadable file
        // throws.
        if (!File.Exists(path))
            return null;

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<ProtectionCheckpoint>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Protection checkpoint file for '{botId}' exists but is corrupted or unreadable: {path}. " +
                $"Delete the file to start fresh.",
                ex);
        }
    }

    public void DeleteProtectionCheckpoint(string botId)
    {
        var path = GetProtectionCheckpointPath(botId);
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// Atomically writes <paramref name="content"/> to <paramref name="path"/> using
    /// the shared <see cref="AtomicFileWriter"/>. When <paramref name="createBackup"/>
    /// is true, the existing file (if any) is copied to a .bak file before the new
    /// content is committed.
    /// </summary>
    private static Task WriteAtomicAsync(string path, string content, bool createBackup, CancellationToken ct) =>
        AtomicFileWriter.WriteAllTextAsync(path, content, createBackup, ct);

    /// <summary>
    /// Each invalid file-name character becomes "_", so "a/b" maps to "a_b". Distinct ids such as
    /// "a/b" and "a_b" therefore share the same files.
    /// </summary>
    private static string Sanitize(string botId) =>
        string.Join("_", botId.Split(Path.GetInvalidFileNameChars()));

    private sealed record StateSaveMessage(
        string? SerializedState,
        bool Force,
        TaskCompletionSource? Completion);

    private sealed record CheckpointMessage(
        ProtectionCheckpoint? Checkpoint,
        TaskCompletionSource? Completion);
}
