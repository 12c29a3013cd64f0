/*
 * A live candle feed contract. Callers add or drop streams with SubscribeAsync and
 * UnsubscribeAsync, read updates as an async stream from ListenAsync, and watch connection changes
 * through ConnectionStateChanged.
 */
namespace Dalnono.LiveTrading.Abstractions;

public interface ILiveCandleFeed
{
    event System.Action<LiveKlineStreamConnectionEvent>? ConnectionStateChanged;

    System.Collections.Generic.IAsyncEnumerable<LiveCandleUpdate> ListenAsync(System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.ValueTask SubscribeAsync(LiveCandleSubscription subscription, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.ValueTask UnsubscribeAsync(LiveCandleSubscription subscription, System.Threading.CancellationToken cancellationToken = default);
}
