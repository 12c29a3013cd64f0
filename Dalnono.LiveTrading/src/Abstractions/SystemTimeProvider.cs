/*
 * Supplies local time and an exchange-adjusted time whose offset comes from a caller-supplied
 * fetcher. TrySyncAsync stores the offset and the sync time together under one lock.
 */
namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// 生产环境 <see cref="ISkewedTimeProvider"/> 实现：本地时间（UtcNow）+ 定期从交易所同步偏移。
/// 不持有交易所客户端引用——通过 Fetcher 注入解耦 adapter 依赖。
/// </summary>
public sealed class SystemTimeProvider : ISkewedTimeProvider
{
    public static readonly SystemTimeProvider Instance = new();

    private readonly object _lock = new();
    private TimeSpan? _clockSkew;
    private DateTimeOffset? _lastSyncAt;

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    /// <summary>
    /// Before the first successful sync the skew is null, so exchange time equals local time.
    /// </summary>
    public DateTimeOffset ExchangeUtcNow => UtcNow + (_clockSkew ?? TimeSpan.Zero);

    public TimeSpan? ClockSkew
    {
        get { lock (_lock) return _clockSkew; }
    }

    public DateTimeOffset? LastSyncAt
    {
        get { lock (_lock) return _lastSyncAt; }
    }

    public ValueTask DelayAsync(TimeSpan duration, CancellationToken ct = default)
        => new(Task.Delay(duration, ct));

    public async ValueTask<bool> TrySyncAsync(
        Func<CancellationToken, Task<DateTimeOffset?>> exchangeTimeFetcher,
        CancellationToken ct = default)
    {
        try
        {
            var exchangeTime = await exchangeTimeFetcher(ct);
            // A null result returns false and keeps the previous skew and sync time.
            if (exchangeTime is null) return false;

            var localNow = DateTimeOffset.UtcNow;
            // Example: if the exchange reports 12:00:00.500 while local time is 12:00:00.000, the
            // skew is +500 ms.
            var skew = exchangeTime.Value - localNow;

            lock (_lock)
            {
                _clockSkew = skew;
                _lastSyncAt = localNow;
            }

            return true;
        }
        catch
        {
            // 同步失败不破坏运行时：保留旧 skew 值继续工作
            return false;
        }
    }
}
