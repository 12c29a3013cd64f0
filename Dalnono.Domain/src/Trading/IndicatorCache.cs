using System;
using System.Collections.Concurrent;

namespace Dalnono.Domain.Trading;

/// <summary>
/// Simple indicator value cache keyed by a string composed of indicator type, instrument identity, index, and period.
/// Thread-safe. Scope is owned by the caller (typically per strategy runtime).
/// </summary>
public sealed class IndicatorCache
{
    /// <summary>
    /// Null results are stored as entries, so a null is not recomputed on later calls.
    /// </summary>
    private readonly ConcurrentDictionary<string, decimal?> _store = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns the cached value for <paramref name="key"/>, or computes and stores it via
    /// <paramref name="computer"/> if not present. Null values are cached as well.
    /// </summary>
    public decimal? GetOrCompute(string key, Func<decimal?> computer)
    {
        // Under concurrent first access the computer may run more than once for a key; only one
        // result is kept.
        return _store.GetOrAdd(key, _ => computer());
    }

    public int Count => _store.Count;
}
