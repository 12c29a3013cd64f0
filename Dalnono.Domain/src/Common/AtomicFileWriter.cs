using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnono.Domain.Common;

/// <summary>
/// Each write goes to a sibling ".tmp" file first, so a crash part-way through leaves the target
/// file intact.
/// </summary>
public static class AtomicFileWriter
{
    /// <summary>
    /// Atomically write string content to target file path.
    /// Sequence: write temp -> (optional) backup existing -> move temp over target.
    /// Backup naming: original file name + ".bak" (oldest backup will be overwritten each time).
    /// </summary>
    public static async Task WriteAllTextAsync(string path, string content, bool createBackup, CancellationToken ct = default)
    {
        // A bare file name gives an empty or null directory, and then no directory is created.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // The temp file sits next to the target on the same volume, so the final move is a rename.
        // A fixed name means two writers to one path share the temp file.
        var tempPath = path + ".tmp";
        try
        {
            // Write temp
            await File.WriteAllTextAsync(tempPath, content, ct);

            // Backup previous (simple overwrite strategy)
            if (createBackup && File.Exists(path))
            {
                // There is a single ".bak" slot, so each backup overwrites the one before and only
                // the previous version is kept.
                var backupPath = path + ".bak";
                File.Copy(path, backupPath, overwrite: true);
            }

            // Final move (atomic on same volume)
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            // Cleanup temp on failure
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            // Cleanup errors are swallowed so the original exception is the one rethrown.
            throw;
        }
    }

    /// <summary>
    /// Same write, backup and move order as WriteAllTextAsync, but JSON is streamed straight into
    /// the temp file.
    /// </summary>
    public static async Task WriteJsonAsync<T>(string path, T value, JsonSerializerOptions options, bool createBackup, CancellationToken ct = default)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var tempPath = path + ".tmp";
        try
        {
            // The stream must be disposed and flushed before File.Move, otherwise the move could
            // publish a truncated file.
            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(stream, value, options, ct);
            }

            if (createBackup && File.Exists(path))
            {
                var backupPath = path + ".bak";
                File.Copy(path, backupPath, overwrite: true);
            }

            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            throw;
        }
    }
}
