/*
 * Time provider with an exchange clock, synced by TrySyncAsync from a callback that returns
 * exchange time or null. Skew and last sync time are nullable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnono.LiveTrading.Abstractions;

public interface ISkewedTimeProvider : ITimeProvider
{
    DateTimeOffset ExchangeUtcNow { get; }
    TimeSpan? ClockSkew { get; }
    DateTimeOffset? LastSyncAt { get; }
    ValueTask<bool> TrySyncAsync(Func<CancellationToken, Task<DateTimeOffset?>> exchangeTimeFetcher, CancellationToken ct = default);
}
