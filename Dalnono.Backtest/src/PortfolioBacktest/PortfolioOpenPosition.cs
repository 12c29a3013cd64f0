/*
 * Immutable record pairing an entry fill with the open position's trade direction.
 */
using Dalnono.Domain.Backtest.Enums;
using Dalnono.Domain.Trading;

namespace Dalnono.Backtest.PortfolioBacktest;

public sealed record PortfolioOpenPosition(
    Fill EntryFill,
    TradeDirection Direction);
