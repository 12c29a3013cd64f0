/*
 * Two tests on the market-data pipeline. The first writes a ten-row kline CSV into a zip in a
 * temporary folder, parses it, and upserts it twice into a freshly initialised DuckDB file. It
 * then checks that the rows, their fields, the coverage metadata and the range coverage come back
 * as a single copy. The second gives the downloader an HTTP body that fails after 1000 bytes and
 * checks that no archive is left at the cached-file path. The private stream, handler and client
 * factory exist only to supply that failing response.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using Dalnono.Application.MarketData.Contracts;
using Dalnono.Infrastructure.Database;
using Dalnono.Infrastructure.MarketData.Binance;
using Dalnono.Infrastructure.MarketData.Parsing;
using Dalnono.Infrastructure.MarketData.Persistence;
using Dalnono.Infrastructure.RuntimePaths;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Dalnono.Tests;

/// <summary>A Binance kline archive imported into a DuckDB file and read back with its coverage.</summary>
public class BinanceArchiveImportTests
{
    [Fact]
    public async Task Archive_rows_are_stored_once_and_cover_their_range()
    {
        // Each run gets its own temporary folder for the zip and the database, and the finally
        // block removes it whatever the outcome.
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
                    // Every price field equals 100 + i and the trade count column is 7. The close
                    // time is one millisecond before the next minute opens.
                    writer.WriteLine($"{open.ToUnixTimeMilliseconds()},{price},{price},{price},{price},2.5,{open.AddMinutes(1).AddMilliseconds(-1).ToUnixTimeMilliseconds()},250,7,1.2,120,0");
                }
            }

            var dbPath = Path.Combine(folder, "marketdata.duckdb");
            // The schema is created before the factory and the repository open the file.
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

            // Ten rows after two passes, not twenty, shows that the upsert replaced rows. The last
            // close is 100 + 9.
            Assert.Equal(10, candles.Count);
            Assert.Equal(109m, candles[^1].Close);
            Assert.Equal(7, candles[0].TradeCount);
            Assert.Equal(10, metadata.Count);
            Assert.Equal(day, metadata.FirstOpenTime);
            // The last row opens at minute 9 and closes one millisecond before minute 10.
            Assert.Equal(day.AddMinutes(10).AddMilliseconds(-1), metadata.LastCloseTime);
            Assert.True(await coverage.HasCoverageAsync("spot", "BTCUSDT", "1m", day, day.AddMinutes(10).AddMilliseconds(-1), CancellationToken.None));
            // Moving the end to minute 11 asks for a minute that no stored candle covers, so
            // coverage is false.
            Assert.False(await coverage.HasCoverageAsync("spot", "BTCUSDT", "1m", day, day.AddMinutes(11), CancellationToken.None));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task A_download_cut_off_midway_leaves_no_archive_to_be_taken_as_cached()
    {
        var folder = Path.Combine(Path.GetTempPath(), "dalnono-download-" + Guid.NewGuid().ToString("N"));
        var paths = new DalnonoRuntimePaths(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Dalnono:Paths:MarketDataRoot"] = folder })
            .Build());
        // Every request the downloader sends gets a 200 whose body yields 1000 bytes and then
        // throws.
        var downloader = new BinanceKlineDownloader(
            new HandlerFactory(new StreamHandler(() => new FailingStream(1000))),
            NullLogger<BinanceKlineDownloader>.Instance,
            paths);
        var segment = new KlineDownloadSegment
        {
            MarketType = "spot",
            Symbol = "BTCUSDT",
            Interval = "1m",
            SourceType = "daily",
            FileName = "BTCUSDT-1m-2024-01-01.zip",
            Url = "http://127.0.0.1/BTCUSDT-1m-2024-01-01.zip"
        };
        try
        {
            // ThrowsAnyAsync accepts an IOException or any subclass of it that comes out of the
            // download.
            await Assert.ThrowsAnyAsync<IOException>(() => downloader.DownloadAsync(segment, CancellationToken.None));

            // This is where the archive would sit, under root, market, symbol, interval, source
            // and file name. Its absence means the cut-off bytes cannot later pass for a finished
            // download.
            Assert.False(File.Exists(Path.Combine(paths.BinanceDataRoot, "spot", "BTCUSDT", "1m", "daily", segment.FileName)));
        }
        finally
        {
            // The folder is deleted only when the configured root resolved to the temporary
            // folder, so a root taken from anywhere else is never removed.
            if (Directory.Exists(paths.MarketDataRoot) && paths.MarketDataRoot == Path.GetFullPath(folder))
            {
                Directory.Delete(folder, true);
            }
        }
    }

    private sealed class FailingStream(int bytesBeforeFailure) : Stream
    {
        /// <summary>
        /// Counts the bytes still to hand out. Each Read reports at most this many and never writes
        /// into the buffer, so the caller gets whatever the buffer already held.
        /// </summary>
        private int _left = bytesBeforeFailure;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Once the allowance is spent, every further read throws, as a dropped connection
            // would.
            if (_left <= 0) throw new IOException("connection reset");
            var n = Math.Min(count, _left);
            _left -= n;
            return n;
        }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    private sealed class StreamHandler(Func<Stream> body) : HttpMessageHandler
    {
        /// <summary>
        /// Each request gets a new body stream, so a second request would also fail after 1000
        /// bytes.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(body()) });
    }

    private sealed class HandlerFactory(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// disposeHandler: false keeps the shared handler alive when a client made here is
        /// disposed.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }
}
