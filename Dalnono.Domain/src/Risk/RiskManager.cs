/*
 * Runs risk rules in their given order and returns the first denial unchanged; if no rule denies,
 * the list is empty, or the profile mode is "none" in any casing, it allows.
 */
namespace Dalnono.Domain.Risk;

public sealed class RiskManager
{
    private readonly IReadOnlyList<IRiskRule> _rules;

    public RiskManager(IEnumerable<IRiskRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Copying the rules here fixes their order when the manager is built.
        _rules = rules.ToList();
    }

    public RiskCheckResult Check(RiskContext context, RiskProfile profile)
    {
        if (string.Equals(profile.Mode, "none", StringComparison.OrdinalIgnoreCase))
        {
            return RiskCheckResult.Allow();
        }

        foreach (var rule in _rules)
        {
            var result = rule.Evaluate(context, profile);
            if (!result.IsAllowed)
            {
                return result;
            }
        }

        return RiskCheckResult.Allow();
    }
}
