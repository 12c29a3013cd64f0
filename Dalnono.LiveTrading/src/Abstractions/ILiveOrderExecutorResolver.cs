/*
 * Returns the order executor for a given execution mode string.
 */
namespace Dalnono.LiveTrading.Abstractions;

public interface ILiveOrderExecutorResolver
{
    ILiveOrderExecutor Resolve(string executionMode);
}
