/*
 * A rule that checks a portfolio context against a portfolio risk profile.
 */
namespace Dalnono.Domain.Risk;

public interface IPortfolioRiskRule
{
    PortfolioRiskCheckResult Evaluate(PortfolioRiskContext context, PortfolioRiskProfile profile);
}
