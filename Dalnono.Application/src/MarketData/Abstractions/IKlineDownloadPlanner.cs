/*
 * Plans kline download segments for a historical data request. One method lists the segments still
 * missing, and the other lists daily segments within a given month. Both are asynchronous and
 * cancellable.
 */
using Dalnono.Application.MarketData.Contracts;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnono.Application.MarketData.Abstractions;

public interface IKlineDownloadPlanner
{
    Task<IReadOnlyList<KlineDownloadSegment>> PlanMissingSegmentsAsync(
        HistoricalDataRequest request,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<KlineDownloadSegment>> PlanDailySegmentsForMonthAsync(
        HistoricalDataRequest request,
        DateTime month,
        CancellationToken cancellationToken);
}
