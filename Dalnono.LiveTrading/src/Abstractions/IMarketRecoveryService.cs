/*
 * Runs market recovery for one bot, chosen by id, and returns a result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Dalnono.LiveTrading.Abstractions;

public interface IMarketRecoveryService
{
    Task<MarketRecoveryResult> RecoverAsync(string botId, CancellationToken cancellationToken = default);
}
