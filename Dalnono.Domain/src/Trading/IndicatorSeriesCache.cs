using System;
using System.Collections.Generic;
using Dalnono.Domain.Market.Entities;

namespace Dalnono.Domain.Trading;

/// <summary>
/// Caches full indicator value series so that sequential per-bar queries reuse
/// previously computed values instead of recomputing from scratch.
/// Scope is owned by the strategy runtime.
/// </summary>
public sealed class IndicatorSeriesCache
{
    private sealed class CachedSeries
    {
        public List<decimal?> Values { get; set; } = [];
        public long OpenTimeTicks { get; set; }
    }

    /// <summary>
    /// Each series keeps the first bar's open time it was built on, so a shifted history rebuilds
    /// every key, whichever key saw the shift first.
    /// </summary>
    private readonly Dictionary<string, CachedSeries> _series = new(StringComparer.Ordinal);

    /// <summary>
    /// Gets the indicator series up to (and including) <paramref name="targetIndex"/>.
    /// If new history is detected (list changed), the series is rebuilt.
    /// Otherwise only the delta from the last computed bar is calculated.
    /// </summary>
    public IReadOnlyList<decimal?> GetOrUpdateSeries(
        string key,
        IReadOnlyList<Candle> history,
        int targetIndex,
        Func<IReadOnlyList<Candle>, int, int, List<decimal?>> computer)
    {
        var historyCount = history.Count;
        var needsRebuild = false;

        if (!_series.TryGetValue(key, out var cached))
        {
            cached = new CachedSeries();
            _series[key] = cached;
            needsRebuild = true;
        }
        else if (historyCount < cached.Values.Count)
        {
            needsRebuild = true;
        }
        else if (history.Count > 0 && cached.Values.Count > 0)
        {
            // A different first bar means the window shifted or was
            // swapped, so indices moved and the values must be rebuilt.
            if (history[0].OpenTime.Ticks != cached.OpenTimeTicks)
            {
                needsRebuild = true;
            }
        }

        if (needsRebuild)
        {
            // The computer must return values for indices 0 through targetIndex so the list index
            // matches the candle index.
            cached.Values = computer(history, 0, targetIndex);
        }
        else if (targetIndex >= cached.Values.Count)
        {
            // Only the missing tail is computed; e.g. 50 cached values and target 59 ask for
            // indices 50 through 59 and append them.
            var fromIndex = Math.Max(0, cached.Values.Count);
            var delta = computer(history, fromIndex, targetIndex);
            cached.Values.AddRange(delta);
        }

        cached.OpenTimeTicks = history.Count > 0 ? history[0].OpenTime.Ticks : 0L;

        return cached.Values;
    }

    /// <summary>
    /// Returns whether the cached series for <paramref name="key"/> is stale
    /// (full rebuild required due to new history detection).
    /// </summary>
    public bool NeedsFullRebuild(IReadOnlyList<Candle> history, string key)
    {
        if (!_series.TryGetValue(key, out var cached))
        {
            return true;
        }

        if (history.Count == 0)
        {
            return true;
        }

        if (cached.Values.Count == 0)
        {
            return true;
        }

        return history[0].OpenTime.Ticks != cached.OpenTimeTicks;
    }

    /// <summary>
    /// Clears all cached series.
    /// </summary>
    public void Clear()
    {
        _series.Clear();
    }

    public int Count => _series.Count;
}
