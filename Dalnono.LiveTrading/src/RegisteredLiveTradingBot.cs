using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading;

/// <summary>
/// A bot held by <see cref="LiveTradingRuntime"/> with the keys of the feeds it listens to, so a
/// candle update is routed only to the bots subscribed to its key.
/// </summary>
internal sealed class RegisteredLiveTradingBot
{
    public required ILiveTradingBot Bot { get; init; }
    public required HashSet<string> SubscriptionKeys { get; init; }
}
