/*
 * Holds position-sizing settings and the values a sizing sequence carries between trades. Raw
 * settings pass through Normalize, whether they come from System.Text.Json or from FromLegacy and
 * FromCapitalConfig. Normalize returns a new instance with defaults filled and mode rules applied,
 * then calls Validate, so a returned config has passed every range check. FromCapitalConfig
 * prefers a nested moneyManagement dictionary and otherwise reads flat legacy keys.
 * MoneyManagementState is a plain record of those values with no behaviour of its own.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnono.Domain.Trading;

public sealed class MoneyManagementConfig
{
    public PositionSizingMode Mode { get; set; }

    public MoneyManagementBaseSizingMode BaseSizingMode { get; set; }

    public decimal BaseOrderSize { get; set; }

    public decimal BaseOrderPercent { get; set; }

    public decimal BaseOrderQuantity { get; set; }

    public decimal Multiplier { get; set; } = 1m;

    public int MaxSteps { get; set; }

    public decimal MaxSequenceNotional { get; set; }

    public decimal MaxPositionRatio { get; set; } = 0.3m;

    public decimal MaxTotalPositionRatio { get; set; } = 0.5m;

    public AfterMaxStepAction AfterMaxStepAction { get; init; } = AfterMaxStepAction.Hold;

    public int? AfterMaxStepCooldownMinutes { get; init; }

    public bool ContinueAtMaxStep { get; set; }

    public bool ResetAfterWin { get; set; } = true;

    public bool ResetAfterLoss { get; set; } = true;

    /// <summary>
    /// System.Text.Json stores JSON properties with no matching member here, and Normalize passes
    /// the same dictionary instance on to its result.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    /// <summary>
    /// Builds a fresh config instead of changing this one. A non-positive BaseOrderSize takes
    /// fallbackBaseOrderSize, and a negative MaxSequenceNotional becomes 0. ContinueAtMaxStep is
    /// recomputed from AfterMaxStepAction alone, so the input's value is ignored. CooldownThenReset
    /// with no minutes set gets 30.
    /// </summary>
    public MoneyManagementConfig Normalize(decimal fallbackBaseOrderSize)
    {
        MoneyManagementConfig config = new()
        {
            Mode = Mode,
            BaseSizingMode = BaseSizingMode,
            BaseOrderSize = BaseOrderSize > 0m ? BaseOrderSize : fallbackBaseOrderSize,
            BaseOrderPercent = BaseOrderPercent,
            BaseOrderQuantity = BaseOrderQuantity,
            MaxPositionRatio = MaxPositionRatio > 0m ? MaxPositionRatio : 0.3m,
            MaxTotalPositionRatio = MaxTotalPositionRatio > 0m ? MaxTotalPositionRatio : 0.5m,
            MaxSequenceNotional = MaxSequenceNotional > 0m ? MaxSequenceNotional : 0m,
            AfterMaxStepAction = this.AfterMaxStepAction,
            AfterMaxStepCooldownMinutes = this.AfterMaxStepAction == AfterMaxStepAction.CooldownThenReset
                ? (AfterMaxStepCooldownMinutes ?? 30)
                : AfterMaxStepCooldownMinutes,
            ContinueAtMaxStep = this.AfterMaxStepAction == AfterMaxStepAction.Hold,
            ResetAfterWin = ResetAfterWin,
            ResetAfterLoss = ResetAfterLoss,
            ExtensionData = ExtensionData
        };

        // An equity-percent config with no percent reuses BaseOrderSize as the fraction. A
        // BaseOrderSize of 0.05 gives 5%, while a money amount such as 100 then fails Validate's
        // 0–1 range.
        if (config.BaseSizingMode == MoneyManagementBaseSizingMode.EquityPercent && config.BaseOrderPercent <= 0m)
        {
            config.BaseOrderPercent = config.BaseOrderSize;
        }

        // Martingale defaults to multiplier 1.3 and 2 steps and always resets after a win.
        // AntiMartingale defaults to 1.25 and 3 steps and always resets after a loss. A positive
        // multiplier below 1, such as 0.5, is kept and then rejected by Validate. Any other mode
        // becomes Fixed with multiplier 1 and no steps.
        switch (Mode)
        {
            case PositionSizingMode.Martingale:
                config.Multiplier = Multiplier > 0m ? Multiplier : 1.3m;
                config.MaxSteps = MaxSteps > 0 ? MaxSteps : 2;
                config.ResetAfterWin = true;
                break;

            case PositionSizingMode.AntiMartingale:
                config.Multiplier = Multiplier > 0m ? Multiplier : 1.25m;
                config.MaxSteps = MaxSteps > 0 ? MaxSteps : 3;
                config.ResetAfterLoss = true;
                break;

            default:
                config.Mode = PositionSizingMode.Fixed;
                config.Multiplier = 1m;
                config.MaxSteps = 0;
                config.ResetAfterWin = true;
                config.ResetAfterLoss = true;
                break;
        }

        config.Validate();

        return config;
    }

    /// <summary>
    /// Throws InvalidOperationException at the first broken rule, so one call reports one problem.
    /// Sizing checks apply only to the field that BaseSizingMode uses. Step limits depend on Mode:
    /// Martingale 0–5, AntiMartingale 0–8, Fixed exactly 0. A cooldown, when set, must be 1 to 1440
    /// minutes, which is at most one day.
    /// </summary>
    public void Validate()
    {
        if (BaseSizingMode == MoneyManagementBaseSizingMode.FixedAmount && BaseOrderSize <= 0m)
        {
            throw new InvalidOperationException("BaseOrderSize must be greater than zero.");
        }

        if (BaseSizingMode == MoneyManagementBaseSizingMode.EquityPercent)
        {
            if (BaseOrderPercent <= 0m || BaseOrderPercent > 1m)
            {
                throw new InvalidOperationException("BaseOrderPercent must be between 0 and 1.0.");
            }
        }

        if (BaseSizingMode == MoneyManagementBaseSizingMode.BaseQuantity && BaseOrderQuantity <= 0m)
        {
            throw new InvalidOperationException("BaseOrderQuantity must be greater than zero.");
        }

        if (Multiplier < 1m || Multiplier > 3m)
        {
            throw new InvalidOperationException("Multiplier must be between 1.0 and 3.0.");
        }

        if (MaxPositionRatio < 0.01m || MaxPositionRatio > 1m)
        {
            throw new InvalidOperationException("MaxPositionRatio must be between 0.01 and 1.0.");
        }

        if (MaxTotalPositionRatio < 0m || MaxTotalPositionRatio > 1m)
        {
            throw new InvalidOperationException("MaxTotalPositionRatio must be between 0 and 1.0.");
        }

        if (MaxSequenceNotional < 0m)
        {
            throw new InvalidOperationException("MaxSequenceNotional must not be negative.");
        }

        if (Mode == PositionSizingMode.Martingale)
        {
            if (MaxSteps < 0 || MaxSteps > 5)
            {
                throw new InvalidOperationException("Martingale MaxSteps must be between 0 and 5.");
            }
        }

        if (Mode == PositionSizingMode.AntiMartingale)
        {
            if (MaxSteps < 0 || MaxSteps > 8)
            {
                throw new InvalidOperationException("AntiMartingale MaxSteps must be between 0 and 8.");
            }
        }

        if (Mode == PositionSizingMode.Fixed && MaxSteps != 0)
        {
            throw new InvalidOperationException("Fixed mode MaxSteps must be 0.");
        }

        if (AfterMaxStepCooldownMinutes is int cooldown)
        {
            if (cooldown < 1 || cooldown > 1440)
            {
                throw new InvalidOperationException($"AfterMaxStepCooldownMinutes must be between 1 and 1440 minutes (got {cooldown}).");
            }
        }
    }

    /// <summary>
    /// Only "percentage" or "balancePercent", trimmed and compared case-insensitively, selects
    /// equity sizing. Any other mode, including null, yields a fixed-amount config whose null or
    /// non-positive amount becomes the fallback.
    /// </summary>
    public static MoneyManagementConfig FromLegacy(string? mode, decimal? fixedAmount, decimal? percentage, decimal fallbackBaseOrderSize, decimal? accountEquity = null)
    {
        string? normalizedMode = mode?.Trim();

        if (string.Equals(normalizedMode, "percentage", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalizedMode, "balancePercent", StringComparison.OrdinalIgnoreCase))
        {
            decimal fraction = percentage.GetValueOrDefault();

            // Values above 1 are read as whole percents, so 25 becomes 0.25, while exactly 1 stays
            // 100%. A value such as 150 becomes 1.5 and fails Validate.
            if (fraction > 1m)
            {
                fraction /= 100m;
            }

            // Without accountEquity the fallback size is used as equity, so percentage 10 and
            // fallback 100 give 0.1 × 100 = 10. A non-positive fraction uses the fallback size and
            // a percent of 0.1.
            decimal equityBasedSize = fraction > 0m
                ? (accountEquity.GetValueOrDefault(fallbackBaseOrderSize) * fraction)
                : fallbackBaseOrderSize;

            return new MoneyManagementConfig
            {
                Mode = PositionSizingMode.Fixed,
                BaseSizingMode = MoneyManagementBaseSizingMode.EquityPercent,
                BaseOrderSize = equityBasedSize,
                BaseOrderPercent = fraction > 0m ? fraction : 0.1m
            }.Normalize(fallbackBaseOrderSize);
        }

        return new MoneyManagementConfig
        {
            Mode = PositionSizingMode.Fixed,
            BaseOrderSize = fixedAmount.GetValueOrDefault(fallbackBaseOrderSize)
        }.Normalize(fallbackBaseOrderSize);
    }

    /// <summary>
    /// A null config gives the fallback fixed-size config. When a nested moneyManagement dictionary
    /// is present, it goes whole to MoneyManagementWireContract.Parse and the flat keys are
    /// ignored. Otherwise orderSizingValue backs both fixedAmount and percentage. No equity is
    /// passed to FromLegacy, so percent sizing multiplies the fallback size.
    /// </summary>
    public static MoneyManagementConfig FromCapitalConfig(IReadOnlyDictionary<string, object?>? capitalConfig, decimal fallbackBaseOrderSize)
    {
        if (capitalConfig is null)
        {
            return FromLegacy(null, null, null, fallbackBaseOrderSize);
        }

        IReadOnlyDictionary<string, object?>? moneyManagement = MoneyManagementWireContract.ReadDictionary(capitalConfig, "moneyManagement");

        if (moneyManagement is not null)
        {
            return MoneyManagementWireContract.Parse(moneyManagement, fallbackBaseOrderSize);
        }

        string? mode = MoneyManagementWireContract.ReadString(capitalConfig, "orderSizingMode");
        decimal? orderSizing = MoneyManagementWireContract.ReadDecimal(capitalConfig, "orderSizingValue");
        decimal? fixedAmount = MoneyManagementWireContract.ReadDecimal(capitalConfig, "fixedAmount") ?? orderSizing;
        decimal? percentage = MoneyManagementWireContract.ReadDecimal(capitalConfig, "percentage") ?? orderSizing;

        return FromLegacy(mode, fixedAmount, percentage, fallbackBaseOrderSize);
    }
}

/// <summary>
/// Has only settable properties and no checks. A new instance starts at step 0 with zero amounts,
/// null timestamps and reason, and default enum values.
/// </summary>
public sealed class MoneyManagementState
{
    public int CurrentMoneyStep { get; set; }

    public decimal LastTradePnL { get; set; }

    public MoneyManagementTradeResult LastTradeResult { get; set; }

    public decimal LastCalculatedOrderSize { get; set; }

    public decimal CumulativeRoundingShortfall { get; set; }

    public decimal CumulativeSequenceCost { get; set; }

    public DateTimeOffset? AfterMaxStepCooldownUntilUtc { get; set; }

    public AfterMaxStepAction LastAfterMaxStepAction { get; set; }

    public DateTimeOffset? LastAfterMaxStepTriggeredAtUtc { get; set; }

    public string? LastAfterMaxStepReason { get; set; }
}
