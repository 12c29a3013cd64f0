/*
 * Denies when pending positions exceed the cap, and denies everything when the cap is zero or
 * negative.
 */
namespace Dalnono.Domain.Risk;

public sealed class MaxPositionRule : IRiskRule
{
    public RiskCheckResult Evaluate(RiskContext context, RiskProfile profile)
    {
        if (profile.MaxPositions <= 0 || context.PendingPositionCount > profile.MaxPositions)
        {
            return RiskCheckResult.Deny("超过最多同时持仓限制。", nameof(MaxPositionRule));
        }

        return RiskCheckResult.Allow();
    }
}
