/*
 * Runs as a hosted background service that reads each update from the live candle feed until
 * shutdown. It stores each update as the latest snapshot for its market, then writes a debug log
 * line.
 */
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.Host.LiveTrading;

public sealed class LiveCandleMonitor : BackgroundService
{
    private readonly ILiveCandleFeed _feed;
    private readonly LiveCandleSnapshotStore _snapshotStore;
    private readonly ILogger<LiveCandleMonitor> _logger;

    public LiveCandleMonitor(
        ILiveCandleFeed feed,
        LiveCandleSnapshotStore snapshotStore,
        ILogger<LiveCandleMonitor> logger)
    {
        _feed = feed;
        _snapshotStore = snapshotStore;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The loop ends when the feed's sequence completes or the stopping token cancels it; an
        // exception from the feed propagates out of ExecuteAsync.
        await foreach (var update in _feed.ListenAsync(stoppingToken))
        {
            _snapshotStore.Set(update);

            _logger.LogDebug(
                "Live candle update. Exchange={Exchange}, MarketType={MarketType}, Symbol={Symbol}, Timeframe={Timeframe}, Close={Close}, Closed={IsClosed}",
                update.Exchange,
                update.MarketType,
                update.Symbol,
                update.Timeframe,
                update.Close,
                update.IsClosed);
        }
    }
}
