/*
 * Stores candles in a DuckDB table named candles and reads them back. Writes stream in through
 * UpsertAsync, which cuts the input into batches. Each batch is merged inside its own transaction:
 * the rows are appended into a per-batch temp table, repeated keys are collapsed, and the result
 * is merged with INSERT OR REPLACE. Reads return a time window ordered by open_time, collapse
 * identical duplicates and throw on conflicting ones. The coverage methods count rows first and
 * return empty results before running any aggregate. Each public call opens its own connection
 * from the factory, so calls share only the factory and the logger.
 */
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Market.Repositories;
using Dalnono.Infrastructure.Database;
using Microsoft.Extensions.Logging;
using System.Data;

namespace Dalnono.Infrastructure.MarketData.Persistence;

public sealed class DuckDbCandleRepository : ICandleRepository
{
    /// <summary>
    /// Each batch runs in its own connection and transaction, so a failure rolls back only the
    /// current batch and leaves earlier batches committed. For example, 12,001 candles are written
    /// as batches of 5000, 5000 and 2001.
    /// </summary>
    private const int BatchSize = 5000;

    private readonly DuckDbConnectionFactory _connectionFactory;
    private readonly ILogger<DuckDbCandleRepository> _logger;

    public DuckDbCandleRepository(
        DuckDbConnectionFactory connectionFactory,
        ILogger<DuckDbCandleRepository> logger)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
    }
    public async Task UpsertAsync(
        IAsyncEnumerable<Candle> candles,
        CancellationToken cancellationToken)
    {
        // The list is sized once and reused: it is cleared after each full batch instead of being
        // replaced.
        var batch = new List<Candle>(BatchSize);

        await foreach (var candle in candles.WithCancellation(cancellationToken))
        {
            batch.Add(candle);

            // The flush happens inside the loop, so at most BatchSize candles are held in memory
            // at a time.
            if (batch.Count >= BatchSize)
            {
                await UpsertBatchAsync(batch, cancellationToken);
                batch.Clear();
            }
        }

        // Flushes the remainder. An empty stream never reaches this call, so it opens no
        // connection.
        if (batch.Count > 0)
        {
            await UpsertBatchAsync(batch, cancellationToken);
        }
    }

    public async Task<IReadOnlyList<Candle>> GetCandlesAsync(
        string marketType,
        string symbol,
        string interval,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken cancellationToken)
    {
        await using var connection = _connectionFactory.Create();
        connection.Open();

        await using var command = connection.CreateCommand();
        // A candle must lie wholly inside the window: it is kept only if it opens at or after
        // start and closes at or before end. A candle that opens inside the window but closes
        // after end is left out. The ORDER BY is required by DeduplicateAndValidateCandles, which
        // compares only adjacent rows. LIMIT caps the result at 200000 rows, and later rows are
        // not returned.
        command.CommandText = """
SELECT
    market_type,
    symbol,
    interval,
    open_time,
    open,
    high,
    low,
    close,
    volume,
    close_time,
    quote_asset_volume,
    trade_count,
    taker_buy_base_asset_volume,
    taker_buy_quote_asset_volume
FROM candles
WHERE market_type = $marketType
  AND symbol = $symbol
  AND interval = $interval
  AND open_time >= $start
  AND close_time <= $end
ORDER BY open_time
LIMIT 200000;
""";

        command.Parameters.Add(new global::DuckDB.NET.Data.DuckDBParameter("marketType", marketType));
        command.Parameters.Add(new global::DuckDB.NET.Data.DuckDBParameter("symbol", symbol));
        command.Parameters.Add(new global::DuckDB.NET.Data.DuckDBParameter("interval", interval));
        // Both bounds are converted to UTC, matching the UTC values that AppendBatchToTempTable
        // writes.
        command.Parameters.Add(new global::DuckDB.NET.Data.DuckDBParameter("start", start.UtcDateTime));
        command.Parameters.Add(new global::DuckDB.NET.Data.DuckDBParameter("end", end.UtcDateTime));

        var result = new List<Candle>();

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            result.Add(MapCandle(reader));
        }

        // Can throw InvalidOperationException when two stored rows share an open time but differ
        // in value.
        return DeduplicateAndValidateCandles(result);
    }

    public async Task<(DateTime? StartTime, DateTime? EndTime)> GetCoverageRangeAsync(
        string marketType,
        string symbol,
        string interval,
        CancellationToken cancellationToken)
    {
        // The count runs on its own connection first, so an empty series returns (null, null)
        // without running the aggregate query.
        var candleCount = await GetCandleCountAsync(marketType, symbol, interval, cancellationToken);

        if (candleCount == 0)
        {
            return (null, null);
        }

        await using var connection = _connectionFactory.Create();
        connection.Open();

        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT MIN(open_time), MAX(open_time)
FROM candles
WHERE market_type = $marketType
  AND symbol = $symbol
  AND interval = $interval;
""";

        command.Parameters.Add(new global::DuckDB.NET.Data.DuckDBParameter("marketType", marketType));
        command.Parameters.Add(new global::DuckDB.NET.Data.DuckDBParameter("symbol", symbol));
        command.Parameters.Add(new global::DuckDB.NET.Data.DuckDBParameter("interval", interval));

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        if (!await reader.ReadAsync(cancellationToken))
        {
            return (null, null);
        }

        // SpecifyKind labels the value as UTC without shifting it. This relies on open_time having
        // been stored as UTC by the append path.
        DateTime? minOpenTime = reader.IsDBNull(0)
            ? null
            : DateTime.SpecifyKind(reader.GetDateTime(0), DateTimeKind.Utc);

        DateTime? maxOpenTime = reader.IsDBNull(1)
            ? null
            : DateTime.SpecifyKind(reader.GetDateTime(1), DateTimeKind.Utc);

        // The range ends at the last open_time. GetCoverageMetadataAsync instead ends at the last
        // close_time.
        return (minOpenTime, maxOpenTime);
    }

    public async Task<CandleCoverageMetadata> GetCoverageMetadataAsync(
        string marketType,
        string symbol,
        string interval,
        CancellationToken cancellationToken)
    {
        var candleCount = await GetCandleCountAsync(marketType, symbol, interval, cancellationToken);
        if (candleCount == 0)
        {
            return new CandleCoverageMetadata(null, null, 0);
        }

        await using var connection = _connectionFactory.Create();
        connection.Open();

        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT
    MIN(open_time),
    MAX(close_time),
    COUNT(*)
FROM candles
WHERE market_type = $marketType
  AND symbol = $symbol
  AND interval = $interval;
""";

        command.Parameters.Add(new global::DuckDB.NET.Data.DuckDBParameter("marketType", marketType));
        command.Parameters.Add(new global::DuckDB.NET.Data.DuckDBParameter("symbol", symbol));
        command.Parameters.Add(new global::DuckDB.NET.Data.DuckDBParameter("interval", interval));

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return new CandleCoverageMetadata(null, null, 0);
        }

        // The start is MIN(open_time) and the end is MAX(close_time), so the range covers the
        // whole span of the last candle. Both are wrapped as DateTimeOffset with zero offset.
        DateTimeOffset? minOpenTime = reader.IsDBNull(0)
            ? null
            : new DateTimeOffset(DateTime.SpecifyKind(reader.GetDateTime(0), DateTimeKind.Utc));

        DateTimeOffset? maxCloseTime = reader.IsDBNull(1)
            ? null
            : new DateTimeOffset(DateTime.SpecifyKind(reader.GetDateTime(1), DateTimeKind.Utc));

        // The count reported is the one from this query, not the candleCount from the earlier
        // check.
        var count = reader.IsDBNull(2) ? 0 : reader.GetInt64(2);
        return new CandleCoverageMetadata(minOpenTime, maxCloseTime, count);
    }

    /// <summary>
    /// A null or whitespace argument adds no filter for that column, so calling with no arguments
    /// deduplicates every series in the table.
    /// </summary>
    public async Task DeduplicateCandlesAsync(
        string? marketType = null,
        string? symbol = null,
        string? interval = null,
        CancellationToken cancellationToken = default)
    {
        await using var connection = _connectionFactory.Create();
        connection.Open();

        await using var transaction = connection.BeginTransaction();

        try
        {
            await using var command = connection.CreateCommand();

            // The SQL text is built only from fixed fragments, and the values are passed as named
            // parameters. The same fragment appears twice in the statement below, and both copies
            // use the same parameters.
            var filter = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(marketType))
            {
                filter.Append(" AND market_type = $marketType");
                command.Parameters.Add(new global::DuckDB.NET.Data.DuckDBParameter("marketType", marketType));
            }
            if (!string.IsNullOrWhiteSpace(symbol))
            {
                filter.Append(" AND symbol = $symbol");
                command.Parameters.Add(new global::DuckDB.NET.Data.DuckDBParameter("symbol", symbol));
            }
            if (!string.IsNullOrWhiteSpace(interval))
            {
                filter.Append(" AND interval = $interval");
                command.Parameters.Add(new global::DuckDB.NET.Data.DuckDBParameter("interval", interval));
            }

            // For each (market_type, symbol, interval, open_time) key, the row with the highest
            // rowid is kept and the others are deleted. The outer filter is needed because the
            // subquery lists survivors only within the scope. Without it, every row outside the
            // scope would be missing from that list and would be deleted.
            command.CommandText = $"""
DELETE FROM candles
WHERE rowid NOT IN (
    SELECT max(rowid)
    FROM candles
    WHERE 1 = 1{filter}
    GROUP BY market_type, symbol, interval, open_time
)
AND 1 = 1{filter};
""";

            var deleted = await command.ExecuteNonQueryAsync(cancellationToken);
            if (deleted > 0)
            {
                _logger.LogWarning(
                    "Deduplicated {Deleted} duplicate candles for market={MarketType} symbol={Symbol} interval={Interval}.",
                    deleted,
                    marketType ?? "*",
                    symbol ?? "*",
                    interval ?? "*");
            }
            else
            {
                _logger.LogDebug(
                    "No duplicate candles found for market={MarketType} symbol={Symbol} interval={Interval}.",
                    marketType ?? "*",
                    symbol ?? "*",
                    interval ?? "*");
            }

            // The commit comes after logging. On any exception the delete is rolled back and the
            // exception is rethrown.
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Serves as the emptiness check for both coverage methods.
    /// </summary>
    private async Task<long> GetCandleCountAsync(
        string marketType,
        string symbol,
        string interval,
        CancellationToken cancellationToken)
    {
        await using var connection = _connectionFactory.Create();
        connection.Open();

        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT COUNT(*)
FROM candles
WHERE market_type = $marketType
  AND symbol = $symbol
  AND interval = $interval;
""";

        command.Parameters.Add(new global::DuckDB.NET.Data.DuckDBParameter("marketType", marketType));
        command.Parameters.Add(new global::DuckDB.NET.Data.DuckDBParameter("symbol", symbol));
        command.Parameters.Add(new global::DuckDB.NET.Data.DuckDBParameter("interval", interval));
        // COUNT(*) may come back from the provider as different numeric types, and ConvertToInt64
        // normalizes them.
        return ConvertToInt64(await command.ExecuteScalarAsync(cancellationToken));
    }

    private async Task UpsertBatchAsync(
        IReadOnlyList<Candle> batch,
        CancellationToken cancellationToken)
    {
        // Not reached through UpsertAsync, because it never passes an empty batch.
        if (batch.Count == 0)
        {
            return;
        }

        await using var connection = _connectionFactory.Create();
        connection.Open();

        // The "N" format gives 32 hex digits with no hyphens, so the name is a valid unquoted
        // identifier. It is unique to this batch.
        var tempTableName = $"tmp_candles_{Guid.NewGuid():N}";

        await using var transaction = connection.BeginTransaction();

        try
        {
            // The steps must run in this order. Rows are appended before they are counted.
            // Duplicates are collapsed before conflicts are counted and before the merge, so the
            // merge never gets two rows with the same key from one batch.
            await CreateTempTableAsync(connection, tempTableName, cancellationToken);
            AppendBatchToTempTable(connection, tempTableName, batch);

            var intraBatchDuplicateCount =
                await CountIntraBatchDuplicateKeysAsync(connection, tempTableName, cancellationToken);

            if (intraBatchDuplicateCount > 0)
            {
                _logger.LogWarning(
                    "Batch contains {Count} candles with duplicate market/symbol/interval/open_time keys; deduplicating and keeping the first occurrence.",
                    intraBatchDuplicateCount);
            }

            await DeduplicateTempTableAsync(connection, tempTableName, cancellationToken);

            // Only rows whose values differ from the stored row are counted. Re-sending an
            // identical candle produces no warning.
            var conflictCount =
                await CountConflictingCandlesAsync(connection, tempTableName, cancellationToken);

            if (conflictCount > 0)
            {
                _logger.LogWarning(
                    "Detected {Count} candles in batch that conflict with existing stored candles for the same key; last write wins.",
                    conflictCount);
            }

            await MergeTempIntoCandlesAsync(connection, tempTableName, cancellationToken);

            transaction.Commit();

            // The count logged is the size of the incoming batch, including any duplicates already
            // dropped from the temp table.
            _logger.LogDebug("Upserted {Count} candles into DuckDB.", batch.Count);
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
        finally
        {
            // The drop runs after commit or rollback. IF EXISTS keeps it from failing when
            // creation failed or the rollback already removed the table.
            await DropTempTableAsync(connection, tempTableName, cancellationToken);
        }
    }

    private static async Task CreateTempTableAsync(
        global::DuckDB.NET.Data.DuckDBConnection connection,
        string tempTableName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // The WHERE 1 = 0 clause copies the candles column layout with no rows. The appender and
        // the SELECT * merge both depend on this shared column order.
        command.CommandText = $"""
CREATE TEMP TABLE {tempTableName} AS
SELECT * FROM candles WHERE 1 = 0;
""";

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static void AppendBatchToTempTable(
        global::DuckDB.NET.Data.DuckDBConnection connection,
        string tempTableName,
        IReadOnlyList<Candle> batch)
    {
        using var appender = connection.CreateAppender(tempTableName);

        foreach (var candle in batch)
        {
            // The values must be appended in the same order as the candles table's columns,
            // because the appender fills the columns by position. Times are written as UTC
            // DateTime.
            appender
                .CreateRow()
                .AppendValue(candle.Market)
                .AppendValue(candle.Symbol)
                .AppendValue(candle.Interval)
                .AppendValue(candle.OpenTime.UtcDateTime)
                .AppendValue(candle.Open)
                .AppendValue(candle.High)
                .AppendValue(candle.Low)
                .AppendValue(candle.Close)
                .AppendValue(candle.Volume)
                .AppendValue(candle.CloseTime.UtcDateTime)
                .AppendValue(candle.QuoteAssetVolume)
                .AppendValue(candle.TradeCount)
                .AppendValue(candle.TakerBuyBaseAssetVolume)
                .AppendValue(candle.TakerBuyQuoteAssetVolume)
                .EndRow();
        }
    }

    private static async Task MergeTempIntoCandlesAsync(
        global::DuckDB.NET.Data.DuckDBConnection connection,
        string tempTableName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Replacement depends on the key constraints declared on the candles table. With such a
        // key, a stored row with the same key is overwritten by the batch row.
        command.CommandText = $"""
INSERT OR REPLACE INTO candles
SELECT *
FROM {tempTableName};
""";

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task<long> CountIntraBatchDuplicateKeysAsync(
        global::DuckDB.NET.Data.DuckDBConnection connection,
        string tempTableName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();

        // Each key that appears n times adds n - 1. For example, a key seen 3 times adds 2.
        // COALESCE turns the NULL that SUM returns when no key repeats into 0.
        command.CommandText = $"""
SELECT COALESCE(SUM(duplicate_count), 0)
FROM (
    SELECT COUNT(*) - 1 AS duplicate_count
    FROM {tempTableName}
    GROUP BY market_type, symbol, interval, open_time
    HAVING COUNT(*) > 1
) x;
""";

        var result = await command.ExecuteScalarAsync(cancellationToken);
        return ConvertToInt64(result);
    }

    private static async Task DeduplicateTempTableAsync(
        global::DuckDB.NET.Data.DuckDBConnection connection,
        string tempTableName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();

        // The lowest rowid per key is kept. In a fresh temp table that is the row appended first,
        // which matches the "keep the first occurrence" warning. The on-disk cleanup keeps the
        // highest rowid instead.
        command.CommandText = $"""
DELETE FROM {tempTableName}
WHERE rowid NOT IN (
    SELECT min(rowid)
    FROM {tempTableName}
    GROUP BY market_type, symbol, interval, open_time
);
""";

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task<long> CountConflictingCandlesAsync(
        global::DuckDB.NET.Data.DuckDBConnection connection,
        string tempTableName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();

        // Rows are matched on the four key columns and counted when any stored value column
        // differs. Under SQL comparison rules, a NULL on either side does not count as a
        // difference.
        command.CommandText = $"""
SELECT COUNT(*)
FROM {tempTableName} t
JOIN candles c
  ON c.market_type = t.market_type
 AND c.symbol = t.symbol
 AND c.interval = t.interval
 AND c.open_time = t.open_time
WHERE c.open <> t.open
   OR c.high <> t.high
   OR c.low <> t.low
   OR c.close <> t.close
   OR c.volume <> t.volume
   OR c.close_time <> t.close_time
   OR c.quote_asset_volume <> t.quote_asset_volume
   OR c.trade_count <> t.trade_count
   OR c.taker_buy_base_asset_volume <> t.taker_buy_base_asset_volume
   OR c.taker_buy_quote_asset_volume <> t.taker_buy_quote_asset_volume;
""";

        var result = await command.ExecuteScalarAsync(cancellationToken);
        return ConvertToInt64(result);
    }

    private static async Task DropTempTableAsync(
        global::DuckDB.NET.Data.DuckDBConnection connection,
        string tempTableName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = $"""
DROP TABLE IF EXISTS {tempTableName};
""";

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private IReadOnlyList<Candle> DeduplicateAndValidateCandles(List<Candle> candles)
    {
        // With zero or one candle there is nothing to compare, so the list is returned unchanged.
        if (candles.Count < 2)
        {
            return candles;
        }

        var deduped = new List<Candle>(candles.Count);
        var conflicts = new List<DateTimeOffset>();

        var current = candles[0];
        deduped.Add(current);

        // Each candle is compared only with the last kept candle. This finds every duplicate only
        // because the query sorted the rows by open_time.
        for (var i = 1; i < candles.Count; i++)
        {
            var next = candles[i];

            if (next.OpenTime == current.OpenTime)
            {
                // Two rows with the same open time are collapsed only when every other field
                // matches. Any difference aborts the whole read.
                if (!HaveSameCandleValues(next, current))
                {
                    throw new InvalidOperationException(
                        $"Conflicting duplicate candles detected for {next.Symbol} at {next.OpenTime:O}. " +
                        "The same open time has candles with different values.");
                }

                // Despite the list's name, it holds identical duplicates that were dropped, one
                // entry per dropped row.
                conflicts.Add(next.OpenTime);
                continue;
            }

            deduped.Add(next);
            current = next;
        }

        if (conflicts.Count > 0)
        {
            // The logged count is the number of distinct open times, not the number of rows
            // dropped. For example, three identical rows at one time add two entries here but
            // report 1. At most five times appear in the sample.
            var distinctConflicts = conflicts.Distinct().ToList();
            var sample = string.Join(", ", distinctConflicts.Take(5).Select(t => t.ToString("O")));

            _logger.LogWarning(
                "Collapsed {Count} duplicate candles on read (sample open times: {Sample}).",
                distinctConflicts.Count,
                sample);
        }

        return deduped;
    }

    private static long ConvertToInt64(object? value)
    {
        // The order of the cases matters: long and int are matched directly before IConvertible.
        // BigInteger has its own case, and the explicit cast throws OverflowException when the
        // value does not fit in a long. Null and DBNull become 0.
        return value switch
        {
            null or DBNull => 0L,
            long longValue => longValue,
            int intValue => intValue,
            System.Numerics.BigInteger bigIntegerValue => (long)bigIntegerValue,
            IConvertible convertible => convertible.ToInt64(System.Globalization.CultureInfo.InvariantCulture),
            _ => long.Parse(value.ToString() ?? "0", System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// OpenTime is left out because the only caller invokes this after checking that the open times
    /// are equal.
    /// </summary>
    private static bool HaveSameCandleValues(Candle left, Candle right)
    {
        return left.Market == right.Market
            && left.Symbol == right.Symbol
            && left.Interval == right.Interval
            && left.Open == right.Open
            && left.High == right.High
            && left.Low == right.Low
            && left.Close == right.Close
            && left.Volume == right.Volume
            && left.CloseTime == right.CloseTime
            && left.QuoteAssetVolume == right.QuoteAssetVolume
            && left.TradeCount == right.TradeCount
            && left.TakerBuyBaseAssetVolume == right.TakerBuyBaseAssetVolume
            && left.TakerBuyQuoteAssetVolume == right.TakerBuyQuoteAssetVolume;
    }

    /// <summary>
    /// The ordinals follow the SELECT list in GetCandlesAsync. Reordering that list requires
    /// changing these indexes.
    /// </summary>
    private static Candle MapCandle(IDataRecord reader)
    {
        return new Candle
        {
            Market = reader.GetString(0),
            Symbol = reader.GetString(1),
            Interval = reader.GetString(2),
            OpenTime = ReadUtcDateTimeOffset(reader, 3),
            Open = reader.GetDecimal(4),
            High = reader.GetDecimal(5),
            Low = reader.GetDecimal(6),
            Close = reader.GetDecimal(7),
            Volume = reader.GetDecimal(8),
            CloseTime = ReadUtcDateTimeOffset(reader, 9),
            QuoteAssetVolume = reader.GetDecimal(10),
            TradeCount = reader.GetInt64(11),
            TakerBuyBaseAssetVolume = reader.GetDecimal(12),
            TakerBuyQuoteAssetVolume = reader.GetDecimal(13)
        };
    }

    private static DateTimeOffset ReadUtcDateTimeOffset(IDataRecord reader, int ordinal)
    {
        // The stored value is labeled UTC without conversion, so the resulting DateTimeOffset has
        // a zero offset.
        return new DateTimeOffset(DateTime.SpecifyKind(reader.GetDateTime(ordinal), DateTimeKind.Utc));
    }
}
