namespace Dalnono.Domain.Trading;

/// <summary>
/// <para>
/// Money-management sizing math. Each step scales the base order size by the
/// configured multiplier; the step advances or resets as trades close.
/// </para>
/// <para>
/// Note: this math deals with logical order sizing. Money management is a
/// pure-function service; state lives in <see cref="MoneyManagementState"/>.
/// </para>
/// </summary>
public sealed class MoneyManagementService : IMoneyManagementService
{
    /// <summary>UTC clock seam for the after-max-step cooldown window (IClock is not in scope for the pure-function sizer).</summary>
    private readonly Func<DateTimeOffset> _utcNow;

    public MoneyManagementService(Func<DateTimeOffset>? utcNowProvider = null)
    {
        // The default reads the system clock. Passing a provider lets the cooldown window and
        // trigger stamps be driven by a fixed time.
        _utcNow = utcNowProvider ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// <paramref name="currentPositionNotional"/> takes part in the total-position cap below.
    /// It defaults to 0, in which case the cap counts only the new order.
    /// </summary>
    public (MoneyManagementCalculation Calculation, MoneyManagementSummary? UpdatedSummary) CalculateNextOrderSize(
        MoneyManagementConfig config,
        MoneyManagementState state,
        decimal accountEquity,
        MoneyManagementSummary? summary = null,
        decimal currentPositionNotional = 0m)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(state);

        var normalized = config.Normalize(config.BaseOrderSize);
        var equity = Math.Max(0m, accountEquity);
        // Resilience: a corrupted state blob (e.g., migration debris) may carry a
        // negative current step. Clamp to >= 0 before any exponent math runs — otherwise DecimalMath.Pow
        // throws ArgumentException on negative n and the sequencer-driven path falls through with no
        // sizing leg attached, degenerating the order to relative-notional sizing.
        var currentStep = Math.Clamp(state.CurrentMoneyStep, 0, normalized.MaxSteps);

        // The AfterMaxStepAction.CooldownThenReset mode stamps a
        // UTC cooldown window. Until <see cref="MoneyManagementState.AfterMaxStepCooldownUntilUtc"/>
        // elapses, refuse new entries with `HitMaxSteps=true` and a clear block reason
        // that the route/UI can surface as "cooling down — try again in <T>s".
        // Once the clock passes the cooldown-until instant we clear it at the next
        // CalculateNextOrderSize call and resume normal sizing — that's the practical
        // equivalent of a per-close timer, since the next CalculateNextOrderSize is
        // the very first call after the close.
        if (state.AfterMaxStepCooldownUntilUtc is { } cooldownUntilUtc)
        {
            var now = _utcNow();
            if (now < cooldownUntilUtc)
            {
                // Rounds up and floors at 1, so 0.2s left reads as "1s" and the block message
                // never says "0s" while entries are still refused.
                var remaining = (int)Math.Max(1, Math.Ceiling((cooldownUntilUtc - now).TotalSeconds));
                state.LastCalculatedOrderSize = 0m;
                var cooldownReason = $"Money management is cooling down after reaching MaxSteps ({normalized.MaxSteps}); " +
                    $"new entries are blocked for another {remaining}s until {cooldownUntilUtc:yyyy-MM-ddTHH:mm:ss.fffK}.";
                var cooldownSummary = StampCooldownOnSummary(
                    summary,
                    normalized,
                    currentStep,
                    cooldownUntilUtc,
                    remaining,
                    cooldownReason);
                return (new MoneyManagementCalculation(
                    0m,
                    HitMaxPositionRatioLimit: false,
                    IsBlocked: true,
                    BlockReason: cooldownReason,
                    HitMaxSteps: true), cooldownSummary);
            }

            // Cooldown elapsed — clear the stamp so the next AfterTradeClosed can re-arm it
            // fresh, and let this CalculateNextOrderSize proceed as a normal sizing call.
            state.AfterMaxStepCooldownUntilUtc = null;
            if (summary is not null)
            {
                summary = summary with
                {
                    AfterMaxStepCooldownUntilUtc = null,
                    AfterMaxStepCooldownRemainingSeconds = 0,
                };
            }
        }

        // MaxSteps guard: refuse to size past the configured ceiling unless AfterMaxStepAction is Hold.
        // Under ResetToBase / CooldownThenReset, entry is refused until <see cref="UpdateAfterTradeClosed"/>
        // performs the reset at the next trade close. Hold continues sizing at the capped multiplier.
        if (normalized.Mode != PositionSizingMode.Disabled
            && normalized.AfterMaxStepAction != AfterMaxStepAction.Hold
            && currentStep >= normalized.MaxSteps)
        {
            state.LastCalculatedOrderSize = 0m;
            var blockReason = normalized.AfterMaxStepAction == AfterMaxStepAction.ResetToBase
                ? $"Sizing step {currentStep} is at MaxSteps ({normalized.MaxSteps}) while AfterMaxStepAction is ResetToBase; refused entry until sequence resets."
                : normalized.AfterMaxStepAction == AfterMaxStepAction.CooldownThenReset
                    ? $"Sizing step {currentStep} is at MaxSteps ({normalized.MaxSteps}) while AfterMaxStepAction is CooldownThenReset; refused entry until next trade close triggers the cooldown."
                    : $"Sizing step {currentStep} reached MaxSteps ({normalized.MaxSteps}) and AfterMaxStepAction is Block; new entries are refused.";
            var blockedMaxSummary = UpdateSummary(summary, normalized, currentStep, 0m, false, hitMaxSteps: true, blockReason: blockReason);
            return (new MoneyManagementCalculation(0m, HitMaxPositionRatioLimit: false, IsBlocked: true, BlockReason: blockReason, HitMaxSteps: true), blockedMaxSummary);
        }

        // Base size resolution: absolute (default ON, back-compat preserving) or as a
        // percentage of current account equity. Both add the cumulative
        // rounding shortfall on top after the multiplier expansion.
        var rawOrderSizeBeforeExposureCap = (normalized.BaseSizingMode == MoneyManagementBaseSizingMode.EquityPercent
            ? equity * normalized.BaseOrderPercent
            : normalized.BaseOrderSize)
            * DecimalMath.Pow(normalized.Multiplier, currentStep)
            + state.CumulativeRoundingShortfall;
        // A MaxPositionRatio of 0 yields maxAllowed 0, which disables this cap instead of blocking
        // everything. The same applies when equity is 0 or negative, because it was floored to 0
        // above.
        var maxAllowed = equity * normalized.MaxPositionRatio;
        var hitLimit = maxAllowed > 0m && rawOrderSizeBeforeExposureCap > maxAllowed;
        var orderSizeAfterMaxPositionRatio = maxAllowed > 0m
            ? Math.Min(rawOrderSizeBeforeExposureCap, maxAllowed)
            : rawOrderSizeBeforeExposureCap;

        // MaxSequenceNotional cap. Reject when the running cumulative
        // sequence cost (state field, maintained on every Sizing-sourced entry)
        // plus this order would breach the configured ceiling.
        if (normalized.MaxSequenceNotional > 0m && state.CumulativeSequenceCost + orderSizeAfterMaxPositionRatio > normalized.MaxSequenceNotional)
        {
            state.LastCalculatedOrderSize = 0m;
            var blockReason = $"Sequence cost {state.CumulativeSequenceCost + orderSizeAfterMaxPositionRatio:0.########} would exceed MaxSequenceNotional {normalized.MaxSequenceNotional:0.########}.";
            var sequenceSummary = UpdateSummary(summary, normalized, currentStep, 0m, hitLimit, hitMaxSequenceNotional: true, blockReason: blockReason);
            return (new MoneyManagementCalculation(0m, HitMaxPositionRatioLimit: hitLimit, IsBlocked: true, BlockReason: blockReason, HitMaxSequenceNotional: true), sequenceSummary);
        }

        // MaxTotalPositionRatio cap. The aggregate of all currently-open
        // legs' notional plus this new order must not exceed equity * ratio. The open legs'
        // notional comes from <paramref name="currentPositionNotional"/>.
        if (normalized.MaxTotalPositionRatio > 0m && currentPositionNotional + orderSizeAfterMaxPositionRatio > equity * normalized.MaxTotalPositionRatio)
        {
            state.LastCalculatedOrderSize = 0m;
            var blockReason = $"Total position notional {currentPositionNotional + orderSizeAfterMaxPositionRatio:0.########} would exceed MaxTotalPositionRatio {normalized.MaxTotalPositionRatio:P} of equity.";
            var totalSummary = UpdateSummary(summary, normalized, currentStep, 0m, hitLimit, hitMaxTotalPositionRatio: true, blockReason: blockReason);
            return (new MoneyManagementCalculation(0m, HitMaxPositionRatioLimit: hitLimit, IsBlocked: true, BlockReason: blockReason, HitMaxTotalPositionRatio: true), totalSummary);
        }

        // Writes the clamped step back, so a negative or over-cap stored step is repaired on a
        // successful sizing call. The blocked paths above return before this and leave it as
        // stored.
        state.CurrentMoneyStep = currentStep;
        state.LastCalculatedOrderSize = orderSizeAfterMaxPositionRatio;
        // Hold flag is set only when the active mode is Hold AND we are at the cap.
        var isBlocked = normalized.Mode != PositionSizingMode.Disabled
            && normalized.AfterMaxStepAction == AfterMaxStepAction.Hold
            && currentStep >= normalized.MaxSteps;
        var updatedSummary = UpdateSummary(summary, normalized, currentStep, orderSizeAfterMaxPositionRatio, hitLimit, hitMaxSteps: isBlocked);
        return (new MoneyManagementCalculation(orderSizeAfterMaxPositionRatio, hitLimit, HitMaxSteps: isBlocked), updatedSummary);
    }

