/*
 * Immutable portfolio account snapshot: cash, invested notional, equity, and open positions keyed
 * by string.
 */
using System.Collections.Generic;

namespace Dalnono.Backtest.PortfolioBacktest;

public sealed record PortfolioAccountState(
    decimal InitialCash,
    decimal Cash,
    decimal InvestedNotional,
    decimal Equity,
    IReadOnlyDictionary<string, PortfolioPositionState> OpenPositions);
