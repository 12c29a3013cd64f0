/*
 * Compares the candle data a backtest actually used against what the requested window should
 * contain, per symbol and in total. Each symbol's count and first/last candle times are checked
 * against the expected count and the requested bounds. Totals and a shared effective window are
 * then derived from those per-symbol entries. The optional coverage-preparation result only
 * supplies the REST tail-fill flag and its range. Bounds are read from the first and last list
 * elements, so each candle list is treated as time-ordered.
 */
using Dalnono.Application.Backtest.Abstractions;
using Dalnono.Domain.Backtest;
using Dalnono.Domain.Market.Entities;

namespace Dalnono.Application.Backtest;

/// <summary>
/// 回测数据使用情况统计构建器。
/// 根据所使用的 K 线数据，统计每个交易对的 K 线使用量、覆盖率情况、以及 REST 尾部补齐情况等。
/// </summary>
public static class BacktestDataUsageSummaryBuilder
{
    /// <summary>
    /// 构建回测数据使用情况统计摘要。
    /// </summary>
    /// <param name="marketType">市场类型。</param>
    /// <param name="interval">K 线周期。</param>
    /// <param name="requestedStart">请求的开始时间。</param>
    /// <param name="requestedEnd">请求的结束时间。</param>
    /// <param name="symbolCandles">按交易对分组的 K 线数据字典。</param>
    /// <param name="coveragePreparation">数据覆盖率预处理结果。</param>
    /// <returns>回测数据使用情况统计摘要。</returns>
    public static BacktestDataUsageSummary Build(
        string marketType,
        string interval,
        DateTimeOffset requestedStart,
        DateTimeOffset requestedEnd,
        IReadOnlyDictionary<string, IReadOnlyList<Candle>> symbolCandles,
        BacktestCoveragePreparationResult? coveragePreparation = null)
    {
        // 计算预期的 K 线数量
        var expectedCandles = BacktestIntervalHelper.EstimateExpectedCandles(requestedStart, requestedEnd, interval);

        // 收集每个交易对的数据使用情况
        var perSymbol = new List<BacktestSymbolDataUsage>(symbolCandles.Count);

        // Kept as long so the sum over all symbols is not limited to the int range of a single
        // list's count.
        long totalUsedCandles = 0;

        // PerSymbol entries follow the dictionary's enumeration order.
        foreach (var (symbol, candles) in symbolCandles)
        {
            // An empty list yields a count of 0 and null time bounds, so that symbol can never be
            // marked complete.
            var actualCount = candles.Count;

            // 获取实际使用的 K 线时间范围
            var firstOpenTime = candles.Count > 0 ? candles[0].OpenTime : (DateTimeOffset?)null;

            // Enough candles alone is not sufficient: if requestedEnd is 04:00 and the last candle
            // closes at 03:59:59.999, the symbol is still incomplete.
            var lastCloseTime = candles.Count > 0 ? candles[^1].CloseTime : (DateTimeOffset?)null;

            // 判断覆盖率是否完整：数量足够且时间范围覆盖了请求区间
            var isSymbolCoverageComplete = actualCount >= expectedCandles
                                     && firstOpenTime is not null
                                     && firstOpenTime.Value <= requestedStart
                                     && lastCloseTime is not null
                                     && lastCloseTime.Value >= requestedEnd;

            perSymbol.Add(new BacktestSymbolDataUsage
            {
                Symbol = symbol,
                UsedCandles = actualCount,
                ExpectedCandles = expectedCandles,
                IsCoverageComplete = isSymbolCoverageComplete,
                FirstCandleOpenTime = firstOpenTime,
                LastCandleCloseTime = lastCloseTime
            });

            totalUsedCandles += actualCount;
        }

        // 汇总所有交易对共同覆盖的区间：最晚的起始 K 线时间和最早的结束 K 线时间
        var effectiveStart = perSymbol.Select(s => s.FirstCandleOpenTime).Where(t => t is not null).Max();

        // Symbols with no candles are skipped here; if none have candles, both bounds stay null
        // and the summary falls back to the requested range.
        var effectiveEnd = perSymbol.Select(s => s.LastCandleCloseTime).Where(t => t is not null).Min();

        // 判断整体覆盖率是否完整：至少有一个交易对且所有交易对覆盖率均完整
        var isCoverageComplete = perSymbol.Count > 0 && perSymbol.All(s => s.IsCoverageComplete);

        // 判断是否发生了 REST 尾部补齐
        var restFallbackUsed = coveragePreparation?.RestTailGapAttempted ?? false;

        // The aggregate expectation multiplies the per-symbol figure by the symbol count,
        // including empty symbols. For example, 3 symbols expecting 96 each gives 288.
        return new BacktestDataUsageSummary
        {
            MarketType = marketType,
            Timeframe = interval,
            RequestedStart = requestedStart,
            RequestedEnd = requestedEnd,
            EffectiveStart = effectiveStart ?? requestedStart,
            EffectiveEnd = effectiveEnd ?? requestedEnd,
            TotalUsedCandles = totalUsedCandles,
            ExpectedCandles = expectedCandles * symbolCandles.Count,
            IsCoverageComplete = isCoverageComplete,
            FirstCandleOpenTime = effectiveStart,
            LastCandleCloseTime = effectiveEnd,
            RestFallbackUsed = restFallbackUsed,
            RestStart = coveragePreparation?.RestStart,
            RestEnd = coveragePreparation?.RestEnd,
            PerSymbol = perSymbol
        };
    }
}
