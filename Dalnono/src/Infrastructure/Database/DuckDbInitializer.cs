/*
 * Creates or opens a DuckDB database file and brings it to a working state in one synchronous
 * pass. InitializeAsync opens one connection that every helper shares. It creates the four tables,
 * then their indexes, with IF NOT EXISTS, so repeated startups leave existing data alone. It then
 * hands the connection to DuckDbMigrator, which needs these tables because migration 2 deletes
 * from and indexes the candles and segments tables. Settings, pruning and VACUUM follow, and each
 * catches its own failures; errors from opening, table, index or migration steps reach the caller.
 */
using DuckDB.NET.Data;
using Microsoft.Extensions.Logging;

namespace Dalnono.Infrastructure.Database;

public sealed class DuckDbInitializer
{
    private readonly string _connectionString;
    private readonly ILogger<DuckDbInitializer> _logger;
    private readonly DuckDbOptions _options;

    /// <summary>
    /// Age limit used by PruneOldCandles: on each initialization, candles whose open_time is more
    /// than 365 days before the current UTC time are deleted.
    /// </summary>
    static readonly TimeSpan CandleRetention = TimeSpan.FromDays(365);

    public DuckDbInitializer(string dbPath, ILogger<DuckDbInitializer> logger, DuckDbOptions? options = null)
    {
        if (string.IsNullOrWhiteSpace(dbPath))
            throw new ArgumentException("Database path cannot be null or empty.", nameof(dbPath));

        // A bare file name such as market.duckdb gives an empty directory, so nothing is created.
        // A path such as data/market.duckdb creates data, and any missing parents, before the
        // database file is opened there.
        var directory = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        _connectionString = $"Data Source={dbPath}";
        _logger = logger;
        // A null options argument falls back to the defaults of 4 threads, a 1GB memory limit and
        // a checkpoint value of 100.
        _options = options ?? new DuckDbOptions();
    }

    public Task InitializeAsync(
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here and inside the migrator; once past these points the
        // work runs to completion. All work is synchronous, and the returned task is already
        // complete.
        cancellationToken.ThrowIfCancellationRequested();

        // The single connection is disposed when the method exits, whether it returns normally or
        // throws.
        using var connection = new DuckDBConnection(_connectionString);
        connection.Open();

        _logger.LogInformation("Initializing DuckDB...");

        CreateCandlesTable(connection);
        CreateDownloadedSegmentsTable(connection);
        CreateCoverageTable(connection);
        CreateAppMetaTable(connection);

        // Indexes come after all tables, since each index names a table created above.
        CreateCandlesIndexes(connection);
        CreateDownloadedSegmentsIndexes(connection);
        CreateCoverageIndexes(connection);

        // Reads the stored schema version from app_meta, which was just created, and applies any
        // newer migrations; its exceptions are not caught here.
        DuckDbMigrator.RunMigrations(connection, _logger, cancellationToken);

        ApplyDatabasePragmas(connection);
        // Pruning runs before VACUUM so that space freed by the deleted candles can be reclaimed
        // in the same pass.
        PruneOldCandles(connection);
        VacuumIfNeeded(connection);

        _logger.LogInformation("DuckDB initialization completed.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes candles older than CandleRetention. Runs after every init.
    /// </summary>
    void PruneOldCandles(DuckDBConnection connection)
    {
        try
        {
            // The test below is strict less-than, so a candle whose open_time equals the cutoff is
            // kept.
            var cutoff = DateTime.UtcNow - CandleRetention;
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "DELETE FROM candles WHERE open_time < $cutoff;";
            cmd.Parameters.Add(new DuckDBParameter("cutoff", cutoff));
            // ExecuteNonQuery returns the number of deleted rows; nothing is logged when it is
            // zero.
            var deleted = cmd.ExecuteNonQuery();
            if (deleted > 0)
                _logger.LogInformation(
                    "Pruned {Count} candles older than {Cutoff:yyyy-MM-dd} ({Retention} retention).",
                    deleted, cutoff, CandleRetention);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so startup continues with the old candles still
            // present.
            _logger.LogWarning(ex, "Failed to prune old candles — continuing.");
        }
    }

    /// <summary>
    /// Runs DuckDB VACUUM to reclaim space after deletes/compacts. Catches all exceptions.
    /// </summary>
    static void VacuumIfNeeded(DuckDBConnection connection)
    {
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "VACUUM;";
            cmd.ExecuteNonQuery();
        }
        catch { /* VACUUM failure does not block startup */ }
    }

    static void CreateCandlesTable(DuckDBConnection connection)
    {
        using var command = connection.CreateCommand();
        // There is no key or uniqueness here, so duplicate rows can exist until migration 2
        // removes them and adds a unique index. Prices and volumes use DECIMAL(38, 18): exact
        // fixed-point values with 18 fractional digits.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS candles (
                market_type TEXT NOT NULL,
                symbol TEXT NOT NULL,
                interval TEXT NOT NULL,
                open_time TIMESTAMP NOT NULL,
                open DECIMAL(38, 18) NOT NULL,
                high DECIMAL(38, 18) NOT NULL,
                low DECIMAL(38, 18) NOT NULL,
                close DECIMAL(38, 18) NOT NULL,
                volume DECIMAL(38, 18) NOT NULL,
                close_time TIMESTAMP NOT NULL,
                quote_asset_volume DECIMAL(38, 18) NOT NULL,
                trade_count BIGINT NOT NULL,
                taker_buy_base_asset_volume DECIMAL(38, 18) NOT NULL,
                taker_buy_quote_asset_volume DECIMAL(38, 18) NOT NULL
            );
            """;

        command.ExecuteNonQuery();
    }

    static void CreateDownloadedSegmentsTable(DuckDBConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS downloaded_kline_segments (
                market_type TEXT NOT NULL,
                symbol TEXT NOT NULL,
                interval TEXT NOT NULL,
                source_type TEXT NOT NULL,
                segment_key TEXT NOT NULL,
                file_name TEXT NOT NULL,
                url TEXT NOT NULL,
                downloaded BOOLEAN NOT NULL,
                imported BOOLEAN NOT NULL,
                downloaded_at TIMESTAMP,
                imported_at TIMESTAMP
            );
            """;

        command.ExecuteNonQuery();
    }

