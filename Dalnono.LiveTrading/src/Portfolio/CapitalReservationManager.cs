using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnono.LiveTrading.Portfolio;

/// <summary>
/// Centralised capital reservation system that prevents over-commitment when multiple bots
/// are running concurrently on the same account.
///
/// Before placing a live order a bot must call <see cref="TryReserveAsync"/> with the
/// expected cost.  The reservation holds until the order fills, is cancelled, or the
/// bot stops.  This prevents a scenario where two bots both see the same available cash
/// and both place multi-contract orders whose combined cost exceeds the true balance.
///
/// Thread safety: all mutations go through a single <see cref="SemaphoreSlim"/> so there
/// is no possibility of a TOCTOU race between the read and the write.
/// </summary>
public sealed class CapitalReservationManager
{
    /// <summary>
    /// A SemaphoreSlim is used rather than a lock statement because the mutating methods await
    /// while holding it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ConcurrentDictionary<string, decimal> _reservations =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Running total of every value in _reservations; each mutation below updates both in the same
    /// critical section so they never drift apart.
    /// </summary>
    private decimal _totalReserved;

    public decimal TotalReserved
    {
        get
        {
            // This locks the semaphore object as a monitor, which does not exclude callers holding
            // _gate through WaitAsync, so the read is not ordered against those mutations.
            lock (_gate) return _totalReserved;
        }
    }

    /// <summary>
    /// Attempts to reserve <paramref name="amount"/> for <paramref name="botId"/>.
    /// Returns the reserved amount, or 0 if the full amount is not available.
    /// </summary>
    public async Task<decimal> TryReserveAsync(
        string botId, decimal amount, decimal nominalAvailableCash,
        CancellationToken ct = default)
    {
        // Cancellation before the gate is acquired throws and leaves no reservation and no release
        // to undo.
        await _gate.WaitAsync(ct);
        try
        {
            // Example: nominal 10,000 with 7,000 already reserved leaves 3,000, so a 3,500 request
            // returns 0 and a 3,000 request succeeds.
            var effectiveAvailable = nominalAvailableCash - _totalReserved;
            // All or nothing: a partial amount is never reserved, and a non-positive amount always
            // passes this check.
            if (amount > effectiveAvailable)
                return 0m; // cannot reserve this much

            // Add to existing reservation for this bot (a bot may place multiple orders)
            _reservations[botId] = _reservations.TryGetValue(botId, out var existing)
                ? existing + amount
                : amount;
            // The returned value equals the request, so callers can treat 0 as rejection only when
            // they never ask for 0.
            _totalReserved += amount;

            return amount;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Releases a bot's reservation.  Call this when the order fills, is cancelled,
    /// or the bot stops.
    /// </summary>
    public async Task ReleaseAsync(string botId, decimal? actualCost = null,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Remove the bot's existing reservation
            _reservations.TryRemove(botId, out var existing);
            // TryRemove leaves existing at 0 for an unknown bot, so releasing twice or for a
            // stranger subtracts nothing.
            _totalReserved -= existing;

            // If an actual cost is known (order filled), re-add just that amount
            if (actualCost.HasValue && actualCost.Value > 0m)
            {
                // A filled order keeps its actual cost reserved, replacing rather than adding to
                // the previous amount.
                _reservations[botId] = actualCost.Value;
                _totalReserved += actualCost.Value;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Adjusts a bot's reservation to a new amount (e.g. after a partial fill or order update).
    /// </summary>
    public async Task AdjustAsync(string botId, decimal newAmount, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            _reservations.TryGetValue(botId, out var oldAmount);
            // Zero or a negative amount removes the entry instead of storing a non-positive
            // reservation.
            if (newAmount <= 0m)
            {
                _reservations.TryRemove(botId, out _);
                _totalReserved -= oldAmount;
            }
            else
            {
                _reservations[botId] = newAmount;
                // Only the difference is applied, e.g. 500 to 300 lowers the total by 200; an
                // unknown bot starts from 0.
                _totalReserved += newAmount - oldAmount;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Clears a bot's reservation entirely — use when the bot stops.
    /// </summary>
    public async Task ClearAsync(string botId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            _reservations.TryRemove(botId, out var removed);
            _totalReserved -= removed;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns the effective cash available for new reservations:
    /// nominal cash minus all active reservations.
    /// </summary>
    public decimal GetEffectiveAvailable(decimal nominalCash) => nominalCash - TotalReserved;
}
