using Dalnono.Domain.Market.Repositories;
using Dalnono.Infrastructure.Database;
using DuckDB.NET.Data;

namespace Dalnono.Infrastructure.MarketData.Persistence;

/// <summary>
/// Answers coverage from the stored candles themselves, not from recorded requests: the
/// preparer records coverage before it checks it, so a recorded request range would always look
/// covered even when its download failed. data_coverage keeps the ranges that were found stored.
/// </summary>
public sealed class DataCoverageRepository : IDataCoverageRepository
{
    private readonly DuckDbConnectionFactory _connectionFactory;
    private readonly ICandleRepository _candles;

    public DataCoverageRepository(DuckDbConnectionFactory connectionFactory, ICandleRepository candles)
    {
        _connectionFactory = connectionFactory;
        _candles = candles;
    }

    /// <summary>
    /// Covered when the first stored candle opens at or before start and the last one closes at or
    /// after end, the same test the backtest coverage calculator applies.
    /// </summary>
    public async Task<bool> HasCoverageAsync(
        string marketType,
        string symbol,
        string interval,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken cancellationToken)
    {
        var stored = await GetStoredRangeAsync(marketType, symbol, interval, cancellationToken);
        return stored is not null
            && stored.Value.FirstOpen <= start.UtcDateTime
            && stored.Value.LastClose >= end.UtcDateTime;
    }

    /// <summary>
    /// Records the part of [start, end] that the stored candles span; nothing is recorded when no
    /// part of it is stored. Recording the same range again replaces its row.
    /// </summary>
    public async Task UpdateCoverageAsync(
        string marketType,
        string symbol,
        string interval,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken cancellationToken)
    {
        var stored = await GetStoredRangeAsync(marketType, symbol, interval, cancellationToken);
        if (stored is null)
        {
            return;
        }

        var coveredStart = stored.Value.FirstOpen > start.UtcDateTime ? stored.Value.FirstOpen : start.UtcDateTime;
        var coveredEnd = stored.Value.LastClose < end.UtcDateTime ? stored.Value.LastClose : end.UtcDateTime;
        if (coveredStart > coveredEnd)
        {
            return;
        }

        await using var connection = _connectionFactory.Create();
        connection.Open();
        await using var transaction = connection.BeginTransaction();

        try
        {
            await using (var delete = connection.CreateCommand())
            {
                delete.CommandText = """
DELETE FROM data_coverage
WHERE market_type = $marketType
  AND symbol = $symbol
  AND interval = $interval
  AND start_time = $start
  AND end_time = $end;
""";
                AddRangeParameters(delete, marketType, symbol, interval, coveredStart, coveredEnd);
                await delete.ExecuteNonQueryAsync(cancellationToken);
            }

            await using (var insert = connection.CreateCommand())
            {
                insert.CommandText = """
INSERT INTO data_coverage (market_type, symbol, interval, start_time, end_time, updated_at)
VALUES ($marketType, $symbol, $interval, $start, $end, $updatedAt);
""";
                AddRangeParameters(insert, marketType, symbol, interval, coveredStart, coveredEnd);
                insert.Parameters.Add(new DuckDBParameter("updatedAt", DateTime.UtcNow));
                await insert.ExecuteNonQueryAsync(cancellationToken);
            }

            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>The first stored open and last stored close, from the candle repository's metadata.</summary>
    private async Task<(DateTime FirstOpen, DateTime LastClose)?> GetStoredRangeAsync(
        string marketType,
        string symbol,
        string interval,
        CancellationToken cancellationToken)
    {
        var metadata = await _candles.GetCoverageMetadataAsync(marketType, symbol, interval, cancellationToken);
        return metadata.FirstOpenTime is { } first && metadata.LastCloseTime is { } last
            ? (first.UtcDateTime, last.UtcDateTime)
            : null;
    }

    private static void AddRangeParameters(
        DuckDBCommand command,
        string marketType,
        string symbol,
        string interval,
        DateTime start,
        DateTime end)
    {
        command.Parameters.Add(new DuckDBParameter("marketType", marketType));
        command.Parameters.Add(new DuckDBParameter("symbol", symbol));
        command.Parameters.Add(new DuckDBParameter("interval", interval));
        command.Parameters.Add(new DuckDBParameter("start", start));
        command.Parameters.Add(new DuckDBParameter("end", end));
    }
}
