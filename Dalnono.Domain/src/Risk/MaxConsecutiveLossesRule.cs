/*
 * Denies while the context's cooldown deadline lies after its timestamp, but only when both the
 * loss limit and the cooldown minutes are positive.
 */
namespace Dalnono.Domain.Risk;

public sealed class MaxConsecutiveLossesRule : IRiskRule
{
    public RiskCheckResult Evaluate(RiskContext context, RiskProfile profile)
    {
        if (profile.MaxConsecutiveLosses <= 0 || profile.CooldownMinutes <= 0)
        {
            return RiskCheckResult.Allow();
        }

        // The deadline is exclusive, so at its exact instant trading is allowed again; a missing
        // deadline always allows.
        if (context.CooldownExpiresAt.HasValue && context.Timestamp < context.CooldownExpiresAt.Value)
        {
            return RiskCheckResult.Deny(
                $"连续亏损达到 {profile.MaxConsecutiveLosses} 次，冷却 {profile.CooldownMinutes} 分钟。",
                nameof(MaxConsecutiveLossesRule));
        }

        return RiskCheckResult.Allow();
    }
}
