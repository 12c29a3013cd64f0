using System.Globalization;
using System.IO.Compression;
using Dalnono.Infrastructure.Database;
using Dalnono.Infrastructure.MarketData.Parsing;
using Dalnono.Infrastructure.MarketData.Persistence;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Dalnono.Tests;

/// <summary>A Binance kline archive imported into a DuckDB file and read back with its coverage.</summary>
public class BinanceArchiveImportTests
{
    [Fact]
    public async Task Archive_rows_are_stored_once_and_cover_their_range()
    {
        var folder = Path.Combine(Path.GetTempPath(), "dalnono-archive-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // Recent times, since start-up pruning drops candles older than a year.
            var day = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(-2), TimeSpan.Zero);
            var zipPath = Path.Combine(folder, "BTCUSDT-1m-test.zip");
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                var entry = zip.CreateEntry("BTCUSDT-1m-test.csv");
                using var writer = new StreamWriter(entry.Open());
                writer.WriteLine("open_time,open,high,low,close,volume,close_time,quote_volume,count,taker_buy_volume,taker_buy_quote_volume,ignore");
                for (var i = 0; i < 10; i++)
                {
                    var open = day.AddMinutes(i);
                    var price = (100m + i).ToString(CultureInfo.InvariantCulture);
                    writer.WriteLine($"{open.ToUnixTimeMilliseconds()},{price},{price},{price},{price},2.5,{open.AddMinutes(1).AddMilliseconds(-1).ToUnixTimeMilliseconds()},250,7,1.2,120,0");
                }
            }

            var dbPath = Path.Combine(folder, "marketdata.duckdb");
            await new DuckDbInitializer(dbPath, NullLogger<DuckDbInitializer>.Instance).InitializeAsync();
            var factory = new DuckDbConnectionFactory(dbPath);
            var repository = new DuckDbCandleRepository(factory, NullLogger<DuckDbCandleRepository>.Instance);
            var parser = new BinanceKlineZipParser();

            // Imported twice: the second upsert replaces rows instead of adding them.
            for (var pass = 0; pass < 2; pass++)
            {
                await repository.UpsertAsync(
                    parser.ParseAsync(zipPath, "spot", "BTCUSDT", "1m", CancellationToken.None),
                    CancellationToken.None);
            }

            var candles = await repository.GetCandlesAsync("spot", "BTCUSDT", "1m", day, day.AddMinutes(10), CancellationToken.None);
            var metadata = await repository.GetCoverageMetadataAsync("spot", "BTCUSDT", "1m", CancellationToken.None);
            var coverage = new DataCoverageRepository(factory, repository);

            Assert.Equal(10, candles.Count);
            Assert.Equal(109m, candles[^1].Close);
            Assert.Equal(7, candles[0].TradeCount);
            Assert.Equal(10, metadata.Count);
            Assert.Equal(day, metadata.FirstOpenTime);
            Assert.Equal(day.AddMinutes(10).AddMilliseconds(-1), metadata.LastCloseTime);
            Assert.True(await coverage.HasCoverageAsync("spot", "BTCUSDT", "1m", day, day.AddMinutes(10).AddMilliseconds(-1), CancellationToken.None));
            Assert.False(await coverage.HasCoverageAsync("spot", "BTCUSDT", "1m", day, day.AddMinutes(11), CancellationToken.None));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
