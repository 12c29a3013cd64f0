/*
 * Runs portfolio rules in order and returns the first denial. It returns an allow when every rule
 * passes or no profile is given.
 */
namespace Dalnono.Domain.Risk;

public sealed class PortfolioRiskManager
{
    private readonly IReadOnlyList<IPortfolioRiskRule> _rules;

    public PortfolioRiskManager(IEnumerable<IPortfolioRiskRule>? rules = null)
    {
        var configured = rules?.ToList();
        // The supplied rules are copied. An empty sequence stays empty and allows every check;
        // only null falls back to the defaults.
        _rules = configured ?? DefaultRules;
    }

    /// <summary>
    /// A fresh list is built on each access, so drawdown is checked before exposure.
    /// </summary>
    public static IReadOnlyList<IPortfolioRiskRule> DefaultRules =>
        new List<IPortfolioRiskRule>
        {
            new MaxPortfolioDrawdownRule(),
            new MaxPortfolioExposureRule()
        };

    public PortfolioRiskCheckResult Check(
        PortfolioRiskContext context,
        PortfolioRiskProfile profile)
    {
        if (profile is null)
        {
            return PortfolioRiskCheckResult.Allow();
        }

        foreach (var rule in _rules)
        {
            var result = rule.Evaluate(context, profile);
            if (!result.IsAllowed)
            {
                return result;
            }
        }

        return PortfolioRiskCheckResult.Allow();
    }
}
