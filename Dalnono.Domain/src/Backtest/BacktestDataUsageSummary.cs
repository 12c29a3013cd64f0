namespace Dalnono.Domain.Backtest;

/// <summary>
/// 单次 K线数据覆盖摘要.
/// </summary>
public sealed class BacktestDataUsageSummary
{
    /// <summary>
    /// 交易周期字符串.
    /// </summary>
    public string Timeframe { get; set; } = string.Empty;

    /// <summary>
    /// 市场类型字符串.
    /// </summary>
    public string MarketType { get; set; } = string.Empty;

    /// <summary>
    /// 请求的开始时间.
    /// </summary>
    public DateTimeOffset RequestedStart { get; set; }

    /// <summary>
    /// 请求的结束时间.
    /// </summary>
    public DateTimeOffset RequestedEnd { get; set; }

    /// <summary>
    /// 实际加载数据的最早 OpenTime.
    /// </summary>
    public DateTimeOffset EffectiveStart { get; set; }

    /// <summary>
    /// 实际加载数据的最晚 CloseTime.
    /// </summary>
    public DateTimeOffset EffectiveEnd { get; set; }

    /// <summary>
    /// 全部 symbol 实际使用 K线总数.
    /// </summary>
    public long TotalUsedCandles { get; set; }

    /// <summary>
    /// 全部 symbol 预期 K线总数.
    /// </summary>
    public long ExpectedCandles { get; set; }

    /// <summary>
    /// 整体覆盖率, 0-1.
    /// </summary>
    public double CoverageRatio => ExpectedCandles <= 0 ? 0.0 : (double)TotalUsedCandles / ExpectedCandles;

    /// <summary>
    /// 是否满足最小覆盖阈值.
    /// </summary>
    public bool IsCoverageComplete { get; set; }

    /// <summary>
    /// 实际使用 K线块中最早的 OpenTime.
    /// </summary>
    public DateTimeOffset? FirstCandleOpenTime { get; set; }

    /// <summary>
    /// 实际使用 K线块中最晚的 CloseTime.
    /// </summary>
    public DateTimeOffset? LastCandleCloseTime { get; set; }

    /// <summary>
    /// 是否使用了 REST 补偿链路.
    /// </summary>
    public bool RestFallbackUsed { get; set; }

    /// <summary>
    /// REST 补偿开始时间.
    /// </summary>
    public DateTimeOffset? RestStart { get; set; }

    /// <summary>
    /// REST 补偿结束时间.
    /// </summary>
    public DateTimeOffset? RestEnd { get; set; }

    /// <summary>
    /// 每个 symbol 明细.
    /// </summary>
    public IReadOnlyList<BacktestSymbolDataUsage> PerSymbol { get; set; } = Array.Empty<BacktestSymbolDataUsage>();
}

/// <summary>
/// 单个 symbol 的覆盖详情.
/// </summary>
public sealed class BacktestSymbolDataUsage
{
    /// <summary>
    /// 交易对 symbol.
    /// </summary>
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// 实际使用 K线数.
    /// </summary>
    public long UsedCandles { get; set; }

    /// <summary>
    /// 预期 K线数.
    /// </summary>
    public long ExpectedCandles { get; set; }

    /// <summary>
    /// 覆盖率.
    /// </summary>
    public double CoverageRatio => ExpectedCandles <= 0 ? 0.0 : (double)UsedCandles / ExpectedCandles;

    /// <summary>
    /// 是否满足最小覆盖阈值.
    /// </summary>
    public bool IsCoverageComplete { get; set; }

    /// <summary>
    /// 实际使用第一根 K线OpenTime.
    /// </summary>
    public DateTimeOffset? FirstCandleOpenTime { get; set; }

    /// <summary>
    /// 实际使用最后一根 K线CloseTime.
    /// </summary>
    public DateTimeOffset? LastCandleCloseTime { get; set; }
}
