/*
 * Tracks a run of losing trades and pauses new entries for a cooldown once the run reaches a
 * limit. RecordCompletedTrade updates the count, may set the expiry and returns a snapshot of
 * state; CanEnterAt checks the pause and clears an expired one; Restore reloads saved values.
 */
namespace Dalnono.Domain.Risk;

public sealed class ConsecutiveLossPauseState
{
    public int ConsecutiveLosses { get; private set; }

    public DateTimeOffset? CooldownExpiresAt { get; private set; }

    public bool IsCoolingDownAt(DateTimeOffset timestamp)
        => CooldownExpiresAt.HasValue && timestamp < CooldownExpiresAt.Value;

    public ConsecutiveLossPauseTransition RecordCompletedTrade(
        decimal realizedPnl,
        DateTimeOffset closedAt,
        int? maxConsecutiveLosses,
        int? cooldownMinutes)
    {
        // A missing or non-positive limit or cooldown turns the pause off and clears the streak,
        // but leaves any existing expiry in place.
        if (maxConsecutiveLosses is null or <= 0 || cooldownMinutes is null or <= 0)
        {
            ConsecutiveLosses = 0;
            return Snapshot(triggeredCooldown: false);
        }

        if (realizedPnl >= 0m)
        {
            ConsecutiveLosses = 0;
            return Snapshot(triggeredCooldown: false);
        }

        ConsecutiveLosses++;
        if (ConsecutiveLosses < maxConsecutiveLosses.Value)
        {
            return Snapshot(triggeredCooldown: false);
        }

        // The streak restarts on reaching the limit. With a limit of 3 and 30 minutes, a third
        // loss closing at 10:00 sets the expiry to 10:30. A limit reached during an active
        // cooldown neither extends it nor reports a trigger.
        ConsecutiveLosses = 0;
        if (IsCoolingDownAt(closedAt))
        {
            return Snapshot(triggeredCooldown: false);
        }

        CooldownExpiresAt = closedAt.AddMinutes(cooldownMinutes.Value);
        return Snapshot(triggeredCooldown: true);
    }

    public bool CanEnterAt(DateTimeOffset timestamp)
    {
        if (CooldownExpiresAt.HasValue && timestamp >= CooldownExpiresAt.Value)
        {
            CooldownExpiresAt = null;
        }

        return !IsCoolingDownAt(timestamp);
    }

    public void Restore(int consecutiveLosses, DateTimeOffset? cooldownExpiresAt)
    {
        ConsecutiveLosses = Math.Max(0, consecutiveLosses);
        CooldownExpiresAt = cooldownExpiresAt;
    }

    private ConsecutiveLossPauseTransition Snapshot(bool triggeredCooldown)
        => new(ConsecutiveLosses, CooldownExpiresAt, triggeredCooldown);
}
