/*
 * Downloads one kline segment asynchronously and returns a string when it is done.
 */
using Dalnono.Application.MarketData.Contracts;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnono.Application.MarketData.Abstractions;

public interface IKlineDownloader
{
    Task<string> DownloadAsync(KlineDownloadSegment segment, CancellationToken cancellationToken);
}
