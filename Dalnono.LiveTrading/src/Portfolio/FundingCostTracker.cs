using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalnono.LiveTrading.Portfolio;

/// <summary>
/// Accumulated log of a single funding event applied to a position.
/// </summary>
public sealed record FundingCostEntry(
    string Symbol,
    decimal Cost,
    DateTimeOffset Timestamp,
    decimal? Rate);

/// <summary>
/// Centralised funding cost tracker.  Accumulates funding payments keyed by symbol
/// and maintains an ordered log of recent entries for real-time consumption by
/// strategies and the dashboard.
///
/// Thread-safe via an internal lock — multiple exchange callbacks may report
/// funding events concurrently.
/// </summary>
public sealed class FundingCostTracker
{
    /// <summary>
    /// Per-symbol totals are never trimmed, unlike _recentEntries, so they cover every event since
    /// the last Reset.
    /// </summary>
    private readonly Dictionary<string, decimal> _cumulativeFunding =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Insertion order is arrival order, not timestamp order, so the oldest-removed entry is the
    /// first recorded one.
    /// </summary>
    private readonly List<FundingCostEntry> _recentEntries = [];
    private readonly object _gate = new();

    /// <summary>
    /// Total cumulative funding cost across all symbols (positive = net cost to the trader).
    /// </summary>
    public decimal TotalFundingCost
    {
        get
        {
            lock (_gate)
                return _cumulativeFunding.Values.Sum();
        }
    }

    /// <summary>
    /// Records a funding event for the specified symbol.
    /// </summary>
    /// <param name="symbol">The trading pair (e.g. "BTCUSDT_PERP").</param>
    /// <param name="cost">Positive = paid, negative = received.</param>
    /// <param name="timestamp">The exchange-reported funding timestamp.</param>
    /// <param name="rate">The realised funding rate (optional).</param>
    public void Record(string symbol, decimal cost, DateTimeOffset timestamp, decimal? rate = null)
    {
        // Blank symbols are dropped silently and counted nowhere.
        if (string.IsNullOrWhiteSpace(symbol))
            return;

        lock (_gate)
        {
            // Duplicate reports of the same event are both added; nothing here deduplicates by
            // timestamp.
            _cumulativeFunding[symbol] = _cumulativeFunding.TryGetValue(symbol, out var existing)
                ? existing + cost
                : cost;

            _recentEntries.Add(new FundingCostEntry(symbol, cost, timestamp, rate));

            // Keep a bounded log to prevent unbounded memory growth.
            const int maxEntries = 100;
            // At most one entry is dropped per call, which keeps the log at 100 because it grows
            // by one per call.
            if (_recentEntries.Count > maxEntries)
                _recentEntries.RemoveAt(0);
        }
    }

    /// <summary>
    /// Returns the cumulative funding cost for a specific symbol.
    /// </summary>
    public decimal GetFundingCost(string symbol)
    {
        // A symbol never recorded, or removed by Reset, reads as 0.
        lock (_gate)
            return _cumulativeFunding.TryGetValue(symbol, out var cost) ? cost : 0m;
    }

    /// <summary>
    /// Returns a snapshot of recent funding entries (for UI display and audit).
    /// </summary>
    public IReadOnlyList<FundingCostEntry> GetRecentEntries()
    {
        // A copy is returned so callers can enumerate it without holding the lock while Record
        // mutates the list.
        lock (_gate)
            return [.. _recentEntries];
    }

    /// <summary>
    /// Returns the funding cost of the specified symbol for the specified calendar date (UTC),
    /// taken from the recent entries.
    /// </summary>
    public decimal GetFundingCostForDate(string symbol, DateTime date)
    {
        // Only the last 100 entries across all symbols are searched, so older events on a date are
        // missing from this sum; date's Kind is ignored and only its calendar part compared with
        // the UTC date.
        lock (_gate)
            return _recentEntries
                .Where(e => e.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase)
                            && e.Timestamp.UtcDateTime.Date == date.Date)
                .Sum(e => e.Cost);
    }

    /// <summary>
    /// Returns the funding cost of the specified symbol within the half-open time range
    /// [<paramref name="start"/>, <paramref name="end"/>), taken from the recent entries.
    /// </summary>
    public decimal GetFundingCostForRange(string symbol, DateTimeOffset start, DateTimeOffset end)
    {
        // Also limited to the retained 100 entries, so the result can be lower than the cumulative
        // total for the same period.
        lock (_gate)
            return _recentEntries
                .Where(e => e.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase)
                            && e.Timestamp >= start && e.Timestamp < end)
                .Sum(e => e.Cost);
    }

    /// <summary>
    /// Resets all accumulated tracking (e.g. on a new backtest run or account reset).
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            _cumulativeFunding.Clear();
            _recentEntries.Clear();
        }
    }
}
