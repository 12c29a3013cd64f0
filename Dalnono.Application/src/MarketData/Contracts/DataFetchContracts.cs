/*
 * Init-only contracts for a historical candle request and for one downloadable kline segment.
 */
namespace Dalnono.Application.MarketData.Contracts;

public sealed class HistoricalDataRequest
{
    /// <summary>
    /// Provider defaults to "Binance"; the other strings use null! and must be set by the caller.
    /// </summary>
    public string Provider { get; init; } = "Binance";
    public string MarketType { get; init; } = null!;
    public string Symbol { get; init; } = null!;
    public string Interval { get; init; } = null!;
    public DateTimeOffset Start { get; init; }
    public DateTimeOffset End { get; init; }
}

public sealed class KlineDownloadSegment
{
    public string MarketType { get; init; } = null!;
    public string Symbol { get; init; } = null!;
    public string Interval { get; init; } = null!;

    public string SourceType { get; init; } = null!;

    /// <summary>
    /// This is a DateTime, unlike the request's DateTimeOffset bounds.
    /// </summary>
    public DateTime SegmentDate { get; init; }

    public string FileName { get; init; } = null!;
    public string Url { get; init; } = null!;

    public string? DecisionReason { get; init; }
}
