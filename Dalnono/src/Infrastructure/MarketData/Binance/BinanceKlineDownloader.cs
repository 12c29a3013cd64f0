/*
 * Downloads the archive for a kline segment into a folder tree under the Binance data root, split
 * by market type, symbol, interval and source type, and returns its local path. A file that
 * already exists is returned without any request. Otherwise the call waits for one of four
 * download slots and checks for the file again. It then streams the response into a uniquely named
 * temporary file and moves that file into place.
 */
using Dalnono.Application.MarketData.Abstractions;
using Dalnono.Application.MarketData.Contracts;
using Dalnono.Infrastructure.RuntimePaths;
using Microsoft.Extensions.Logging;
using System.IO;

namespace Dalnono.Infrastructure.MarketData.Binance;

public sealed class BinanceKlineDownloader : IKlineDownloader
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<BinanceKlineDownloader> _logger;
    private readonly string _basePath;
    /// <summary>
    /// Shared by every call on this instance, so at most four downloads run at once and the rest
    /// wait in WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(4, 4);

    public BinanceKlineDownloader(
        IHttpClientFactory httpClientFactory,
        ILogger<BinanceKlineDownloader> logger,
        DalnonoRuntimePaths runtimePaths)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _basePath = runtimePaths.BinanceDataRoot;
    }

    public async Task<string> DownloadAsync(
        KlineDownloadSegment segment,
        CancellationToken cancellationToken)
    {
        var folder = Path.Combine(
            _basePath,
            segment.MarketType,
            segment.Symbol,
            segment.Interval,
            segment.SourceType);

        Directory.CreateDirectory(folder);

        var localPath = Path.Combine(folder, segment.FileName);

        if (File.Exists(localPath))
        {
            return localPath;
        }

        await _semaphore.WaitAsync(cancellationToken);

        try
        {
            // Another call may have finished the same file while this one was waiting for a slot.
            if (File.Exists(localPath))
            {
                return localPath;
            }

            using var client = _httpClientFactory.CreateClient("Polly");

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // rather than buffered in memory first.
            using var response = await client.GetAsync(
                segment.Url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            // A non-success status throws here, before any temporary file exists, and the finally
            // block still frees the slot.
            response.EnsureSuccessStatusCode();

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            // The archive is written to a file of its own and moved into place only once complete,
            // so the existence checks never return a partial file.
            var tempPath = localPath + "." + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                await using (var target = new FileStream(
                    tempPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    16 * 1024,
                    true))
                {
                    await source.CopyToAsync(target, cancellationToken);
                }

                // File.Move without overwrite throws IOException if the destination already
                // exists, which the filter below relies on.
                File.Move(tempPath, localPath);
            }
            catch (IOException) when (File.Exists(localPath))
            {
                // Another call for the same segment put its complete file in place first.
                File.Delete(tempPath);
            }
            catch
            {
                // Any other failure, including cancellation during the copy, removes the partial
                // temporary file before rethrowing.
                File.Delete(tempPath);
                throw;
            }

            _logger.LogInformation("Downloaded kline zip: {File}", localPath);

            return localPath;
        }
        finally
        {
            // If WaitAsync itself is cancelled it throws before the try block, so no slot is
            // released that was never taken.
            _semaphore.Release();
        }
    }
}
