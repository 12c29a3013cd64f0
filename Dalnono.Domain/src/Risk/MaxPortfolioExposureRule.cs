/*
 * Divides total position notional by total equity and denies once that ratio reaches the profile's
 * exposure limit; an absent or non-positive limit allows everything.
 */
namespace Dalnono.Domain.Risk;

public sealed class MaxPortfolioExposureRule : IPortfolioRiskRule
{
    public PortfolioRiskCheckResult Evaluate(PortfolioRiskContext context, PortfolioRiskProfile profile)
    {
        if (!profile.MaxPortfolioExposureRatio.HasValue || profile.MaxPortfolioExposureRatio.Value <= 0m)
        {
            return PortfolioRiskCheckResult.Allow();
        }

        var equity = context.TotalEquity;
        // With no positive equity, any positive notional is treated as unbounded via
        // decimal.MaxValue, which always meets a positive limit; zero or negative notional counts
        // as no exposure.
        var exposureRatio = equity > 0m
            ? context.TotalPositionNotional / equity
            : context.TotalPositionNotional > 0m ? decimal.MaxValue : 0m;
        // The sentinel skips the times-100 scaling, because multiplying decimal.MaxValue would
        // overflow.
        var exposurePercent = exposureRatio == decimal.MaxValue ? decimal.MaxValue : exposureRatio * 100m;

        // Example: notional 30000 over equity 100000 gives 0.3, which a 0.3 limit denies.
        if (exposureRatio >= profile.MaxPortfolioExposureRatio.Value)
        {
            return new PortfolioRiskCheckResult(
                false,
                $"Portfolio exposure {exposurePercent:0.########}% >= limit {profile.MaxPortfolioExposureRatio.Value * 100m:0.########}%.",
                nameof(MaxPortfolioExposureRule));
        }

        return PortfolioRiskCheckResult.Allow();
    }
}
