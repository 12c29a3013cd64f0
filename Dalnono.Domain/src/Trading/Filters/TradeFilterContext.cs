/*
 * Input passed to every filter: the signal, its market and the candle history, whose last item is
 * treated as the latest. IsTrendEntry defaults to true, which subjects entries to the ADX guard.
 */
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Signals;

namespace Dalnono.Domain.Trading.Filters;

public sealed record TradeFilterContext(
    Signal Signal,
    string Symbol,
    string Timeframe,
    IReadOnlyList<Candle> Candles,
    Position? CurrentPosition = null,
    decimal? CurrentEquity = null,
    bool IsTrendEntry = true);
