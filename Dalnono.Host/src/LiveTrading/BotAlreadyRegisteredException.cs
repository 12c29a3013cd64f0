/*
 * Exception for a duplicate bot registration that keeps the conflicting bot id in BotId.
 */
namespace Dalnono.Host.LiveTrading;

public sealed class BotAlreadyRegisteredException : InvalidOperationException
{
    public BotAlreadyRegisteredException(string botId)
        : base($"Bot '{botId}' is already registered.")
    {
        BotId = botId;
    }

    public string BotId { get; }
}
