/*
 * Outcome of a portfolio check; Allow carries no reason or rule name.
 */
namespace Dalnono.Domain.Risk;

public sealed record PortfolioRiskCheckResult(
    bool IsAllowed,
    string? Reason = null,
    string? RuleName = null)
{
    public static PortfolioRiskCheckResult Allow() => new(true);
}
