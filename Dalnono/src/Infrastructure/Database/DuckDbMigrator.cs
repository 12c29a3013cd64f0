/*
 * Brings the database schema up to TargetSchemaVersion by running ordered migrations and recording
 * progress in app_meta under the db_schema_version key. RunMigrations reads the stored version and
 * skips every migration at or below it. After each applied migration it writes that migration's
 * number, so a run stopped by an exception resumes at the next unapplied step on the following
 * call.
 */
using DuckDB.NET.Data;
using Microsoft.Extensions.Logging;

namespace Dalnono.Infrastructure.Database;

public sealed record Migration(
    int Version,
    string Description,
    string? Sql,
    Action<DuckDBConnection, ILogger>? PostApplyAction = null
);

public sealed class DuckDbMigrator
{
    /// <summary>
    /// Must equal the highest Version in Migrations; once the stored version reaches it,
    /// RunMigrations returns without doing any work.
    /// </summary>
    public const int TargetSchemaVersion = 2;

    /// <summary>
    /// The loop applies and records these in list order, so they must stay in ascending Version
    /// order. Version 1 has no SQL because DuckDbInitializer creates the baseline tables itself.
    /// Version 2 keeps, for each key, only the row with the highest rowid, and only then adds the
    /// unique indexes. The deletes must come first, or index creation would fail on existing
    /// duplicates.
    /// </summary>
    static readonly IReadOnlyList<Migration> Migrations = new[]
    {
        new Migration(1, "Baseline schema (candles, downloaded_kline_segments, data_coverage, app_meta)", null),
        new Migration(2, "Deduplicate candles/segments and add unique indexes", """
            DELETE FROM candles
            WHERE rowid NOT IN (
                SELECT max(rowid)
                FROM candles
                GROUP BY market_type, symbol, interval, open_time
            );

            DELETE FROM downloaded_kline_segments
            WHERE rowid NOT IN (
                SELECT max(rowid)
                FROM downloaded_kline_segments
                GROUP BY market_type, symbol, interval, segment_key
            );

            CREATE UNIQUE INDEX IF NOT EXISTS uix_candles_market_symbol_interval_open_time
            ON candles(market_type, symbol, interval, open_time);

            CREATE UNIQUE INDEX IF NOT EXISTS uix_segments_market_symbol_interval_key
            ON downloaded_kline_segments(market_type, symbol, interval, segment_key);
            """)
    };

    public static void RunMigrations(DuckDBConnection connection, ILogger logger, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var currentVersion = ReadCurrentVersion(connection);

        if (currentVersion >= TargetSchemaVersion)
        {
            logger.LogDebug("DuckDB schema is at version {CurrentVersion} (target: {Target}). No migrations needed.",
                currentVersion, TargetSchemaVersion);
            return;
        }

        logger.LogInformation("DuckDB schema migration starting: version {Current} -> {Target}.",
            currentVersion, TargetSchemaVersion);

        foreach (var migration in Migrations)
        {
            // Example: with a stored version of 1, v1 is skipped and only v2 runs. A fresh
            // database reads 0 and applies both, and v1 only records its number.
            if (migration.Version <= currentVersion)
                continue;

            logger.LogInformation("Applying migration v{Version}: {Description}", migration.Version, migration.Description);

            if (!string.IsNullOrWhiteSpace(migration.Sql))
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText = migration.Sql;
                cmd.ExecuteNonQuery();
            }

            migration.PostApplyAction?.Invoke(connection, logger);

            UpdateSchemaVersion(connection, migration.Version);
        }

        logger.LogInformation("DuckDB schema migration completed. Version: {Version}.", TargetSchemaVersion);
    }

    static int ReadCurrentVersion(DuckDBConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT value FROM app_meta WHERE key = 'db_schema_version';";

        try
        {
            var result = cmd.ExecuteScalar();
            // The value column is TEXT, so a string is expected; the second check parses any other
            // returned type through its text form. A missing row, a missing table or an unparsable
            // value all yield 0.
            if (result is string str && int.TryParse(str, out var version))
                return version;

            if (result is not null && int.TryParse(result.ToString(), out var parsed))
                return parsed;
        }
        catch { /* app_meta may not exist yet */ }

        return 0;
    }

    static void UpdateSchemaVersion(DuckDBConnection connection, int version)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            INSERT OR REPLACE INTO app_meta(key, value, updated_at)
            VALUES ('db_schema_version', $version, now());
            """;
        // The version is stored as text to match app_meta.value. INSERT OR REPLACE overwrites the
        // existing row through the primary key on key.
        cmd.Parameters.Add(new DuckDBParameter("version", version.ToString()));
        cmd.ExecuteNonQuery();
    }
}
