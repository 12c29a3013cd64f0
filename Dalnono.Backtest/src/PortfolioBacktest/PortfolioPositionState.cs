/*
 * Immutable record of one position's symbol, quantity, entry price and invested notional.
 */
namespace Dalnono.Backtest.PortfolioBacktest;

public sealed record PortfolioPositionState(
    string Symbol,
    decimal Quantity,
    decimal EntryPrice,
    decimal InvestedNotional);
