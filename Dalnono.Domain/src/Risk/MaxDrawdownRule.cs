/*
 * Denies when the current drawdown percent reaches or passes the profile maximum; a non-positive
 * maximum disables the check.
 */
namespace Dalnono.Domain.Risk;

public sealed class MaxDrawdownRule : IRiskRule
{
    public RiskCheckResult Evaluate(RiskContext context, RiskProfile profile)
    {
        if (profile.MaxDrawdownPercent > 0m && context.CurrentDrawdownPercent >= profile.MaxDrawdownPercent)
        {
            return RiskCheckResult.Deny("达到最大回撤限制。", nameof(MaxDrawdownRule));
        }

        return RiskCheckResult.Allow();
    }
}
