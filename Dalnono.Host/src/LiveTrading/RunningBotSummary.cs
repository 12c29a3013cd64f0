namespace Dalnono.Host.LiveTrading;

/// <summary>
/// Lightweight projection of a running live-trading bot, carrying only the fields the host renders.
/// </summary>
public sealed record RunningBotSummary(string BotId, string Exchange, string ExecutionMode);
