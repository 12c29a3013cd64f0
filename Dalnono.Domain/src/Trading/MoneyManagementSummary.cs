/*
 * Immutable snapshot that mixes configured sizing settings with observed run state, such as
 * triggered steps, largest order size, limit hits, block reason and after-max-step cooldown
 * details. SyncConfig refreshes only the configured settings from a MoneyManagementConfig and
 * keeps the run state.
 */
namespace Dalnono.Domain.Trading;

/// <summary>
/// A default instance means fixed sizing, a multiplier of 1, zero limits and a Block action, with
/// no recorded steps or hits.
/// </summary>
public sealed record MoneyManagementSummary(
    PositionSizingMode Mode = PositionSizingMode.Fixed,
    MoneyManagementBaseSizingMode BaseSizingMode = MoneyManagementBaseSizingMode.FixedAmount,
    decimal BaseOrderSize = 0m,
    decimal BaseOrderPercent = 0m,
    decimal Multiplier = 1m,
    int MaxSteps = 0,
    int ActualTriggeredSteps = 0,
    decimal MaxActualOrderSize = 0m,
    bool HitMaxPositionRatioLimit = false,
    bool HitMaxSteps = false,
    bool HitMaxSequenceNotional = false,
    bool HitMaxTotalPositionRatio = false,
    decimal MaxPositionRatio = 0m,
    decimal MaxTotalPositionRatio = 0m,
    decimal MaxSequenceNotional = 0m,
    AfterMaxStepAction AfterMaxStepAction = AfterMaxStepAction.Block,
    bool ContinueAtMaxStep = false,
    string? BlockReason = null,
    DateTimeOffset? AfterMaxStepCooldownUntilUtc = null,
    int? AfterMaxStepCooldownRemainingSeconds = null,
    AfterMaxStepAction LastAfterMaxStepAction = AfterMaxStepAction.Block,
    DateTimeOffset? LastAfterMaxStepTriggeredAtUtc = null,
    string? LastAfterMaxStepReason = null)
{
    /// <summary>
    /// Returns a copy through `with` and leaves this instance unchanged. Only the eleven settings
    /// copied from config are replaced. Counters, hit flags, BlockReason, cooldown and last-action
    /// fields carry over, so a config change does not reset them.
    /// </summary>
    public MoneyManagementSummary SyncConfig(MoneyManagementConfig config) =>
        this with
        {
            Mode = config.Mode,
            BaseSizingMode = config.BaseSizingMode,
            BaseOrderSize = config.BaseOrderSize,
            BaseOrderPercent = config.BaseOrderPercent,
            Multiplier = config.Multiplier,
            MaxSteps = config.MaxSteps,
            MaxPositionRatio = config.MaxPositionRatio,
            MaxTotalPositionRatio = config.MaxTotalPositionRatio,
            MaxSequenceNotional = config.MaxSequenceNotional,
            AfterMaxStepAction = config.AfterMaxStepAction,
            ContinueAtMaxStep = config.ContinueAtMaxStep
        };
}
