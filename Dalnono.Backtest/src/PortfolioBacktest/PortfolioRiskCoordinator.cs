/*
 * Tracks portfolio-level risk during a backtest from equity updates and entry requests. The caller
 * feeds equity through UpdateState in time order, asks CheckEntry before opening a position,
 * reports open position counts through ObserveOpenPositions, and takes a snapshot with ToReport.
 * The coordinator's state (day-start equity, peak equity and the daily-loss latch) carries across
 * calls, and Trigger records only the first reason and time. PortfolioChildRiskProfile derives a
 * profile whose limits are replaced by very large constants.
 */
namespace Dalnono.Backtest.PortfolioBacktest;

using Dalnono.Domain.Risk;

public static class PortfolioChildRiskProfile
{
    public const int UnlimitedPositions = int.MaxValue;
    public const decimal UnboundedPercent = 1_000_000m;

    /// <summary>
    /// A null profile returns null; otherwise a "custom" profile is built that keeps only
    /// PresetName and MaxFundingCost from the configured one and passes the unlimited constants and
    /// nulls in every other slot.
    /// </summary>
    public static RiskProfile? Create(RiskProfile? configured)
    {
        if (configured is null)
        {
            return null;
        }

        return new RiskProfile(
            "custom",
            configured.PresetName,
            UnlimitedPositions,
            UnboundedPercent,
            UnboundedPercent,
            null,
            null,
            configured.MaxFundingCost);
    }
}

public sealed record PortfolioRiskReport(
    int? ConfiguredMaxPositions,
    int MaxConcurrentPositions,
    decimal MaxDailyLossPercent,
    decimal MaxDrawdownPercent,
    bool RiskTriggered,
    string? TriggerReason,
    System.DateTimeOffset? FirstTriggerTime,
    int RejectedOpenCount,
    bool DailyLossTriggered,
    bool DrawdownTriggered);

public sealed class PortfolioRiskCoordinator
{
    public const string ReasonMaxPositions = "max_positions";
    public const string ReasonDailyLoss = "daily_loss";
    public const string ReasonMaxDrawdown = "max_drawdown";

    private readonly RiskProfile? _profile;
    private decimal _dayStartEquity;
    private decimal _lastEquity;
    private DateTime? _currentDay;
    private decimal _peakEquity;
    private bool _hasEquity;
    private bool _dailyLossLatched;

    /// <summary>
    /// With a null profile the statistics are still tracked, but nothing triggers and CheckEntry
    /// always allows the entry.
    /// </summary>
    public PortfolioRiskCoordinator(RiskProfile? profile, decimal initialEquity)
    {
        _profile = profile?.Normalize();
        _dayStartEquity = initialEquity;
        _lastEquity = initialEquity;
        _peakEquity = initialEquity;
    }

    public int? ConfiguredMaxPositions => _profile?.MaxPositions;
    public bool RiskTriggered { get; private set; }
    public string? TriggerReason { get; private set; }
    public DateTimeOffset? FirstTriggerTime { get; private set; }
    public int RejectedOpenCount { get; private set; }
    public bool DailyLossTriggered { get; private set; }
    public bool DrawdownTriggered { get; private set; }
    public int MaxConcurrentPositions { get; private set; }
    public decimal MaxDailyLossPercentObserved { get; private set; }
    public decimal MaxDrawdownPercentObserved { get; private set; }

    public void UpdateState(DateTimeOffset time, decimal equity)
    {
        // Days are split on the UTC date. On the first update the day-start equity is this
        // update's equity rather than initialEquity; on each later new day it is the last equity
        // seen on the previous day. The daily latch resets on each new day, but DailyLossTriggered
        // stays set.
        var day = time.UtcDateTime.Date;
        if (_currentDay != day)
        {
            _dayStartEquity = _hasEquity ? _lastEquity : equity;
            _currentDay = day;
            _dailyLossLatched = false;
        }

        _hasEquity = true;
        _lastEquity = equity;
        if (equity > _peakEquity) _peakEquity = equity;

        if (_dayStartEquity > 0m)
        {
            // For example, a day start of 1000 and equity of 950 give a 5% loss; gains clamp to 0,
            // and the configured limit is inclusive.
            var dailyLoss = Math.Max(0m, (_dayStartEquity - equity) / _dayStartEquity * 100m);
            if (dailyLoss > MaxDailyLossPercentObserved) MaxDailyLossPercentObserved = dailyLoss;
            if (_profile is not null && _profile.MaxDailyLossPercent > 0m && dailyLoss >= _profile.MaxDailyLossPercent)
            {
                _dailyLossLatched = true;
                Trigger(time, ReasonDailyLoss);
                DailyLossTriggered = true;
            }
        }

        if (_peakEquity > 0m)
        {
            // The peak is raised before this line, so the drawdown is never negative; a peak of
            // 1200 and equity of 900 give 25%.
            var drawdown = (_peakEquity - equity) / _peakEquity * 100m;
            if (drawdown > MaxDrawdownPercentObserved) MaxDrawdownPercentObserved = drawdown;
            if (_profile is not null && _profile.MaxDrawdownPercent > 0m && drawdown >= _profile.MaxDrawdownPercent)
            {
                Trigger(time, ReasonMaxDrawdown);
                DrawdownTriggered = true;
            }
        }
    }

    /// <summary>
    /// Checks run in order: position limit, then daily-loss latch, then drawdown, and the first one
    /// that fails decides the reason and increments RejectedOpenCount. A drawdown trigger blocks
    /// entries for the rest of the run, while the daily latch blocks them only until the first
    /// update of the next UTC day. An allowed entry returns an empty reason.
    /// </summary>
    public bool CheckEntry(DateTimeOffset time, int openPositions, out string? reason)
    {
        if (_profile is not null)
        {
            if (_profile.MaxPositions > 0 && openPositions >= _profile.MaxPositions)
            {
                Trigger(time, ReasonMaxPositions);
                RejectedOpenCount++;
                reason = ReasonMaxPositions;
                return false;
            }
            if (_dailyLossLatched)
            {
                RejectedOpenCount++;
                reason = ReasonDailyLoss;
                return false;
            }
            if (DrawdownTriggered)
            {
                RejectedOpenCount++;
                reason = ReasonMaxDrawdown;
                return false;
            }
        }
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Keeps only the highest count seen.
    /// </summary>
    public void ObserveOpenPositions(int openPositions)
    {
        if (openPositions > MaxConcurrentPositions) MaxConcurrentPositions = openPositions;
    }

    public PortfolioRiskReport ToReport() => new(
        ConfiguredMaxPositions,
        MaxConcurrentPositions,
        MaxDailyLossPercentObserved,
        MaxDrawdownPercentObserved,
        RiskTriggered,
        TriggerReason,
        FirstTriggerTime,
        RejectedOpenCount,
        DailyLossTriggered,
        DrawdownTriggered);

    /// <summary>
    /// The first trigger wins; later reasons and times do not overwrite it.
    /// </summary>
    private void Trigger(DateTimeOffset time, string reason)
    {
        if (RiskTriggered) return;
        RiskTriggered = true;
        TriggerReason = reason;
        FirstTriggerTime = time;
    }
}
