/*
 * Scopes of a risk rule capability; Symbol is an alias of Standard.
 */
namespace Dalnono.Domain.Validation;

public enum BacktestRiskRuleCapabilityScope
{
    Standard,
    Portfolio,
    Symbol = Standard,
}
