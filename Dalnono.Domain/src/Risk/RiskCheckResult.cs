/*
 * Result of a risk check: either allowed with no reason, or denied with a reason and the name of
 * the rule.
 */
namespace Dalnono.Domain.Risk;

public sealed record RiskCheckResult(
    bool IsAllowed,
    string? Reason,
    string? RuleName)
{
    public static RiskCheckResult Allow() => new(true, null, null);

    public static RiskCheckResult Deny(string reason, string ruleName) =>
        new(false, reason, ruleName);
}
