using Dalnono.Domain.Market.Entities;

namespace Dalnono.Backtest.PortfolioBacktest;

/// <summary>
/// Loads the candles of every symbol of a portfolio run at once; the market is fixed by whoever
/// builds the provider, since the portfolio config names none.
/// </summary>
public interface IPortfolioCandleProvider
{
    /// <summary>
    /// Returns the candles of each symbol in [start, end], keyed by symbol.
    /// </summary>
    Task<IReadOnlyDictionary<string, IReadOnlyList<Candle>>> GetCandlesAsync(
        IReadOnlyList<string> symbols,
        string interval,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken cancellationToken);
}
