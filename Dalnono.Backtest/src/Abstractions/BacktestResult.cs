using Dalnono.Domain.Portfolio;
using Dalnono.Domain.Trading;

namespace Dalnono.Backtest.Abstractions;

/// <summary>
/// Outcome of the next-bar engine; kept apart from the domain's BacktestResult, which the
/// registered engine returns.
/// </summary>
public sealed class BacktestResult
{
    public string StrategyName { get; init; } = string.Empty;

    public decimal InitialCash { get; init; }

    public decimal FinalEquity { get; init; }

    /// <summary>
    /// Percent, not a fraction: 10,000 growing to 11,250 gives 12.5.
    /// </summary>
    public decimal TotalReturnPct { get; init; }

    /// <summary>
    /// Counts fills, so a reversal counts as two.
    /// </summary>
    public int TotalTrades { get; init; }

    public IReadOnlyList<Fill> Fills { get; init; } = Array.Empty<Fill>();

    public IReadOnlyList<PortfolioSnapshot> Snapshots { get; init; } = Array.Empty<PortfolioSnapshot>();

    public IReadOnlyList<EquityPoint> EquityCurve { get; init; } = Array.Empty<EquityPoint>();
}
