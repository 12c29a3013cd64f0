using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;

namespace Dalnono.Domain.Validation;

/// <summary>
/// Stateless classifier that maps a <see cref="RiskRuleAst"/> to a static <see cref="RiskRuleCapabilityReport"/>
/// describing whether the backtest runtime actually executes the rule.
/// </summary>
/// <remarks>
/// <para>
/// Classification switches on the C# type name of the supplied rule; only the time-stop rule is inspected
/// further (its enabled flag and holding limits).
/// </para>
/// <para>
/// The <see cref="BacktestRiskRuleCapabilityScope"/> parameter only affects the consecutive-loss pause rule,
/// which is not executed outside the standard scope.
/// </para>
/// </remarks>
public static class RiskRuleCapabilityClassifier
{
    /// <summary>
    /// Returns a report for any rule; types not matched below fall through to NotExecuted with a
    /// note instead of throwing.
    /// </summary>
    public static RiskRuleCapabilityReport Classify(
        RiskRuleAst rule,
        BacktestRiskRuleCapabilityScope scope = BacktestRiskRuleCapabilityScope.Standard)
    {
        // The runtime type name, not the declared one, drives the switch, so a subclass of a
        // listed rule is reported as unknown.
        var typeName = rule.GetType().Name;

        // TimeStopRiskRuleAst is BOTH Enabled-gated AND field-validated (one of maxHoldingMinutes/Bars
        // must be > 0). Handled specially before the switch so the field-validation guard always wins.
        if (rule is TimeStopRiskRuleAst ts)
        {
            // Uses the nameof constant rather than typeName, so a subclass of the time-stop rule
            // still reports under the base name.
            var typeNameTs = nameof(TimeStopRiskRuleAst);
            if (!ts.Enabled)
            {
                return new RiskRuleCapabilityReport(typeNameTs, RiskRuleCapability.NotExecuted,
                    "Rule is disabled and will not run.");
            }

            // Null and zero or negative values both count as unset; the property pattern fails on
            // null.
            var minutes = ts.MaxHoldingMinutes is > 0;
            var bars = ts.MaxHoldingBars is > 0;

            // The three Executed branches are equivalent; at least one positive limit is enough
            // for the rule to run.
            if (minutes && bars)
            {
                return new RiskRuleCapabilityReport(typeNameTs, RiskRuleCapability.Executed);
            }

            if (minutes)
            {
                return new RiskRuleCapabilityReport(typeNameTs, RiskRuleCapability.Executed);
            }

            if (bars)
            {
                return new RiskRuleCapabilityReport(typeNameTs, RiskRuleCapability.Executed);
            }

            // Reached only when enabled but both limits are unset, so the disabled check takes
            // precedence over this note.
            return new RiskRuleCapabilityReport(typeNameTs, RiskRuleCapability.NotExecuted,
                "Invalid configuration: neither maxHoldingMinutes nor maxHoldingBars is set; preflight should have rejected this rule.");
        }

        // Arms match by exact name string, so a renamed AST type silently moves to the unknown
        // arm.
        return typeName switch
        {
            // All pure explicit rules — executed unconditionally whenever present.
            nameof(StopLossRiskRuleAst) => new RiskRuleCapabilityReport(typeName, RiskRuleCapability.Executed),
            nameof(MovingAverageStopLossRiskRuleAst) => new RiskRuleCapabilityReport(typeName, RiskRuleCapability.Executed),
            nameof(TakeProfitRiskRuleAst) => new RiskRuleCapabilityReport(typeName, RiskRuleCapability.Executed),
            nameof(RiskRewardTakeProfitRiskRuleAst) => new RiskRuleCapabilityReport(typeName, RiskRuleCapability.Executed),
            nameof(TrailingStopRiskRuleAst) => new RiskRuleCapabilityReport(typeName, RiskRuleCapability.Executed),
            nameof(MaxDrawdownRiskRuleAst) => new RiskRuleCapabilityReport(typeName, RiskRuleCapability.Executed),

            // ConsecutiveLossPause: executed only in Standard scope; other scopes never execute the cooldown.
            nameof(ConsecutiveLossPauseRiskRuleAst) => scope == BacktestRiskRuleCapabilityScope.Standard
                ? new RiskRuleCapabilityReport(typeName, RiskRuleCapability.Executed)
                : new RiskRuleCapabilityReport(typeName, RiskRuleCapability.NotExecuted,
                    "Portfolio backtests do not execute consecutive-loss cooldown state."),

            // Aggregate caps — Executed.
            nameof(MaxOpenPositionsRiskRuleAst) => new RiskRuleCapabilityReport(typeName, RiskRuleCapability.Executed),
            nameof(DailyLossLimitRiskRuleAst) => new RiskRuleCapabilityReport(typeName, RiskRuleCapability.Executed),

            // Unknown risk rule.
            _ => new RiskRuleCapabilityReport(typeName, RiskRuleCapability.NotExecuted,
                $"Unknown risk rule type '{typeName}' is not executed by the backtest runtime."),
        };
    }
}
