/*
 * Immutable records for a trade comparison: one trade's fields, the tolerances and per-field
 * switches for comparing, one field-level mismatch, and a report with counts and mismatches. Only
 * the options record computes anything, a time tolerance.
 */
namespace Dalnono.Backtest.ExternalValidation;

public sealed record DalnonoTradeRecord(
    int TradeNo,
    string Symbol,
    string Direction,
    DateTimeOffset EntryTime,
    DateTimeOffset ExitTime,
    decimal EntryPrice,
    decimal ExitPrice,
    decimal Quantity,
    decimal NetPnL);

/// <summary>
/// Every per-field comparison switch defaults to true; price and quantity tolerances default to
/// zero and the PnL tolerance to 0.01.
/// </summary>
public sealed record TradeComparisonOptions
{
    public TimeSpan? TimeTolerance { get; init; }
    public int? TimeToleranceBars { get; init; }
    public TimeSpan? BarDuration { get; init; }
    public decimal PriceTolerance { get; init; } = 0m;
    public decimal PnLTolerance { get; init; } = 0.01m;
    public decimal QuantityTolerance { get; init; } = 0m;
    public bool CompareDirection { get; init; } = true;
    public bool CompareEntryTime { get; init; } = true;
    public bool CompareExitTime { get; init; } = true;
    public bool CompareEntryPrice { get; init; } = true;
    public bool CompareExitPrice { get; init; } = true;
    public bool ComparePnL { get; init; } = true;

    public TimeSpan EffectiveTimeTolerance
    {
        get
        {
            // An explicit TimeTolerance wins even when bar settings are also set.
            if (TimeTolerance.HasValue) return TimeTolerance.Value;
            // Bars times bar duration, e.g. 3 bars of 5 minutes gives 15 minutes; zero or negative
            // bars, or no BarDuration, falls through to zero.
            if (TimeToleranceBars.HasValue && TimeToleranceBars.Value > 0 && BarDuration.HasValue)
                return TimeSpan.FromTicks(BarDuration.Value.Ticks * TimeToleranceBars.Value);
            return TimeSpan.Zero;
        }
    }
}

public sealed record TradeMismatch(
    int TradeIndex,
    string FieldName,
    string DalnonoValue,
    string ExternalValue,
    string Difference,
    string Severity,
    string PossibleReason);

public sealed record TradeComparisonReport(
    bool IsMatched,
    int DalnonoTradeCount,
    int ExternalTradeCount,
    int MatchedCount,
    IReadOnlyList<TradeMismatch> Mismatches,
    string Summary);
