namespace Dalnono.Backtest.PortfolioBacktest;

/// <summary>
/// Whether a candidate fill opens or closes a trade; exits are applied before entries at the same
/// time, so freed cash can fund a new entry.
/// </summary>
public enum PortfolioCandidateFillKind
{
    Entry,
    Exit
}
