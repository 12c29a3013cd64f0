/*
 * Declares a per-bot store of run history records, plus the status strings that name run states. A
 * run is recorded as started from a frozen bot definition and money resolution, then ended by
 * botId and runId as either stopped or aborted. GetAll reads a bot's records synchronously, while
 * writes are asynchronous.
 */
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Money;

namespace Dalnono.Host.LiveTrading;

public interface IRobotRunHistoryStore
{
    IReadOnlyList<RobotRunHistoryRecord> GetAll(string botId);

    ValueTask<RobotRunHistoryRecord> RecordStartedAsync(
        LiveStrategyBotDefinition frozenDefinition,
        RobotMoneyResolution frozenResolution,
        DateTimeOffset startedAt,
        string? runId = null,
        CancellationToken cancellationToken = default);

    ValueTask<RobotRunHistoryRecord> MarkStoppedAsync(
        string botId,
        string runId,
        DateTimeOffset stoppedAt,
        CancellationToken cancellationToken = default);

    ValueTask<RobotRunHistoryRecord> MarkAbortedAsync(
        string botId,
        string runId,
        DateTimeOffset stoppedAt,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// These values are PascalCase, unlike the camelCase credential validation codes.
/// </summary>
public static class RobotRunHistoryStatuses
{
    public const string Running = "Running";
    public const string Stopped = "Stopped";
    public const string Aborted = "Aborted";
}
