/*
 * Init-only per-bar snapshot passed to a strategy: current bar, position, account values, bar
 * index, history and indicator caches.
 */
using System;
using System.Collections.Generic;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Trading;

namespace Dalnono.Backtest.Backtest;

public sealed class StrategyContext
{
    public Candle? CurrentBar { get; init; }
    public Position? CurrentPosition { get; init; }
    public decimal Cash { get; init; }
    public decimal Equity { get; init; }
    public int BarIndex { get; init; }
    /// <summary>
    /// These defaults keep history and caches non-null when an initializer omits them.
    /// </summary>
    public IReadOnlyList<Candle> History { get; init; } = Array.Empty<Candle>();
    public IndicatorCache Indicators { get; init; } = new();
    public IndicatorSeriesCache SeriesCache { get; init; } = new();
}
