/*
 * Streams candles asynchronously from a kline zip file path, given the market type, symbol and
 * interval.
 */
using Dalnono.Domain.Market.Entities;
using System.Collections.Generic;
using System.Threading;

namespace Dalnono.Application.MarketData.Abstractions;

public interface IKlineZipParser
{
    IAsyncEnumerable<Candle> ParseAsync(
        string zipFilePath,
        string marketType,
        string symbol,
        string interval,
        CancellationToken cancellationToken);
}
