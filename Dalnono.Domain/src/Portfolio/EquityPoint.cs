/*
 * Single equity value at a timestamp, set through init-only properties.
 */
namespace Dalnono.Domain.Portfolio;

public sealed class EquityPoint
{
    public DateTimeOffset Timestamp { get; init; }
    public decimal Equity { get; init; }
}
