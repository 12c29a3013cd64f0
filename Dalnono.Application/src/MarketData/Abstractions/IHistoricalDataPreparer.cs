/*
 * Prepares historical market data for a request asynchronously. It can report progress through an
 * optional callback that takes two integers and a string.
 */
using Dalnono.Application.MarketData.Contracts;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnono.Application.MarketData.Abstractions;

public interface IHistoricalDataPreparer
{
    Task PrepareAsync(
        HistoricalDataRequest request,
        Action<int, int, string>? onProgress,
        CancellationToken cancellationToken);
}
