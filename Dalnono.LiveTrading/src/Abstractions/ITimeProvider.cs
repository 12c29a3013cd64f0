/*
 * Abstracts reading the current UTC time and waiting for a duration.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnono.LiveTrading.Abstractions;

public interface ITimeProvider
{
    DateTimeOffset UtcNow { get; }
    ValueTask DelayAsync(TimeSpan duration, CancellationToken ct = default);
}
