/*
 * Checks whether adding one bot to the running strategy bots would exceed the current account's
 * membership limits on bot count and on distinct exchange count. ValidateAsync gets the effective
 * authorization and resolves both limits from its membership. It then takes a fresh snapshot of
 * running bots and builds a projected list in which the candidate either replaces the entry with
 * the same Id or is appended. The bot limit is checked before the exchange limit. Each result
 * carries the tier, plan name and member flag, the pre-change counts and limits, and the projected
 * figure that broke a limit.
 */
using Dalnono.Host.Cloud.Abstractions;
using Dalnono.Host.LiveTrading;

namespace Dalnono.Host.Features;

/// <summary>
/// 校验「一键启动 / 启动单个对赌机器人」后，策略进程数与交易所数是否超过当前账号权益。
/// </summary>
public sealed class LiveBotQuotaValidator
{
    /// <summary>
    /// Invoked on every validation, so each check sees the current running set rather than one
    /// captured at construction.
    /// </summary>
    private readonly Func<IReadOnlyList<RunningBotSummary>> _runningSnapshotProvider;
    private readonly ICloudAuthorizationService _cloudAuthorizationService;

    /// <summary>
    /// Wraps the bot manager so that each validation reads GetRunningBotSummaries anew.
    /// </summary>
    public LiveBotQuotaValidator(
        LiveStrategyBotManager botManager,
        ICloudAuthorizationService cloudAuthorizationService)
        : this(() => botManager.GetRunningBotSummaries(), cloudAuthorizationService)
    {
    }

    /// <summary><paramref name="runningSnapshotProvider"/> 返回当前所有在管机器人的快照。</summary>
    public LiveBotQuotaValidator(
        Func<IReadOnlyList<RunningBotSummary>> runningSnapshotProvider,
        ICloudAuthorizationService cloudAuthorizationService)
    {
        _runningSnapshotProvider = runningSnapshotProvider ?? throw new ArgumentNullException(nameof(runningSnapshotProvider));
        _cloudAuthorizationService = cloudAuthorizationService ?? throw new ArgumentNullException(nameof(cloudAuthorizationService));
    }

    /// <param name="candidateBotId">本次要加入执行集合的机器人 Id；若已在快照中，则按列表中的一条参与统计。</param>
    public async Task<LiveBotQuotaValidationResult> ValidateAsync(
        string candidateBotId,
        string candidateExchange,
        string candidateExecutionMode,
        CancellationToken cancellationToken = default)
    {
        // A blank or whitespace Id is rejected before any authorization lookup is made.
        if (string.IsNullOrWhiteSpace(candidateBotId))
        {
            throw new ArgumentException("candidateBotId must be non-empty.", nameof(candidateBotId));
        }

        var authorization = await _cloudAuthorizationService.GetEffectiveAuthorizationAsync(cancellationToken);
        var membership = authorization.Membership;

        var maxBots = FeatureAccessHelpers.ResolveMaxBots(membership);
        var maxExchanges = FeatureAccessHelpers.ResolveMaxExchanges(membership);

        var running = _runningSnapshotProvider.Invoke();

        var candidateTrim = candidateBotId.Trim();
        var norm = NormalizeExchangeKey(candidateExchange);
        // A null mode becomes the empty string; otherwise it is trimmed and lowercased, like the
        // exchange key.
        var mode = candidateExecutionMode?.Trim().ToLowerInvariant() ?? string.Empty;

        var merged = new List<RunningBotSummary>(running.Count + 1);
        var dupFound = false;

        // Ids are matched ignoring case against the trimmed candidate, so "Bot1" in the snapshot
        // and " bot1 " as the candidate count as one bot. The matching row is replaced with the
        // candidate's exchange and mode, so a bot moving to another exchange is judged on its new
        // exchange.
        foreach (var row in running)
        {
            if (string.Equals(row.BotId, candidateTrim, StringComparison.OrdinalIgnoreCase))
            {
                merged.Add(new RunningBotSummary(candidateTrim, norm, mode));
                dupFound = true;
                continue;
            }

            merged.Add(row);
        }

        // A new Id adds one bot. For example, with 2 bots running and the candidate not among
        // them, the projected count is 3, which fails a limit of 2.
        if (!dupFound)
        {
            merged.Add(new RunningBotSummary(candidateTrim, norm, mode));
        }

        var projectedBotCount = merged.Count;
        var baselineBotCount = running.Count;

        // When both limits would be exceeded, only the bot overflow is reported, because this
        // returns before exchanges are checked. The exchange list passed here comes from the
        // snapshot, not the projection.
        if (projectedBotCount > maxBots)
        {
            return LiveBotQuotaValidationResult.BotsExceeded(
                membership.Tier ?? string.Empty,
                membership.PlanName ?? string.Empty,
                membership.IsMember,
                baselineBotCount,
                maxBots,
                projectedBotCount,
                CollectDistinctExchanges(running),
                maxExchanges);
        }

        // Example: A runs on binance and B on okx, and the candidate is A on "Bybit ". The
        // projection is {bybit, okx} (2 exchanges), while the baseline is {binance, okx}.
        var projectedExchangeList = CollectDistinctExchanges(merged);
        var baselineExchangeList = CollectDistinctExchanges(running);

        if (projectedExchangeList.Count > maxExchanges)
        {
            return LiveBotQuotaValidationResult.ExchangesExceeded(
                membership.Tier ?? string.Empty,
                membership.PlanName ?? string.Empty,
                membership.IsMember,
                baselineBotCount,
                maxBots,
                baselineExchangeList,
                maxExchanges,
                projectedExchangeList);
        }

        return LiveBotQuotaValidationResult.Ok(
            membership.Tier ?? string.Empty,
            membership.PlanName ?? string.Empty,
            membership.IsMember,
            baselineBotCount,
            maxBots,
            baselineExchangeList,
            maxExchanges);
    }

    /// <summary>
    /// Returns distinct non-blank exchange names, compared and sorted ignoring case. When names
    /// differ only in case, the first one seen is kept.
    /// </summary>
    private static IReadOnlyList<string> CollectDistinctExchanges(IReadOnlyList<RunningBotSummary> bots)
    {
        if (bots.Count == 0)
        {
            return Array.Empty<string>();
        }

        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in bots)
        {
            if (!string.IsNullOrWhiteSpace(row.Exchange))
            {
                set.Add(row.Exchange);
            }
        }

        return set.ToArray();
    }

    /// <summary>
    /// Blank or null input becomes the empty string, which CollectDistinctExchanges skips. A
    /// candidate with no exchange therefore adds to the bot count but not to the exchange count.
    /// </summary>
    private static string NormalizeExchangeKey(string exchange)
    {
        if (string.IsNullOrWhiteSpace(exchange))
        {
            return string.Empty;
        }

        return exchange.Trim().ToLowerInvariant();
    }
}