    /// <summary>
    /// Merge the outcome of a sizing call into the supplied summary: synced config, highest step and
    /// order size seen, sticky limit flags and the latest block reason.
    /// </summary>
    private static MoneyManagementSummary? UpdateSummary(
        MoneyManagementSummary? summary,
        MoneyManagementConfig normalized,
        int currentStep,
        decimal orderSize,
        bool hitPositionRatioLimit,
        bool hitMaxSteps = false,
        bool hitMaxSequenceNotional = false,
        bool hitMaxTotalPositionRatio = false,
        string? blockReason = null)
    {
        if (summary is null)
        {
            return null;
        }

        // The flags are sticky: once a limit is hit, later calls cannot clear it through this
        // method. A null blockReason keeps the previous reason. A null summary stays null, so
        // callers without one still get correct state updates.
        return summary.SyncConfig(normalized) with
        {
            ActualTriggeredSteps = Math.Max(summary.ActualTriggeredSteps, currentStep),
            MaxActualOrderSize = Math.Max(summary.MaxActualOrderSize, orderSize),
            HitMaxPositionRatioLimit = summary.HitMaxPositionRatioLimit || hitPositionRatioLimit,
            HitMaxSteps = summary.HitMaxSteps || hitMaxSteps,
            HitMaxSequenceNotional = summary.HitMaxSequenceNotional || hitMaxSequenceNotional,
            HitMaxTotalPositionRatio = summary.HitMaxTotalPositionRatio || hitMaxTotalPositionRatio,
            BlockReason = blockReason ?? summary.BlockReason,
        };
    }

