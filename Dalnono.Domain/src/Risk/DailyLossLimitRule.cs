/*
 * Denies trading once the daily loss percent reaches the profile's maximum; a maximum of zero or
 * below turns the check off.
 */
namespace Dalnono.Domain.Risk;

public sealed class DailyLossLimitRule : IRiskRule
{
    public RiskCheckResult Evaluate(RiskContext context, RiskProfile profile)
    {
        if (profile.MaxDailyLossPercent > 0m && context.DailyLossPercent >= profile.MaxDailyLossPercent)
        {
            return RiskCheckResult.Deny("达到单日亏损上限。", nameof(DailyLossLimitRule));
        }

        return RiskCheckResult.Allow();
    }
}
