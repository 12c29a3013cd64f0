namespace Dalnono.Domain.Validation;

/// <summary>
/// Static capability verdict for a single risk rule: its type name, whether the backtest runtime executes it,
/// and an optional explanatory note.
/// </summary>
public sealed record RiskRuleCapabilityReport(
    string RiskRuleType,
    RiskRuleCapability Capability,
    string? Notes = null);