    /// <summary>
    /// Stamp the post-cooldown-trigger snapshot onto the supplied summary so the dashboard can render
    /// "Cooling down (retry at T)" without inspecting state directly. Always sets HitMaxSteps since
    /// the cooldown only stamps on MaxSteps + CooldownThenReset combinations.
    /// </summary>
    private static MoneyManagementSummary? StampCooldownOnSummary(
        MoneyManagementSummary? summary,
        MoneyManagementConfig normalized,
        int currentStep,
        DateTimeOffset cooldownUntil,
        int remainingSeconds,
        string blockReason)
    {
        if (summary is null)
        {
            return null;
        }

        // Unlike UpdateSummary, this replaces BlockReason outright and leaves MaxActualOrderSize
        // untouched, because a cooling-down call sizes nothing.
        return summary.SyncConfig(normalized) with
        {
            ActualTriggeredSteps = Math.Max(summary.ActualTriggeredSteps, currentStep),
            HitMaxSteps = true,
            AfterMaxStepCooldownUntilUtc = cooldownUntil,
            AfterMaxStepCooldownRemainingSeconds = remainingSeconds,
            BlockReason = blockReason,
        };
    }

    /// <summary>
    /// Settle the matching step state field after a leg of this sizing instance closes. Returns the updated summary.
    /// </summary>
    public MoneyManagementSummary? UpdateAfterTradeClosed(
        MoneyManagementConfig config,
        MoneyManagementState state,
        decimal realizedPnl,
        MoneyManagementSummary? summary = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(state);

        var normalized = config.Normalize(config.BaseOrderSize);
        // Exactly zero PnL counts as BreakEven. Neither mode advances or resets the step on it, so
        // the sequence holds its place.
        var result = realizedPnl > 0m
            ? MoneyManagementTradeResult.Win
            : realizedPnl < 0m
                ? MoneyManagementTradeResult.Loss
                : MoneyManagementTradeResult.BreakEven;
        var currentStep = state.CurrentMoneyStep;

        switch (normalized.Mode)
        {
            case PositionSizingMode.Martingale:
                if (result == MoneyManagementTradeResult.Loss)
                {
                    currentStep++;
                }
                else if (result == MoneyManagementTradeResult.Win && normalized.ResetAfterWin)
                {
                    currentStep = 0;
                }

                break;
            case PositionSizingMode.AntiMartingale:
                if (result == MoneyManagementTradeResult.Win)
                {
                    currentStep++;
                }
                else if (result == MoneyManagementTradeResult.Loss && normalized.ResetAfterLoss)
                {
                    currentStep = 0;
                }

                break;
            // Disabled and any other mode always return to step 0, and the cleanup below then
            // clears the sequence accumulators.
            default:
                currentStep = 0;
                break;
        }

        // Only the close that would advance the step can trigger the after-max-step actions. A
        // Martingale win or an AntiMartingale loss never does, even when the step already sits at
        // MaxSteps.
        var hitMaxStepsAfterClose = (normalized.Mode == PositionSizingMode.Martingale && result == MoneyManagementTradeResult.Loss)
            || (normalized.Mode == PositionSizingMode.AntiMartingale && result == MoneyManagementTradeResult.Win);
        // Resilience: robust check — fire on currentStep >= MaxSteps, not strict ==.
        // A strict-equality check would miss the "stale step count above MaxSteps" case and leave the loop
        // unguarded against further growth. With the clamp from CalculateNextOrderSize already preventing
        // step > MaxSteps from reaching the lot-sizing math, this tightens the gate to also catch any
        // residual over-cap state.
        var atMaxStepsAfterClose = normalized.Mode != PositionSizingMode.Disabled
            && normalized.MaxSteps > 0
            && currentStep >= normalized.MaxSteps
            && hitMaxStepsAfterClose;

        if (atMaxStepsAfterClose && normalized.AfterMaxStepAction == AfterMaxStepAction.ResetToBase)
        {
            // reset_to_base is scoped to the looping mode only. If the trade that fired this
            // path does not advance the step (martingale-win or anti-martingale-loss) then
            // hitMaxStepsAfterClose is false and we never enter this branch. The reset logic below fires
            // only on the step-increment path (martingale-loss or anti-martingale-win) — i.e. exactly
            // when the looping mode is exhausting.
            currentStep = 0;
            // Clear the rounding-shortfall
            // bucket alongside the step reset. Carrying it across a reset leaks rounding residual into
            // the first trade of the next sequence. Stale non-zero values must not survive a sequence reset.
            state.CumulativeRoundingShortfall = 0m;
            // Also clear CumulativeSequenceCost alongside the rounding-shortfall reset.
            state.CumulativeSequenceCost = 0m;
            state.LastAfterMaxStepAction = AfterMaxStepAction.ResetToBase;
            state.LastAfterMaxStepTriggeredAtUtc = _utcNow();
            state.LastAfterMaxStepReason = $"{normalized.Mode} reached MaxSteps ({normalized.MaxSteps}); step reset to base.";
            // Clear any pre-existing cooldown stamp; a fresh trip can re-stamp.
            state.AfterMaxStepCooldownUntilUtc = null;
            if (summary is not null)
            {
                // BlockReason is cleared because the reset reopens entry at step 0 on the next
                // sizing call.
                summary = summary with
                {
                    HitMaxSteps = true,
                    BlockReason = null,
                    AfterMaxStepCooldownUntilUtc = null,
                    AfterMaxStepCooldownRemainingSeconds = 0,
                    LastAfterMaxStepAction = state.LastAfterMaxStepAction,
                    LastAfterMaxStepTriggeredAtUtc = state.LastAfterMaxStepTriggeredAtUtc,
                    LastAfterMaxStepReason = state.LastAfterMaxStepReason,
                };
            }
        }
        else if (atMaxStepsAfterClose && normalized.AfterMaxStepAction == AfterMaxStepAction.CooldownThenReset)
        {
            // Cooldown-then-reset semantics:
            //   - Reset the step (so the resumed sequence starts fresh).
            //   - Stamp AfterMaxStepCooldownUntilUtc = UtcNow + AfterMaxStepCooldownMinutes minutes.
            //   - The next CalculateNextOrderSize call will refuse new entries until that window closes
            //     (returns HitMaxSteps=true with a "cooling down — try again in <T>s" BlockReason the
            //     dashboard can surface). Once the clock passes, the stamp clears and normal sizing
            //     resumes — without IClock injection into the sizer (it stays pure), the natural
            //     re-check point is the next CalculateNextOrderSize call.
            //   - The loop-mode-only scope is preserved by the same hitMaxStepsAfterClose gate
            //     upstream.
            currentStep = 0;
            state.CumulativeRoundingShortfall = 0m;
            state.CumulativeSequenceCost = 0m;

            var now = _utcNow();
            // Normalize is expected to fill this value. If it is still null, the close throws
            // after the step and accumulators have already been zeroed in state, but before
            // CurrentMoneyStep and the trade result are written.
            var cooldownMinutes = normalized.AfterMaxStepCooldownMinutes
                ?? throw new InvalidOperationException(
                    "CooldownThenReset requires AfterMaxStepCooldownMinutes to be set; Normalize should have defaulted missing keys to 30.");
            var cooldownUntilUtc = now.AddMinutes(cooldownMinutes);
            state.LastAfterMaxStepAction = AfterMaxStepAction.CooldownThenReset;
            state.LastAfterMaxStepTriggeredAtUtc = now;
            state.LastAfterMaxStepReason = $"{normalized.Mode} reached MaxSteps ({normalized.MaxSteps}); entered cooldown for {cooldownMinutes}m until {cooldownUntilUtc:yyyy-MM-ddTHH:mm:ss.fffK}.";
            state.AfterMaxStepCooldownUntilUtc = cooldownUntilUtc;

            if (summary is not null)
            {
                summary = summary with
                {
                    HitMaxSteps = true,
                    BlockReason = null,
                    // The dashboard reads the UTC instant + remaining seconds.
                    AfterMaxStepCooldownUntilUtc = cooldownUntilUtc,
                    AfterMaxStepCooldownRemainingSeconds = (int)Math.Max(1, Math.Ceiling((cooldownUntilUtc - now).TotalSeconds)),
                    LastAfterMaxStepAction = state.LastAfterMaxStepAction,
                    LastAfterMaxStepTriggeredAtUtc = state.LastAfterMaxStepTriggeredAtUtc,
                    LastAfterMaxStepReason = state.LastAfterMaxStepReason,
                };
            }
        }

        // Under Block or Hold the increment can overshoot MaxSteps, so this caps it. For example,
        // MaxSteps 5 and a loss at step 5 store 5, not 6.
        state.CurrentMoneyStep = Math.Clamp(currentStep, 0, normalized.MaxSteps);
        state.LastTradePnL = realizedPnl;
        state.LastTradeResult = result;

        // This covers every path that lands on step 0: ResetAfterWin, ResetAfterLoss, Disabled, a
        // ceiling of 0, and the reset branches above. A later sequence therefore never inherits
        // cost or shortfall from an earlier one.
        if (state.CurrentMoneyStep == 0)
        {
            // Clear rounding-shortfall
            // whenever CurrentMoneyStep returns to 0 — Win path with ResetAfterWin=true lands here.
            state.CumulativeRoundingShortfall = 0m;
            // Also reset CumulativeSequenceCost so the next sequence's
            // effective order-budget math starts from a clean slate.
            state.CumulativeSequenceCost = 0m;
        }

        return summary;
    }
}