    static void CreateCoverageTable(DuckDBConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS data_coverage (
                market_type TEXT NOT NULL,
                symbol TEXT NOT NULL,
                interval TEXT NOT NULL,
                start_time TIMESTAMP NOT NULL,
                end_time TIMESTAMP NOT NULL,
                updated_at TIMESTAMP NOT NULL
            );
            """;

        command.ExecuteNonQuery();
    }

    static void CreateAppMetaTable(DuckDBConnection connection)
    {
        using var command = connection.CreateCommand();
        // app_meta is the only table with a primary key, and DuckDbMigrator's INSERT OR REPLACE of
        // the schema version row depends on it.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS app_meta (
                key TEXT NOT NULL PRIMARY KEY,
                value TEXT NOT NULL,
                updated_at TIMESTAMP NOT NULL
            );
            """;

        command.ExecuteNonQuery();
    }

    static void CreateCandlesIndexes(DuckDBConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE INDEX IF NOT EXISTS idx_candles_market_symbol_interval_time
            ON candles(market_type, symbol, interval, open_time);
            """;

        command.ExecuteNonQuery();
    }

    static void CreateDownloadedSegmentsIndexes(DuckDBConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE INDEX IF NOT EXISTS idx_segments_market_symbol_interval_key
            ON downloaded_kline_segments(market_type, symbol, interval, segment_key);
            """;

        command.ExecuteNonQuery();
    }

    static void CreateCoverageIndexes(DuckDBConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE INDEX IF NOT EXISTS idx_coverage_market_symbol_interval_start_end
            ON data_coverage(market_type, symbol, interval, start_time, end_time);
            """;

        command.ExecuteNonQuery();
    }

    void ApplyDatabasePragmas(DuckDBConnection connection)
    {
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = $"PRAGMA threads={_options.Threads};";
            cmd.ExecuteNonQuery();
            cmd.CommandText = $"PRAGMA wal_autocheckpoint={_options.WalAutoCheckpoint};";
            cmd.ExecuteNonQuery();
            cmd.CommandText = $"PRAGMA memory_limit='{_options.MemoryLimit?.Replace("'", "''")}';";
            cmd.ExecuteNonQuery();
            _logger.LogInformation(
                "DuckDB PRAGMAs applied: threads={Threads}, memory_limit={MemoryLimit}, wal_autocheckpoint={WalCheckpoint}",
                _options.Threads, _options.MemoryLimit, _options.WalAutoCheckpoint);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to apply DuckDB PRAGMAs — using defaults.");
        }
    }
}
