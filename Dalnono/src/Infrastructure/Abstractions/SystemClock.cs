using Dalnono.Application.Abstractions;

namespace Dalnono.Infrastructure.Abstractions;

/// <summary>
/// Returns real current time from the OS.
/// </summary>
public sealed class SystemClock : IClock
{
    /// <summary>
    /// Use IClock in backtests only where real time is wanted; simulated time flows through
    /// NotifyCandleCloseTime.
    /// </summary>
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
