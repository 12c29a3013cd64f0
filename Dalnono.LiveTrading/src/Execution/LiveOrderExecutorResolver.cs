/*
 * Picks the live order executor for an execution mode name. Every injected executor is indexed
 * once by its ExecutionMode, and requests are matched ignoring case after trimming.
 */
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading.Execution;

internal sealed class LiveOrderExecutorResolver : ILiveOrderExecutorResolver
{
    private readonly IReadOnlyDictionary<string, ILiveOrderExecutor> _executors;

    public LiveOrderExecutorResolver(IEnumerable<ILiveOrderExecutor> executors)
    {
        // Two executors whose modes differ only in letter case get the same key here, and
        // ToDictionary throws ArgumentException during construction.
        _executors = executors.ToDictionary(
            item => item.ExecutionMode,
            StringComparer.OrdinalIgnoreCase);
    }

    public ILiveOrderExecutor Resolve(string executionMode)
    {
        if (string.IsNullOrWhiteSpace(executionMode))
        {
            throw new ArgumentException("ExecutionMode is required.", nameof(executionMode));
        }

        if (_executors.TryGetValue(executionMode.Trim(), out var executor))
        {
            return executor;
        }

        throw new NotSupportedException($"Unsupported live execution mode '{executionMode}'.");
    }
}
