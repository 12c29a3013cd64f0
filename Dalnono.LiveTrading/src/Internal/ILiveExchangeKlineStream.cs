/*
 * Exchange kline stream in which each subscription sends candle updates to an async callback.
 * Connection changes raise an event, and a generation number can be read for each subscription
 * key.
 */
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading.Internal;

internal interface ILiveExchangeKlineStream : IAsyncDisposable
{
    string Exchange { get; }
    event Action<LiveKlineStreamConnectionEvent>? ConnectionStateChanged;
    long GetCurrentGeneration(string subscriptionKey);
    ValueTask SubscribeAsync(LiveCandleSubscription subscription, Func<LiveCandleUpdate, ValueTask> onUpdate, CancellationToken cancellationToken);
    ValueTask UnsubscribeAsync(LiveCandleSubscription subscription, CancellationToken cancellationToken);
}
