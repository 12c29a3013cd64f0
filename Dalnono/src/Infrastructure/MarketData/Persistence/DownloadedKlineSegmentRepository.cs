/*
 * Keeps a per-segment download and import record in the DuckDB table downloaded_kline_segments and
 * answers whether a segment has been imported. SaveAsync writes one row and ExistsImportedAsync
 * reads the same key columns back. Each call opens its own connection from the factory, runs a
 * single command and disposes both, so the class holds no state between calls.
 */
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Market.Repositories;
using Dalnono.Infrastructure.Database;
using DuckDB.NET.Data;

namespace Dalnono.Infrastructure.MarketData.Persistence;

/// <summary>
/// Remembers which archive files were downloaded and imported, so the planner does not fetch a
/// segment twice. One row per market, symbol, interval and segment key (the unique index of
/// migration 2), so saving a segment again replaces its row.
/// </summary>
public sealed class DownloadedKlineSegmentRepository : IDownloadedKlineSegmentRepository
{
    private readonly DuckDbConnectionFactory _connectionFactory;

    public DownloadedKlineSegmentRepository(DuckDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task SaveAsync(DownloadedKlineSegment segment, CancellationToken cancellationToken)
    {
        // A null segment fails here, before any connection is opened.
        ArgumentNullException.ThrowIfNull(segment);

        // The connection lives only for this call; nothing is kept open or shared.
        await using var connection = _connectionFactory.Create();
        connection.Open();

        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT OR REPLACE INTO downloaded_kline_segments
    (market_type, symbol, interval, source_type, segment_key, file_name, url, downloaded, imported, downloaded_at, imported_at)
VALUES
    ($marketType, $symbol, $interval, $sourceType, $segmentKey, $fileName, $url, $downloaded, $imported, $downloadedAt, $importedAt);
""";

        command.Parameters.Add(new DuckDBParameter("marketType", segment.MarketType));
        command.Parameters.Add(new DuckDBParameter("symbol", segment.Symbol));
        command.Parameters.Add(new DuckDBParameter("interval", segment.Interval));
        command.Parameters.Add(new DuckDBParameter("sourceType", segment.SourceType));
        command.Parameters.Add(new DuckDBParameter("segmentKey", segment.SegmentKey));
        command.Parameters.Add(new DuckDBParameter("fileName", segment.FileName));
        command.Parameters.Add(new DuckDBParameter("url", segment.Url));
        command.Parameters.Add(new DuckDBParameter("downloaded", segment.Downloaded));
        command.Parameters.Add(new DuckDBParameter("imported", segment.Imported));
        // Times are stored as UTC, the same way the candle repository stores its timestamps.
        command.Parameters.Add(new DuckDBParameter("downloadedAt", ToUtc(segment.DownloadedAt)));
        // An import time that has no value is stored as SQL NULL, as for a segment that was
        // downloaded but not yet imported.
        command.Parameters.Add(new DuckDBParameter("importedAt", ToUtc(segment.ImportedAt)));

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// True only when a matching row has imported set; a row saved with Downloaded true and
    /// Imported false answers false, so that segment is not treated as done.
    /// </summary>
    public async Task<bool> ExistsImportedAsync(
        string marketType,
        string symbol,
        string interval,
        string segmentKey,
        CancellationToken cancellationToken)
    {
        await using var connection = _connectionFactory.Create();
        connection.Open();

        await using var command = connection.CreateCommand();
        // A NULL imported value fails the WHERE test, so such a row counts as not imported.
        command.CommandText = """
SELECT COUNT(*)
FROM downloaded_kline_segments
WHERE market_type = $marketType
  AND symbol = $symbol
  AND interval = $interval
  AND segment_key = $segmentKey
  AND imported;
""";

        command.Parameters.Add(new DuckDBParameter("marketType", marketType));
        command.Parameters.Add(new DuckDBParameter("symbol", symbol));
        command.Parameters.Add(new DuckDBParameter("interval", interval));
        command.Parameters.Add(new DuckDBParameter("segmentKey", segmentKey));

        var count = await command.ExecuteScalarAsync(cancellationToken);
        // The result is compared with zero rather than one, and Convert.ToInt64 accepts whichever
        // integer type the provider boxes the count in.
        return Convert.ToInt64(count) > 0;
    }

    /// <summary>
    /// A Utc value is kept as it is, while Local and Unspecified values are read as local time; on
    /// a UTC+9 machine, 09:00 becomes 00:00 UTC.
    /// </summary>
    private static object ToUtc(DateTime? value)
        => value.HasValue ? value.Value.ToUniversalTime() : DBNull.Value;
}
