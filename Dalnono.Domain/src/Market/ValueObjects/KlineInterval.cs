namespace Dalnono.Domain.Market.ValueObjects;

/// <summary>
/// Binance Futures K线周期常量。
/// </summary>
public static class KlineInterval
{
    /// <summary>1 分钟。</summary>
    public const string OneMinute = "1m";

    /// <summary>3 分钟。</summary>
    public const string ThreeMinutes = "3m";

    /// <summary>5 分钟。</summary>
    public const string FiveMinutes = "5m";

    /// <summary>15 分钟。</summary>
    public const string FifteenMinutes = "15m";

    /// <summary>30 分钟。</summary>
    public const string ThirtyMinutes = "30m";

    /// <summary>1 小时。</summary>
    public const string OneHour = "1h";

    /// <summary>2 小时。</summary>
    public const string TwoHours = "2h";

    /// <summary>4 小时。</summary>
    public const string FourHours = "4h";

    /// <summary>6 小时。</summary>
    public const string SixHours = "6h";

    /// <summary>8 小时。</summary>
    public const string EightHours = "8h";

    /// <summary>12 小时。</summary>
    public const string TwelveHours = "12h";

    /// <summary>1 天。</summary>
    public const string OneDay = "1d";

    /// <summary>1 周。</summary>
    public const string OneWeek = "1w";

    /// <summary>
    /// 所有 Binance Futures 支持的 K线周期。
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        OneMinute,
        ThreeMinutes,
        FiveMinutes,
        FifteenMinutes,
        ThirtyMinutes,
        OneHour,
        TwoHours,
        FourHours,
        SixHours,
        EightHours,
        TwelveHours,
        OneDay,
        OneWeek,
    ];
}
