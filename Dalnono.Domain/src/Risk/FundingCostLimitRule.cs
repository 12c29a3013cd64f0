/*
 * Denies when total funding cost strictly exceeds the configured maximum; a maximum of zero or
 * less turns the rule off.
 */
namespace Dalnono.Domain.Risk;

public sealed class FundingCostLimitRule : IRiskRule
{
    public RiskCheckResult Evaluate(RiskContext context, RiskProfile profile)
    {
        if (profile.MaxFundingCost <= 0m)
        {
            return RiskCheckResult.Allow();
        }

        // Equality still passes: a cap of 5 with a cost of exactly 5 is allowed.
        if (context.TotalFundingCost <= profile.MaxFundingCost)
        {
            return RiskCheckResult.Allow();
        }

        return RiskCheckResult.Deny(
            $"Funding cost limit exceeded: {context.TotalFundingCost:0.########} > {profile.MaxFundingCost:0.########}.",
            nameof(FundingCostLimitRule));
    }
}
