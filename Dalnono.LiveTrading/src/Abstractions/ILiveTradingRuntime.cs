/*
 * Registry of live bots. Bots are added with RegisterBotAsync and removed by id with
 * UnregisterBotAsync. It lists them either as status records or as the bot objects.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnono.LiveTrading.Abstractions;

public interface ILiveTradingRuntime
{
    IReadOnlyCollection<LiveTradingBotStatus> GetBots();
    IReadOnlyCollection<ILiveTradingBot> GetRegisteredBots();
    ValueTask RegisterBotAsync(ILiveTradingBot bot, CancellationToken cancellationToken = default);
    ValueTask UnregisterBotAsync(string botId, CancellationToken cancellationToken = default);
}
