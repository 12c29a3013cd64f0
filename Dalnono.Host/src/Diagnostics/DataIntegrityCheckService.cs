/*
 * Runs two aggregate SQL checks over the candles table, once soon after start and then every six
 * hours, and stores each run's findings in the shared DataIntegrityReport. ExecuteAsync owns the
 * loop and its timing. Check opens a fresh connection per run and turns every query row into one
 * readable issue line. A database failure becomes an issue itself, so the report turns unhealthy
 * instead of the service stopping; cancellation ends the loop.
 */
using Dalnono.Infrastructure.Database;

namespace Dalnono.Host.Diagnostics;

/// <summary>
/// Checks the candle database at startup and then every few hours: duplicate candles, broken
/// OHLC rows and inverted candle times would all skew a backtest without failing it. The result
/// goes into <see cref="DataIntegrityReport"/>; nothing is repaired here.
/// </summary>
public sealed class DataIntegrityCheckService : BackgroundService
{
    /// <summary>
    /// The wait starts after a check ends, so the time between runs is six hours plus however long
    /// each check takes.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    private readonly DuckDbConnectionFactory _connectionFactory;
    private readonly DataIntegrityReport _report;
    private readonly ILogger<DataIntegrityCheckService> _logger;

    public DataIntegrityCheckService(
        DuckDbConnectionFactory connectionFactory,
        DataIntegrityReport report,
        ILogger<DataIntegrityCheckService> logger)
    {
        _connectionFactory = connectionFactory;
        _report = report;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yield first so host startup does not wait on the check.
        await Task.Yield();
        while (!stoppingToken.IsCancellationRequested)
        {
            // Runs synchronously on the service's loop; an empty list marks the report healthy.
            var issues = Check(stoppingToken);
            // Stamped after the check finishes, so the time shown is when these results became
            // known.
            _report.Update(DateTimeOffset.UtcNow, issues);
            if (issues.Count > 0)
            {
                _logger.LogWarning("Candle data integrity check found {Count} issue(s): {Issues}", issues.Count, string.Join("; ", issues));
            }

            try
            {
                // Cancellation during the wait ends the loop quietly. Cancellation thrown from
                // Check is not caught in this loop and ends ExecuteAsync.
                await Task.Delay(CheckInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private IReadOnlyList<string> Check(CancellationToken cancellationToken)
    {
        var issues = new List<string>();
        try
        {
            // A new connection per run, disposed when Check returns, so no connection is held
            // during the six-hour wait.
            using var connection = _connectionFactory.Create();
            connection.Open();

            // Rows that repeat an open time within one series.
            using (var command = connection.CreateCommand())
            {
                // Counts surplus rows per series: 5 rows over 4 distinct open times give 1
                // duplicate, and HAVING drops series with none.
                command.CommandText = """
                    SELECT market_type, symbol, interval, COUNT(*) - COUNT(DISTINCT open_time) AS duplicates
                    FROM candles
                    GROUP BY market_type, symbol, interval
                    HAVING COUNT(*) > COUNT(DISTINCT open_time)
                    """;
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Convert.ToInt64 accepts whatever integer type the driver hands back for
                    // COUNT.
                    issues.Add($"{reader.GetString(0)} {reader.GetString(1)} {reader.GetString(2)}: {Convert.ToInt64(reader.GetValue(3))} duplicate candle(s).");
                }
            }

            // The token is checked only between the two queries; a query already running is not
            // interrupted by it.
            cancellationToken.ThrowIfCancellationRequested();

            // Prices outside the candle's own range, non-positive prices, or a close before the open.
            using (var command = connection.CreateCommand())
            {
                // A bad row is counted once per series even when it breaks several rules, and only
                // series with at least one such row come back.
                command.CommandText = """
                    SELECT market_type, symbol, interval, COUNT(*) AS broken
                    FROM candles
                    WHERE high < low
                       OR open > high OR open < low
                       OR close > high OR close < low
                       OR low <= 0
                       OR close_time < open_time
                    GROUP BY market_type, symbol, interval
                    """;
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    issues.Add($"{reader.GetString(0)} {reader.GetString(1)} {reader.GetString(2)}: {Convert.ToInt64(reader.GetValue(3))} malformed candle(s).");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a shutdown is not recorded as a failed check.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Candle data integrity check could not run.");
            // The exception message becomes an issue, so the report goes unhealthy when the
            // database cannot be read.
            issues.Add($"Candle database check failed: {ex.Message}");
        }

        return issues;
    }
}
