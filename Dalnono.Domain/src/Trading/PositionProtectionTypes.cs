/*
 * Holds a position's protection rules (stop losses, take profits, trailing exits, time and bar
 * limits) as one immutable settings record, plus the result of deciding whether a position may
 * open. Normalize yields a copy with negative amounts clamped to zero and invalid periods or
 * ratios replaced by defaults. The creation result is meant to be built through Allow or Deny, so
 * ShouldOpen and DenyReason stay consistent.
 */
namespace Dalnono.Domain.Trading;

public sealed record PositionProtectionSettings(
    bool EnableStopLoss,
    decimal StopLossPercent,
    bool EnableAtrStopLoss,
    int AtrStopLossPeriod,
    decimal AtrStopLossMultiplier,
    bool EnableStructureStopLoss,
    StructureStopLossConfig? StructureStopLoss,
    bool EnableTakeProfit,
    decimal TakeProfitPercent,
    bool EnableTimeStop,
    int TimeStopMinutes,
    bool EnableTrailingTakeProfit,
    decimal TrailingTakeProfitPercent,
    decimal TrailingActivationProfitPercent = 0m,
    decimal TrailingDrawdownPercent = 0m,
    bool EnableMaxLossCap = false,
    decimal MaxLossCapPercent = 0m,
    bool EnableMovingAverageStopLoss = false,
    int MovingAverageStopLossPeriod = 20,
    int MovingAverageStopLossConfirmationBars = 1,
    decimal MovingAverageStopLossBufferPercent = 0.5m,
    bool EnableRiskRewardTakeProfit = false,
    decimal RiskRewardTakeProfitRatio = 2m,
    int? MaxHoldingBars = null)
{
    /// <summary>
    /// Every rule is off and MaxHoldingBars is null, so IsEnabled is false; ATR period 14,
    /// multiplier 2 and 240 minutes are kept only as values to use if those rules are switched on.
    /// </summary>
    public static PositionProtectionSettings None => new(
        false,
        0m,
        false,
        14,
        2m,
        false,
        null,
        false,
        0m,
        false,
        240,
        false,
        0m);

    /// <summary>
    /// Any non-null MaxHoldingBars counts, even zero or negative; Normalize turns those into null,
    /// so the result can differ before and after normalizing.
    /// </summary>
    public bool IsEnabled =>
        EnableStopLoss
        || EnableAtrStopLoss
        || EnableStructureStopLoss
        || EnableTakeProfit
        || EnableTimeStop
        || EnableTrailingTakeProfit
        || EnableMaxLossCap
        || EnableMovingAverageStopLoss
        || EnableRiskRewardTakeProfit
        || MaxHoldingBars.HasValue;

    /// <summary>
    /// Percentages and the buffer are clamped at zero, while periods, the ATR multiplier and the
    /// risk-reward ratio fall back to their defaults when zero or negative.
    /// </summary>
    public PositionProtectionSettings Normalize()
    {
        var trailingActivationProfitPercent = TrailingActivationProfitPercent < 0m ? 0m : TrailingActivationProfitPercent;
        var trailingTakeProfitPercent = TrailingTakeProfitPercent < 0m ? 0m : TrailingTakeProfitPercent;
        // A positive drawdown wins over the trailing take-profit percent, and both fields then
        // hold the same value: drawdown 0 with trailing 1.5 gives 1.5 for both, while drawdown 2
        // gives 2 for both.
        var normalizedTrailingOffset = TrailingDrawdownPercent > 0m
            ? TrailingDrawdownPercent
            : trailingTakeProfitPercent;

        // When structure stop loss is enabled but no config exists, a zeroed config is created so
        // the rule always has one; TimeStopMinutes is only defaulted when the time stop is
        // enabled.
        return this with
        {
            StopLossPercent = StopLossPercent < 0m ? 0m : StopLossPercent,
            AtrStopLossPeriod = AtrStopLossPeriod <= 0 ? 14 : AtrStopLossPeriod,
            AtrStopLossMultiplier = AtrStopLossMultiplier <= 0m ? 2m : AtrStopLossMultiplier,
            StructureStopLoss = EnableStructureStopLoss
                ? (StructureStopLoss ?? new StructureStopLossConfig(0, 0, default, 0m, default, false)).Normalize()
                : StructureStopLoss?.Normalize(),
            TakeProfitPercent = TakeProfitPercent < 0m ? 0m : TakeProfitPercent,
            TimeStopMinutes = EnableTimeStop && TimeStopMinutes <= 0 ? 240 : TimeStopMinutes,
            MaxHoldingBars = MaxHoldingBars is > 0 ? MaxHoldingBars : null,
            TrailingTakeProfitPercent = normalizedTrailingOffset,
            TrailingActivationProfitPercent = trailingActivationProfitPercent,
            TrailingDrawdownPercent = normalizedTrailingOffset < 0m ? 0m : normalizedTrailingOffset,
            MaxLossCapPercent = MaxLossCapPercent < 0m ? 0m : MaxLossCapPercent,
            MovingAverageStopLossPeriod = MovingAverageStopLossPeriod <= 0 ? 20 : MovingAverageStopLossPeriod,
            MovingAverageStopLossConfirmationBars = MovingAverageStopLossConfirmationBars <= 0 ? 1 : MovingAverageStopLossConfirmationBars,
            MovingAverageStopLossBufferPercent = MovingAverageStopLossBufferPercent < 0m ? 0m : MovingAverageStopLossBufferPercent,
            RiskRewardTakeProfitRatio = RiskRewardTakeProfitRatio <= 0m ? 2m : RiskRewardTakeProfitRatio
        };
    }
}

public sealed record PositionProtectionCreationResult(
    bool ShouldOpen,
    string? DenyReason,
    PositionProtection? Protection,
    string? FallbackNote = null)
{
    public static PositionProtectionCreationResult Allow(
        PositionProtection? protection = null,
        string? fallbackNote = null) =>
        new(true, null, protection, fallbackNote);

    /// <summary>
    /// A denial never carries a protection or a fallback note.
    /// </summary>
    public static PositionProtectionCreationResult Deny(string reason) =>
        new(false, reason, null);
}
