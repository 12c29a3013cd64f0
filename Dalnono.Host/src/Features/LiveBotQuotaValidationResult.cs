/*
 * Holds the outcome of checking a live-bot launch against plan limits: an allowed flag, plan
 * identity, membership, current and maximum bot counts, and current and maximum exchanges. Three
 * factory methods build a success with no error, a bot-count failure or an exchange-count failure,
 * and each failure carries a fixed error code and an English message.
 */
namespace Dalnono.Host.Features;

/// <summary>
/// Results from Ok have Allowed true with ErrorCode and ErrorMessage null, while both failure
/// factories set Allowed false with both of them filled.
/// </summary>
public sealed record LiveBotQuotaValidationResult(
    bool Allowed,
    LiveBotQuotaFailureKind FailureKind,
    string PlanTier,
    string PlanName,
    bool IsMember,
    int CurrentBotCount,
    int MaxBotCount,
    IReadOnlyList<string> CurrentExchanges,
    int MaxExchanges,
    string? ErrorCode,
    string? ErrorMessage)
{
    public static LiveBotQuotaValidationResult Ok(
        string planTier,
        string planName,
        bool isMember,
        int currentCount,
        int maxCount,
        IReadOnlyList<string> currentExchanges,
        int maxExchanges) =>
        new(
            true,
            LiveBotQuotaFailureKind.None,
            planTier,
            planName,
            isMember,
            currentCount,
            maxCount,
            currentExchanges,
            maxExchanges,
            null,
            null);

    /// <summary>
    /// attemptedCount only selects the message: with max 3 and attempted 4, the text names the new
    /// total of 4, while an attempt at or below the max gives the shorter limit-only text.
    /// </summary>
    public static LiveBotQuotaValidationResult BotsExceeded(
        string planTier,
        string planName,
        bool isMember,
        int currentCount,
        int maxCount,
        int attemptedCount,
        IReadOnlyList<string> currentExchanges,
        int maxExchanges) =>
        new(
            false,
            LiveBotQuotaFailureKind.MaxRunningBots,
            planTier,
            planName,
            isMember,
            currentCount,
            maxCount,
            currentExchanges,
            maxExchanges,
            "membership_required_max_running_bots",
            attemptedCount > maxCount
                ? $"Current plan allows up to {maxCount} running bot(s); launching this one would bring the total to {attemptedCount}."
                : $"Current plan allows up to {maxCount} running bot(s).");

    /// <summary>
    /// The message states only maxExchanges, and currentExchanges is passed into the result as
    /// given.
    /// </summary>
    public static LiveBotQuotaValidationResult ExchangesExceeded(
        string planTier,
        string planName,
        bool isMember,
        int currentCount,
        int maxCount,
        IReadOnlyList<string> currentExchanges,
        int maxExchanges,
        IReadOnlyList<string> attemptedExchanges) =>
        new(
            false,
            LiveBotQuotaFailureKind.MaxRunningExchanges,
            planTier,
            planName,
            isMember,
            currentCount,
            maxCount,
            currentExchanges,
            maxExchanges,
            "membership_required_max_running_exchanges",
            $"Current plan allows up to {maxExchanges} concurrent exchange(s).");
}
