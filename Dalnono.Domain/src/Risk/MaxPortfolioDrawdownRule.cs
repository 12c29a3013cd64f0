namespace Dalnono.Domain.Risk;

/// <summary>
/// Portfolio-wide drawdown cap across all children.
/// </summary>
public sealed class MaxPortfolioDrawdownRule : IPortfolioRiskRule
{
    public PortfolioRiskCheckResult Evaluate(PortfolioRiskContext context, PortfolioRiskProfile profile)
    {
        // An absent or non-positive limit disables the rule.
        if (!profile.MaxPortfolioDrawdownPercent.HasValue || profile.MaxPortfolioDrawdownPercent.Value <= 0m)
        {
            return PortfolioRiskCheckResult.Allow();
        }

        // The limit is kept as a ratio and the drawdown in percent. Equality denies, so a 10 limit
        // stops trading at a drawdown of exactly 10%.
        if (context.CurrentDrawdownPercent >= profile.MaxPortfolioDrawdownPercent.Value * 100m)
        {
            return new PortfolioRiskCheckResult(
                false,
                $"Portfolio drawdown {context.CurrentDrawdownPercent:0.########}% >= limit {profile.MaxPortfolioDrawdownPercent.Value * 100m:0.########}%.",
                nameof(MaxPortfolioDrawdownRule));
        }

        return PortfolioRiskCheckResult.Allow();
    }
}
