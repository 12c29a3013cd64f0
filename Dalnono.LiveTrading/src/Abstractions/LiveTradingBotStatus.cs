/*
 * Immutable value-compared snapshot of a bot's registration, subscription count and state.
 */
namespace Dalnono.LiveTrading.Abstractions;

public sealed record LiveTradingBotStatus(
    string BotId,
    bool IsRegistered,
    int SubscriptionCount,
    LiveBotState State);
