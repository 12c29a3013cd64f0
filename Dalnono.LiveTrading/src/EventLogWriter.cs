/*
 * Appends events as JSON lines to one file per bot under the local application data folder.
 * WriteEventAsync holds a single gate for all bots. It gets or reopens the bot's writer through
 * GetOrOpenWriter, which archives an oversized or stale file before opening it. It then stores the
 * updated BotState back into _states. Failures are caught and logged, with warnings throttled per
 * bot.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnono.LiveTrading;

public sealed class EventLogWriter
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan OpenRetryDelay = TimeSpan.FromMilliseconds(40);

    private readonly string _baseDir;
    private readonly ILogger<EventLogWriter> _logger;
    /// <summary>
    /// Keys compare case-insensitively, so bot ids that differ only in case share one state and one
    /// file.
    /// </summary>
    private readonly Dictionary<string, BotState> _states = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private const long MaxFileSize = 100_000_000L;
    private const int MaxFileAgeDays = 30;
    private const int MaxOpenRetries = 5;
    private const int PerBotWarningCooldown = 3;

    public EventLogWriter(ILogger<EventLogWriter> logger)
    {
        _logger = logger;
        _baseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dalnono");
        Directory.CreateDirectory(_baseDir);
    }

    public async Task WriteEventAsync(
        string botId,
        string eventType,
        object eventData,
        CancellationToken ct = default)
    {
        // This wait sits outside the try, so a cancellation while waiting reaches the caller;
        // exceptions after it are caught and logged.
        await _gate.WaitAsync(ct);

        try
        {
            var today = DateTime.UtcNow.ToString("yyyyMMdd");
            // The UTC day stamp only decides when GetOrOpenWriter reopens the file; the file name
            // holds no date.
            var state = GetOrOpenWriter(botId, today);

            // Reopening runs RotateIfNeeded, which moves the file aside once it is at least
            // MaxFileSize long, so the new writer starts again from a zero count.
            if (state.ByteCount >= MaxFileSize)
            {
                CloseWriter(botId);
                state = GetOrOpenWriter(botId, today);
            }

            // Data becomes a JsonElement first so it nests as an object, giving one unindented
            // line such as {"ts":...,"type":...,"data":{...}}.
            var entry = new EventLogEntry(
                DateTimeOffset.UtcNow,
                eventType,
                JsonSerializer.SerializeToElement(eventData, JsonOptions));

            var line = JsonSerializer.Serialize(entry, JsonOptions);
            await state.Writer.WriteLineAsync(line);
            await state.Writer.FlushAsync(ct);

            // A success after failures resets ConsecutiveFailures to 0; otherwise ByteCount grows
            // by line.Length, counted in characters.
            if (state.ConsecutiveFailures > 0)
            {
                _states[botId] = state with { ConsecutiveFailures = 0 };
            }
            else
            {
                _states[botId] = state with { ByteCount = state.ByteCount + line.Length };
            }
        }
        catch (Exception ex)
        {
            LogBoundedFailure(botId, eventType, ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Only the first PerBotWarningCooldown failures of a run are logged: counts 1 to 3 warn, and
    /// count 4 and later return silently until a success resets the count. A bot with no state
    /// always warns, as after a failed open where CloseWriter has already removed it.
    /// </summary>
    private void LogBoundedFailure(string botId, string eventType, Exception ex)
    {
        if (_states.TryGetValue(botId, out var state))
        {
            state = state with { ConsecutiveFailures = state.ConsecutiveFailures + 1 };
            _states[botId] = state;
            if (state.ConsecutiveFailures > PerBotWarningCooldown)
            {
                return;
            }
        }

        _logger.LogWarning(ex, "EventLogWriter failed for bot {BotId} event {EventType}.", botId, eventType);
    }

    private BotState GetOrOpenWriter(string botId, string today)
    {
        if (_states.TryGetValue(botId, out var state) && state.CurrentDate == today)
        {
            return state;
        }

        CloseWriter(botId);

        // Each invalid file-name character becomes an underscore, so "a/b" gives "a_b".
        var safeBotId = string.Join("_", botId.Split(Path.GetInvalidFileNameChars()));
        var path = Path.Combine(_baseDir, $"bot_{safeBotId}_events.jsonl");
        RotateIfNeeded(path, today);

        var stream = OpenAppendStreamWithRetry(path, botId);
        var writer = new StreamWriter(stream);
        var opened = new BotState(writer, today, 0, 0);
        _states[botId] = opened;
        return opened;
    }

    /// <summary>
    /// Retries only sharing violations and access-denied errors. With MaxOpenRetries at 5, that
    /// means at most 6 opens and 200 ms of sleeps before the exception escapes to WriteEventAsync.
    /// </summary>
    private FileStream OpenAppendStreamWithRetry(string path, string botId)
    {
        var attempts = 0;
        while (true)
        {
            try
            {
                return new FileStream(
                    path,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete,
                    bufferSize: 4096,
                    useAsync: true);
            }
            catch (IOException ex) when (IsSharingViolation(ex) && attempts < MaxOpenRetries)
            {
                attempts++;
                Thread.Sleep(OpenRetryDelay);
            }
            catch (UnauthorizedAccessException) when (attempts < MaxOpenRetries)
            {
                attempts++;
                Thread.Sleep(OpenRetryDelay);
            }
        }
    }

    /// <summary>
    /// Matches either the HResult code or the message text.
    /// </summary>
    private static bool IsSharingViolation(IOException ex)
        => ex.HResult == unchecked((int)0x80070020)
           || ex.Message.Contains("being used by another process", StringComparison.OrdinalIgnoreCase);

    private void CloseWriter(string botId)
    {
        // A bot without state is skipped, and disposal errors are ignored so a new writer can
        // still be opened.
        if (!_states.Remove(botId, out var state)) return;

        try
        {
            state.Writer.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The archive name uses the last-write date, so bot_x_events.jsonl becomes
    /// bot_x_events.yyyyMMdd.jsonl. If the move fails, the error is logged and the existing file is
    /// appended to.
    /// </summary>
    private void RotateIfNeeded(string path, string today)
    {
        if (!File.Exists(path)) return;

        try
        {
            var info = new FileInfo(path);
            var age = DateTime.UtcNow - info.LastWriteTimeUtc;

            if (info.Length >= MaxFileSize || age.TotalDays > MaxFileAgeDays)
            {
                var archive = Path.ChangeExtension(path, $".{info.LastWriteTimeUtc:yyyyMMdd}.jsonl");
                File.Move(path, archive);
                _logger.LogInformation("Rotated event log {Path} -> {Archive}", path, archive);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to rotate event log {Path}.", path);
        }
    }

    /// <summary>
    /// Ignores each writer's disposal error, then clears the states and disposes the gate.
    /// </summary>
    public void Dispose()
    {
        foreach (var (_, state) in _states)
        {
            try
            {
                state.Writer.Dispose();
            }
            catch
            {
            }
        }

        _states.Clear();
        _gate.Dispose();
    }

    /// <summary>
    /// Updates build a copy with "with" and store it back into _states.
    /// </summary>
    private readonly record struct BotState(
        StreamWriter Writer,
        string CurrentDate,
        long ByteCount,
        int ConsecutiveFailures);
}

internal sealed record EventLogEntry(
    DateTimeOffset Ts,
    string Type,
    System.Text.Json.JsonElement Data);
