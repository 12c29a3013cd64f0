/*
 * A rule that checks a risk context against a risk profile and returns a result.
 */
namespace Dalnono.Domain.Risk;

public interface IRiskRule
{
    RiskCheckResult Evaluate(RiskContext context, RiskProfile profile);
}
