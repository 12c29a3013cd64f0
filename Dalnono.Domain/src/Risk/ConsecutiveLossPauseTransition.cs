/*
 * Holds a loss streak count, optional cooldown end, and whether cooldown started.
 */
namespace Dalnono.Domain.Risk;

public sealed record ConsecutiveLossPauseTransition(
    int ConsecutiveLosses,
    DateTimeOffset? CooldownExpiresAt,
    bool TriggeredCooldown);
