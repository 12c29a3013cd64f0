using Dalnono.Application.MarketData.Abstractions;
using Dalnono.Application.MarketData.Contracts;
using Dalnono.Infrastructure.RuntimePaths;
using Microsoft.Extensions.Logging;
using System.IO;

namespace Dalnono.Infrastructure.MarketData.Binance;

/// <summary>
/// Caches archives on disk under base/market/symbol/interval/source; an existing file is returned
/// without downloading, and at most four downloads run at once across all callers of this instance.
/// </summary>
public sealed class BinanceKlineDownloader : IKlineDownloader
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<BinanceKlineDownloader> _logger;
    private readonly string _basePath;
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
            // Checked again after acquiring the slot because another call for the same segment may
            // have finished the file while this one waited.
            if (File.Exists(localPath))
            {
                return localPath;
            }

            using var client = _httpClientFactory.CreateClient("Polly");

            // Headers-only read streams the body straight to disk instead of buffering the whole
            // archive in memory.
            using var response = await client.GetAsync(
                segment.Url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            response.EnsureSuccessStatusCode();

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            // FileMode.Create overwrites the file, and the file is created before copying, so a
            // failed copy leaves a partial file that the existence checks return as cached.
            await using var target = new FileStream(
                localPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                16 * 1024,
                true);

            await source.CopyToAsync(target, cancellationToken);

            _logger.LogInformation("Downloaded kline zip: {File}", localPath);

            return localPath;
        }
        finally
        {
            _semaphore.Release();
        }
    }
}
