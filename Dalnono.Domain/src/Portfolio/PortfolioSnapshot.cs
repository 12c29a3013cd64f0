/*
 * Point-in-time portfolio state: cash, equity and per-position quantity, average price and
 * optional mark price and market value. Positions starts as an empty array rather than null.
 */
namespace Dalnono.Domain.Portfolio;

public sealed class PortfolioSnapshot
{
    public DateTimeOffset Timestamp { get; init; }
    public decimal Cash { get; init; }
    public decimal Equity { get; init; }
    public IReadOnlyList<PositionSnapshot> Positions { get; init; } = Array.Empty<PositionSnapshot>();
}

public sealed class PositionSnapshot
{
    public string Market { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public decimal Quantity { get; init; }
    public decimal AveragePrice { get; init; }
    public decimal? MarkPrice { get; init; }
    public decimal? MarketValue { get; init; }
}
