/*
 * Requests the latest kline for one subscription and returns only a task.
 */
using System.Threading;
using System.Threading.Tasks;
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading.Internal;

internal interface IMarketKlineSnapshotProbe
{
    Task ProbeLatestAsync(LiveCandleSubscription subscription, CancellationToken cancellationToken);
}
