/*
 * Checks a replay's trade list against a backtest's trade summaries and builds a report of every
 * difference found. Compare pairs trades by their position in the two lists, so trade i of one
 * side is only ever compared with trade i of the other. A difference in trade count is reported
 * once, and the surplus trades on the longer side are not compared. CompareTrade runs the time,
 * decimal and close-reason checks for one pair, each appending to a single shared mismatch list.
 * Compare counts a pair as matched when that list did not grow during its check.
 */
namespace Dalnono.Backtest.ExternalValidation;

using Dalnono.Domain.Backtest;
using Dalnono.Domain.Trading;

/// <summary>
/// Every tolerance defaults to zero, so with default options any nonzero difference counts as a
/// mismatch; a difference exactly equal to the tolerance passes.
/// </summary>
public sealed record BacktestReplayComparisonOptions
{
    public TimeSpan TimeTolerance { get; init; } = TimeSpan.Zero;
    public decimal PriceTolerance { get; init; }
    public decimal PnLTolerance { get; init; }
    public decimal QuantityTolerance { get; init; }
}

public sealed class BacktestReplayComparisonEngine
{
    public BacktestReplayComparisonReport Compare(
        BacktestResult backtestResult,
        IReadOnlyList<TradeSummary> replayTrades,
        BacktestReplayComparisonOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(backtestResult);
        ArgumentNullException.ThrowIfNull(replayTrades);
        options ??= new BacktestReplayComparisonOptions();

        var original = backtestResult.TradeSummaries;
        var mismatches = new List<BacktestReplayMismatch>();
        // The count mismatch uses trade index 0, which per-trade mismatches never use because
        // their indexes start at 1.
        if (original.Count != replayTrades.Count)
        {
            mismatches.Add(new BacktestReplayMismatch(
                0,
                "TradeCount",
                original.Count.ToString(),
                replayTrades.Count.ToString(),
                Math.Abs(original.Count - replayTrades.Count).ToString(),
                "成交语义不同、信号去重不同或持仓状态不同。"));
        }

        // Only the overlapping prefix is compared: with 5 backtest trades and 3 replay trades,
        // trades 1 to 3 are checked and the report still carries the counts 5 and 3.
        var compareCount = Math.Min(original.Count, replayTrades.Count);
        var matchedCount = 0;
        for (var i = 0; i < compareCount; i++)
        {
            var before = mismatches.Count;
            CompareTrade(i + 1, original[i], replayTrades[i], options, mismatches);
            // A trade counts as matched only if none of its field checks appended a mismatch.
            if (mismatches.Count == before) matchedCount++;
        }

        // The count mismatch also makes the result inconsistent, so in the 5-versus-3 case the
        // report is inconsistent even when all 3 compared trades match.
        var isConsistent = mismatches.Count == 0;
        return new BacktestReplayComparisonReport(
            isConsistent,
            original.Count,
            replayTrades.Count,
            matchedCount,
            mismatches,
            isConsistent ? $"Matched {matchedCount} trade(s)." : $"Matched {matchedCount} of {compareCount} compared trade(s), with {mismatches.Count} mismatch(es).");
    }

    private static void CompareTrade(
        int tradeIndex,
        TradeSummary backtest,
        TradeSummary replay,
        BacktestReplayComparisonOptions options,
        ICollection<BacktestReplayMismatch> mismatches)
    {
        CompareTime(tradeIndex, "EntryTime", backtest.OpenedAt, replay.OpenedAt, options.TimeTolerance, mismatches);
        CompareTime(tradeIndex, "ExitTime", backtest.ClosedAt, replay.ClosedAt, options.TimeTolerance, mismatches);
        CompareDecimal(tradeIndex, nameof(TradeSummary.EntryPrice), backtest.EntryPrice, replay.EntryPrice, options.PriceTolerance, mismatches, "成交语义不同、数据源不同或滑点不同。");
        CompareDecimal(tradeIndex, nameof(TradeSummary.ExitPrice), backtest.ExitPrice, replay.ExitPrice, options.PriceTolerance, mismatches, "成交语义不同、止损触发规则不同或滑点不同。");
        CompareDecimal(tradeIndex, nameof(TradeSummary.Quantity), backtest.Quantity, replay.Quantity, options.QuantityTolerance, mismatches, "仓位状态不同或资金规则不同。");
        CompareDecimal(tradeIndex, "PnL", backtest.RealizedPnl, replay.RealizedPnl, options.PnLTolerance, mismatches, "手续费滑点不同、成交价不同或数量不同。");

        // Null close reasons become empty strings, so null and empty compare equal, and the
        // comparison ignores case.
        var backtestReason = backtest.CloseReason ?? string.Empty;
        var replayReason = replay.CloseReason ?? string.Empty;
        if (!string.Equals(backtestReason, replayReason, StringComparison.OrdinalIgnoreCase))
        {
            mismatches.Add(new BacktestReplayMismatch(
                tradeIndex,
                "ExitReason",
                backtestReason,
                replayReason,
                "different",
                "止损触发规则不同、出场信号不同或持仓状态不同。"));
        }
    }

    private static void CompareTime(
        int tradeIndex,
        string fieldName,
        DateTimeOffset backtest,
        DateTimeOffset replay,
        TimeSpan tolerance,
        ICollection<BacktestReplayMismatch> mismatches)
    {
        // Both times are converted to UTC before subtracting, so the same instant written with
        // different offsets gives a zero delta, and Duration makes the delta absolute; with a
        // one-minute tolerance, 10:00:30 against 10:00:00 gives 30 seconds and passes.
        var delta = (backtest.ToUniversalTime() - replay.ToUniversalTime()).Duration();
        if (delta <= tolerance) return;
        mismatches.Add(new BacktestReplayMismatch(
            tradeIndex,
            fieldName,
            ExternalValidationFormatting.Time(backtest),
            ExternalValidationFormatting.Time(replay),
            delta.ToString(),
            "成交语义不同或时间容差设置过小。"));
    }

    private static void CompareDecimal(
        int tradeIndex,
        string fieldName,
        decimal backtest,
        decimal replay,
        decimal tolerance,
        ICollection<BacktestReplayMismatch> mismatches,
        string possibleReason)
    {
        // With PriceTolerance 0.01, prices 100.00 and 100.02 give a delta of 0.02, which exceeds
        // 0.01, so a mismatch is added with both formatted values and the delta.
        var delta = Math.Abs(backtest - replay);
        if (delta <= tolerance) return;
        mismatches.Add(new BacktestReplayMismatch(
            tradeIndex,
            fieldName,
            ExternalValidationFormatting.Decimal(backtest),
            ExternalValidationFormatting.Decimal(replay),
            ExternalValidationFormatting.Decimal(delta),
            possibleReason));
    }
}
