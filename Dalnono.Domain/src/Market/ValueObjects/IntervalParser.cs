/*
 * Turns a timeframe string made of a positive integer and one trailing unit letter into a
 * TimeSpan. Parse throws ArgumentException on bad input, and TryParse wraps it to return null
 * instead.
 */
namespace Dalnono.Domain.Market.ValueObjects;

/// <summary>
/// K线周期解析器 — 将字符串格式的时间周期（如 "1m", "5m", "1h", "4h", "1d"）
/// 解析为 <see cref="TimeSpan"/> 值。
/// </summary>
public static class IntervalParser
{
    /// <summary>
    /// 解析时间周期字符串为 <see cref="TimeSpan"/>。
    /// </summary>
    /// <param name="timeframe">时间周期字符串。</param>
    /// <returns>解析后的时间跨度。</returns>
    /// <exception cref="ArgumentException">周期格式无效时抛出。</exception>
    public static TimeSpan Parse(string timeframe)
    {
        if (string.IsNullOrWhiteSpace(timeframe))
            throw new ArgumentException("Timeframe must not be null or empty.", nameof(timeframe));

        // Trimming and lowercasing make " 4H " parse the same as "4h".
        var normalized = timeframe.Trim().ToLowerInvariant();

        // One digit plus a unit is the minimum, so a lone "m" is rejected here.
        if (normalized.Length < 2)
            throw new ArgumentException($"Invalid timeframe '{timeframe}': too short.", nameof(timeframe));

        // The last character is the unit and the rest must be a positive integer, so "0m" and "xh"
        // fail.
        var unit = normalized[^1];
        var amountStr = normalized[..^1];

        if (!int.TryParse(amountStr, out var amount) || amount <= 0)
            throw new ArgumentException($"Invalid timeframe '{timeframe}': amount must be a positive integer.", nameof(timeframe));

        // Weeks count as seven days, e.g. "2w" gives 14 days.
        return unit switch
        {
            'm' => TimeSpan.FromMinutes(amount),
            'h' => TimeSpan.FromHours(amount),
            'd' => TimeSpan.FromDays(amount),
            'w' => TimeSpan.FromDays(amount * 7),
            _ => throw new ArgumentException(
                $"Unsupported timeframe unit '{unit}' in '{timeframe}'. " +
                "Expected 'm' (minutes), 'h' (hours), 'd' (days), or 'w' (weeks).",
                nameof(timeframe))
        };
    }

    /// <summary>
    /// 尝试解析时间周期字符串（不抛异常）。
    /// </summary>
    /// <param name="timeframe">时间周期字符串。</param>
    /// <returns>解析成功时返回 <see cref="TimeSpan"/>，失败返回 null。</returns>
    public static TimeSpan? TryParse(string? timeframe)
    {
        if (string.IsNullOrWhiteSpace(timeframe))
            return null;

        // Any exception from Parse becomes null.
        try
        {
            return Parse(timeframe);
        }
        catch
        {
            return null;
        }
    }
}
