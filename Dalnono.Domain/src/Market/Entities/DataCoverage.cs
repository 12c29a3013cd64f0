namespace Dalnono.Domain.Market.Entities;

/// <summary>
/// Сущность покрытия данных, фиксирует временной диапазон локальных K-line данных
/// </summary>
public sealed class DataCoverage
{
    /// <summary>
    /// One coverage row per market, symbol and interval.
    /// </summary>
    public string MarketType { get; init; } = default!;
    public string Symbol { get; init; } = default!;
    public string Interval { get; init; } = default!;
    /// <summary>
    /// StartTime and EndTime are DateTime, not DateTimeOffset, so their Kind decides how they line
    /// up with candle times.
    /// </summary>
    public DateTime StartTime { get; init; }
    public DateTime EndTime { get; init; }
    public DateTime UpdatedAt { get; init; }
}
