/*
 * Builds the final backtest execution configuration by merging a strategy pipeline snapshot with
 * optional per-group overrides and legacy request values, and records in a sources dictionary
 * where each parameter came from. Merge drives the flow: money management first, then risk rules
 * chosen from the override, the pipeline rules, the snapshot's source AST or nothing, then the
 * trade filter and leverage, and finally a rebuilt AST. ValidateRawRiskRules returns error objects
 * for an unsuitable raw risk-rule array, while ParseRiskRulesElement turns such an array into
 * records. A second static class parses kline interval strings into durations and estimates candle
 * counts for a time range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;

namespace Dalnono.Application.Backtest;

/// <summary>
/// Merges the immutable strategy baseline with optional whole-group execution overrides.
/// Inherited groups remain byte-for-byte equivalent to the strategy-owned groups; an overridden group is
/// complete and then uses the existing group validation and normalization rules.
/// </summary>
public static class BacktestExecutionConfigMerger
{
    /// <summary>Known backtest risk-rule JSON discriminators.</summary>
    internal static readonly IReadOnlySet<string> KnownRiskRuleDiscriminators =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "stopLoss",
            "movingAverageStopLoss",
            "takeProfit",
            "riskRewardTakeProfit",
            "trailingStop",
            "timeStop",
            "maxDrawdown",
            "consecutiveLossPause",
            "maxOpenPositions",
            "dailyLossLimit"
        };

    /// <summary>
    /// Deterministically deserializes the submitted JSON array to backtest <see cref="RiskRuleAst"/> records using
    /// the same web options as strategy validation, without running strategy risk validation semantics.
    /// </summary>
    internal static List<RiskRuleAst> ParseRiskRulesElement(JsonElement raw)
    {
        // A non-array element, including JSON null, gives an empty list; ResolveFinalRiskRules
        // still marks it Overridden, so Merge treats it as an explicit empty rule set with no
        // protection.
        var rules = new List<RiskRuleAst>();
        if (raw.ValueKind != JsonValueKind.Array)
            return rules;

        // Web defaults use camelCase property names and case-insensitive matching; the options are
        // rebuilt on every call.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        foreach (var el in raw.EnumerateArray())
        {
            // Each element is deserialized on its own from its raw text; exceptions from
            // deserialization are not caught here and reach the caller.
            var parsed = JsonSerializer.Deserialize<RiskRuleAst>(el.GetRawText(), options);
            // A JSON null element deserializes to null and is dropped, so the list can be shorter
            // than the array.
            if (parsed != null)
                rules.Add(parsed);
        }

        return rules;
    }

    /// <summary>
    /// Shallow shape validation on the raw JSON array before strict discriminated deserialization, so malformed or
    /// unsupported entries surface structured 400 validation instead of <see cref="System.Text.Json.JsonException"/>.
    /// </summary>
    public static IReadOnlyList<object>? ValidateRawRiskRules(JsonElement? raw)
    {
        // Both a null argument and a non-array value return null, the same result as an array with
        // no errors.
        if (raw is not { ValueKind: JsonValueKind.Array } source)
            return null;

        var errors = new List<object>();
        // The index advances for every element, including rejected ones, so each reported index is
        // the element's array position.
        var index = 0;
        foreach (var element in source.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                errors.Add(new
                {
                    index,
                    category = "invalid_backtest_risk_rules",
                    message = $"Risk rule at index {index} is not a JSON object."
                });
                // The increment has to come before continue, or every later error would report an
                // index one too low.
                index++;
                continue;
            }

            // The property name match is exact and the value must be a JSON string; a number or
            // boolean riskRuleType counts as missing.
            var typeName = element.TryGetProperty("riskRuleType", out var riskRuleTypeElement)
                && riskRuleTypeElement.ValueKind == JsonValueKind.String
                    ? riskRuleTypeElement.GetString()
                    : null;

            // Empty and whitespace-only type names report as missing rather than as unsupported.
            if (string.IsNullOrWhiteSpace(typeName))
            {
                errors.Add(new
                {
                    index,
                    category = "invalid_backtest_risk_rules",
                    message = $"Risk rule at index {index} is missing a valid riskRuleType."
                });
            }
            else if (!KnownRiskRuleDiscriminators.Contains(typeName))
            {
                // The set lookup is ordinal, so "StopLoss" is reported as unsupported while
                // "stopLoss" passes; for [{"riskRuleType":"stopLoss"}, 5, {}] the errors are at
                // index 1 (not an object) and index 2 (missing type).
                errors.Add(new
                {
                    index,
                    type = typeName,
                    category = "unsupported_backtest_risk_rule",
                    message = $"Risk rule type '{typeName}' is not supported by the current backtest runtime."
                });
            }

            index++;
        }

        // Returning null when nothing failed lets callers test for null instead of checking for an
        // empty list.
        return errors.Count == 0 ? null : errors;
    }

    /// <summary>
    /// PUT/GET semantics for risk rules: non-null override collection wins; otherwise inherit the immutable strategy,
    /// then the submitted-strategy evidence snapshot on restore.
    /// </summary>
    private static (List<RiskRuleAst>? Rules, BacktestParameterSource Source) ResolveFinalRiskRules(
        StrategyPipelineDefinition strategySnapshot,
        BacktestStrategyOverrides? overrides)
    {
        // Any present override wins, even an empty array, so an override can clear rules the
        // strategy defines.
        if (overrides?.RiskRules is { } rawOverride)
        {
            return (ParseRiskRulesElement(rawOverride), BacktestParameterSource.Overridden);
        }

        // The rules are copied into a new list so the snapshot's collection is not handed to later
        // steps.
        if (strategySnapshot.Risk.Rules.Count > 0)
        {
            return (strategySnapshot.Risk.Rules.ToList(), BacktestParameterSource.Inherited);
        }

        // Immutable pipeline Risk is empty (e.g. sparse legacy apply); restore from submitted-strategy evidence.
        if (strategySnapshot.SourceAst?.RiskRules is { Count: > 0 } fallback)
        {
            // This fallback is also reported as Inherited, so sources cannot tell it apart from
            // pipeline rules.
            return (fallback.ToList(), BacktestParameterSource.Inherited);
        }

        // No submitted strategy risk AST (immutable or snapshot) and no override — continue with strategy nulls + defaults.
        return (null, BacktestParameterSource.Default);
    }

    /// <param name="strategyConfig">Immutable signal-strategy JSON; optional contractLeverage/umLeverage supplies leverage when no override is given.</param>
    public static FinalBacktestExecutionConfig Merge(
        StrategyPipelineDefinition strategySnapshot,
        BacktestStrategyOverrides? overrides,
        MoneyManagementConfig? legacyMoneyManagement = null,
        TradeFilterOptions? legacyTradeFilter = null,
        int legacyLeverage = 1,
        IReadOnlyDictionary<string, object?>? strategyConfig = null)
    {
        // Overrides may be null, in which case every group comes from the strategy, the legacy
        // arguments or defaults.
        ArgumentNullException.ThrowIfNull(strategySnapshot);
        // Each merge step writes one entry per parameter it decides, so the finished dictionary
        // covers every group.
        var sources = new Dictionary<BacktestExecutionParameter, BacktestParameterSource>();

        // Money is merged first, so its exceptions (InvalidDataException,
        // FixedQuantityNotSupportedException, UnsupportedMoneyManagementConfigurationException)
        // stop the merge before any AST is built.
        var money = MergeMoney(strategySnapshot.PositionSizing, overrides?.MoneyManagement, legacyMoneyManagement, sources);

        // Sizing is cleared from the signal AST because the merged money config is passed to
        // FromAst separately at the end.
        var baseAst = StrategyPipelineAdapter.ToExecutableSignalAst(strategySnapshot) with
        {
            PositionSizing = null
        };
        var (rawRiskRules, riskRulesSource) = ResolveFinalRiskRules(strategySnapshot, overrides);

        // A null rule set becomes an empty list, so the AST always carries a list.
        var signalProducingAst = baseAst with { RiskRules = rawRiskRules?.ToList() ?? new List<RiskRuleAst>() };
        // The mapping leaves the rules on the AST while the profile and protection come from it;
        // only the branches below decide which of these are used.
        var mapping = StrategyPipelineAdapter.ToLegacyExecution(signalProducingAst, moneyManagementResolvedExternally: false);

        // Every branch below assigns both values, so neither is read unassigned.
        RiskProfile? riskProfile;
        PositionProtectionSettings? protection;

        // Whichever branch runs decides RiskProfile, PositionProtection and RiskRules sources
        // together, keeping them consistent.
        if (riskRulesSource == BacktestParameterSource.Overridden)
        {
            // Even with explicit overrides, raw empty [] means explicit no-protection — not "absent => fallback".
            if (rawRiskRules is { Count: 0 })
            {
                // An override of [] disables the profile and protection instead of falling back to
                // the mapping's result.
                riskProfile = RiskProfile.None;
                protection = PositionProtectionSettings.None;
            }
            else
            {
                riskProfile = mapping.RiskProfile;
                protection = mapping.PositionProtection;
            }

            sources[BacktestExecutionParameter.RiskProfile] = BacktestParameterSource.Overridden;
            sources[BacktestExecutionParameter.PositionProtection] = BacktestParameterSource.Overridden;
            sources[BacktestExecutionParameter.RiskRules] = BacktestParameterSource.Overridden;
        }
        else if (riskRulesSource == BacktestParameterSource.Inherited)
        {
            // Inherited rules use the mapping built from them, which also covers the rules
            // restored from the source AST.
            riskProfile = mapping.RiskProfile;
            protection = mapping.PositionProtection;
            sources[BacktestExecutionParameter.RiskProfile] = BacktestParameterSource.Inherited;
            sources[BacktestExecutionParameter.PositionProtection] = BacktestParameterSource.Inherited;
            sources[BacktestExecutionParameter.RiskRules] = BacktestParameterSource.Inherited;
        }
        else
        {
            // No submitted risk rules: preserve legacy profile/protection overrides, then defaults.
            riskProfile = MergeRisk(null, overrides?.RiskProfile, sources);
            // With no rule source, MergeRisk and MergeProtection give null and Default unless
            // legacy group overrides are present, which start from built-in baselines.
            protection = MergeProtection(null, overrides?.PositionProtection, sources);
            // RiskRules is Default here even when the profile or protection above came from
            // overrides.
            sources[BacktestExecutionParameter.RiskRules] = BacktestParameterSource.Default;
        }

        // The strategy's market filter is preferred, then the legacy request filter, then
        // TradeFilterOptions.Default.
        var baselineFilter = strategySnapshot.Filter.MarketFilter ?? legacyTradeFilter
            ?? TradeFilterOptions.Default;
        var filter = MergeFilter(baselineFilter, overrides?.TradeFilter, sources);

        // Precedence is override, then strategy config keys, then legacyLeverage; for example, no
        // override and {"umLeverage": "5"} gives 5, while an empty config gives the default of 1.
        var leverage = overrides?.Leverage ?? ResolveStrategyLeverage(strategyConfig) ?? legacyLeverage;
        // Any run without a leverage override is labeled Legacy, including runs whose leverage
        // came from strategyConfig.
        sources[BacktestExecutionParameter.Leverage] = overrides == null || overrides.Leverage == null
            ? BacktestParameterSource.Legacy
            : BacktestParameterSource.Overridden;

        // The final AST combines the signal AST, including the chosen rules, with the merged
        // filter and money config.
        var finalAst = StrategyPipelineAdapter.FromAst(signalProducingAst, filter, money);
        return new FinalBacktestExecutionConfig(finalAst, riskProfile, protection, money, filter, leverage, sources);
    }

    /// <summary>Strategy-owned position leverage (same keys as trading config); used when no override is given.</summary>
    private static int? ResolveStrategyLeverage(IReadOnlyDictionary<string, object?>? config)
    {
        // Null means no strategy leverage, so Merge moves on to the legacy value.
        if (config == null)
            return null;
        // contractLeverage is checked before umLeverage; a key that is present but unreadable
        // falls through to the next key.
        foreach (var key in new[] { "contractLeverage", "umLeverage" })
        {
            if (config.TryGetValue(key, out var raw) && TryReadLeverage(raw, out var lev))
                return lev;
        }
        return null;
    }

    private static bool TryReadLeverage(object? raw, out int value)
    {
        // Value starts at zero so that any unmatched type, including boxed short or float, makes
        // the method return false.
        value = 0;
        switch (raw)
        {
            // Each numeric case requires at least one, so zero and negatives match no case and
            // leave value at zero.
            case int i when decimal.One <= i && (decimal)i <= int.MaxValue:
                value = i;
                break;
            case long l when decimal.One <= l && l <= int.MaxValue:
                value = (int)l;
                break;
            case decimal d when decimal.One <= d && d <= int.MaxValue:
                // The cast truncates toward zero, so 2.9m gives 2.
                value = (int)d;
                break;
            case double d when double.IsFinite(d) && (double)decimal.One <= d && d <= int.MaxValue:
                value = (int)d;
                break;
            // Parsing uses the current culture; a parsed zero or negative number is rejected by
            // the final check.
            case string s when int.TryParse(s, out var p):
                value = p;
                break;
            case JsonElement { ValueKind: JsonValueKind.Number } el:
                // TryGetInt32 accepts any integer, including zero or negatives, which the final
                // check rejects; a fractional number such as 3.7 fails it and is truncated to 3 by
                // the decimal path.
                if (el.TryGetInt32(out var n)) value = n;
                else if (el.TryGetDecimal(out var dec) && decimal.One <= dec && dec <= int.MaxValue) value = (int)dec;
                break;
            case JsonElement { ValueKind: JsonValueKind.String } el when int.TryParse(el.GetString(), out var p2):
                value = p2;
                break;
        }
        // Only a positive result counts as a successful read.
        return value > 0;
    }

    /// <summary>
    /// Thrown when money config declares an unsupported schemaVersion, separate from
    /// InvalidDataException for bad content.
    /// </summary>
    public sealed class UnsupportedMoneyManagementConfigurationException : Exception
    {
        public UnsupportedMoneyManagementConfigurationException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Precedence is override, then the strategy sizing baseline, then the legacy request config,
    /// and otherwise null with source Default.
    /// </summary>
    private static MoneyManagementConfig? MergeMoney(
        PositionSizingNodeConfig sizingNode,
        MoneyManagementConfig? overrideMoney,
        MoneyManagementConfig? legacyMoney,
        IDictionary<BacktestExecutionParameter, BacktestParameterSource> sources)
    {
        // A null config returns at once, so this check only affects a supplied override.
        RejectUnsupportedMoneyManagementSchema(overrideMoney, "override");

        if (overrideMoney != null)
        {
            ValidateMoneyManagementConfiguration(overrideMoney, "override");
            // Fixed-quantity sizing is rejected even after the config passes validation.
            if (overrideMoney.BaseSizingMode == MoneyManagementBaseSizingMode.FixedQuantity)
                throw new FixedQuantityNotSupportedException(overrideMoney.BaseOrderQuantity);
            sources[BacktestExecutionParameter.MoneyManagement] = BacktestParameterSource.Overridden;
            return overrideMoney;
        }

        // Invalid baselines raise InvalidDataException and Unsupported ones raise the
        // fixed-quantity exception, using the baseline config's quantity.
        var baseline = BacktestMoneyBaselineResolver.Resolve(sizingNode);
        if (baseline.Status == BacktestMoneyBaselineStatus.Invalid)
            throw new InvalidDataException($"Invalid strategy money management: {baseline.Error}");
        if (baseline.Status == BacktestMoneyBaselineStatus.Unsupported)
            throw new FixedQuantityNotSupportedException(baseline.Config!.BaseOrderQuantity);

        var candidate = baseline.Config;
        // The legacy config is only checked when the strategy has no baseline; when one exists,
        // the legacy config is ignored without checks.
        if (candidate == null && legacyMoney != null)
        {
            RejectUnsupportedMoneyManagementSchema(legacyMoney, "request");
            ValidateMoneyManagementConfiguration(legacyMoney, "request");
            if (legacyMoney.BaseSizingMode == MoneyManagementBaseSizingMode.FixedQuantity)
                throw new FixedQuantityNotSupportedException(legacyMoney.BaseOrderQuantity);
        }

        sources[BacktestExecutionParameter.MoneyManagement] = candidate != null
            ? BacktestParameterSource.Inherited
            : (legacyMoney != null ? BacktestParameterSource.Legacy : BacktestParameterSource.Default);
        // The result may be null when neither the strategy nor the request supplies money
        // management.
        return candidate ?? legacyMoney;
    }

    private static void ValidateMoneyManagementConfiguration(MoneyManagementConfig config, string source)
    {
        try
        {
            // Enum.IsDefined rejects numeric values outside the declared members, such as a mode
            // number no member carries.
            if (!Enum.IsDefined(config.Mode)
                || !Enum.IsDefined(config.BaseSizingMode)
                || !Enum.IsDefined(config.AfterMaxStepAction))
            {
                throw new InvalidOperationException("The mode or sizing basis is not supported.");
            }

            // CooldownThenReset without minutes is rejected here before config.Validate runs.
            if (config.AfterMaxStepAction == AfterMaxStepAction.CooldownThenReset
                && !config.AfterMaxStepCooldownMinutes.HasValue)
            {
                throw new InvalidOperationException("CooldownThenReset requires a cooldown duration.");
            }

            config.Validate();
        }
        catch (InvalidOperationException ex)
        {
            // Every InvalidOperationException, including those from config.Validate, is rethrown
            // with the source label, such as "Invalid override money management configuration:
            // CooldownThenReset requires a cooldown duration."; other exception types pass through
            // unwrapped.
            throw new InvalidDataException(
                $"Invalid {source} money management configuration: {ex.Message}",
                ex);
        }
    }

    private static void RejectUnsupportedMoneyManagementSchema(MoneyManagementConfig? config, string source)
    {
        // ExtensionData holds JSON properties with no matching member; without it there is no
        // schemaVersion to check.
        if (config?.ExtensionData == null)
            return;

        foreach (var property in config.ExtensionData)
        {
            // The key match ignores case, so "SchemaVersion" is checked as well.
            if (!string.Equals(property.Key, "schemaVersion", StringComparison.OrdinalIgnoreCase))
                continue;

            // Only the integer 1 passes; 2 or the string "1" throws, and an absent schemaVersion
            // is accepted.
            var supported = property.Value.ValueKind == JsonValueKind.Number
                && property.Value.TryGetInt32(out var version)
                && version == 1;
            if (!supported)
            {
                throw new UnsupportedMoneyManagementConfigurationException(
                    $"Unsupported money-management schemaVersion in the {source} config: {property.Value}. "
                    + "This build supports up to 1.");
            }
        }
    }

    /// <summary>
    /// Merge calls this with inherited null, so a result only exists when legacy profile overrides
    /// were supplied.
    /// </summary>
    private static RiskProfile? MergeRisk(
        RiskProfile? inherited,
        BacktestRiskProfileOverrides? overrides,
        IDictionary<BacktestExecutionParameter, BacktestParameterSource> sources)
    {
        if (inherited == null && overrides == null)
        {
            sources[BacktestExecutionParameter.RiskProfile] = BacktestParameterSource.Default;
            return null;
        }

        // Each null override field keeps the baseline value and Mode is set to "custom";
        // overriding only MaxPositions = 3 gives the Standard profile with three positions and
        // custom mode, then Normalize.
        var baseline = inherited ?? RiskProfile.Standard;
        sources[BacktestExecutionParameter.RiskProfile] = overrides == null
            ? BacktestParameterSource.Inherited
            : BacktestParameterSource.Overridden;
        return ((baseline with { Mode = "custom" }) with
        {
            MaxPositions = overrides?.MaxPositions ?? baseline.MaxPositions,
            MaxDailyLossPercent = overrides?.MaxDailyLossPercent ?? baseline.MaxDailyLossPercent,
            MaxDrawdownPercent = overrides?.MaxDrawdownPercent ?? baseline.MaxDrawdownPercent,
            MaxConsecutiveLosses = overrides?.MaxConsecutiveLosses ?? baseline.MaxConsecutiveLosses,
            CooldownMinutes = overrides?.CooldownMinutes ?? baseline.CooldownMinutes,
            MaxFundingCost = overrides?.MaxFundingCost ?? baseline.MaxFundingCost
        }).Normalize();
    }

    /// <summary>
    /// Fields are overlaid one by one as in MergeRisk, then Normalize is applied.
    /// </summary>
    private static PositionProtectionSettings? MergeProtection(
        PositionProtectionSettings? inherited,
        BacktestPositionProtectionOverrides? overrides,
        IDictionary<BacktestExecutionParameter, BacktestParameterSource> sources)
    {
        if (inherited == null && overrides == null)
        {
            sources[BacktestExecutionParameter.PositionProtection] = BacktestParameterSource.Default;
            return null;
        }

        // Without an inherited value a fixed positional baseline is used; values not among the
        // fifteen overridable fields below always come from it.
        var baseline = inherited ?? new PositionProtectionSettings(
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
            0m,
            0m,
            0m,
            false,
            0m,
            false,
            20,
            1,
            0.5m,
            false,
            2m,
            null);
        sources[BacktestExecutionParameter.PositionProtection] = overrides == null
            ? BacktestParameterSource.Inherited
            : BacktestParameterSource.Overridden;
        return ((baseline with { }) with
        {
            EnableStopLoss = overrides?.EnableStopLoss ?? baseline.EnableStopLoss,
            StopLossPercent = overrides?.StopLossPercent ?? baseline.StopLossPercent,
            EnableAtrStopLoss = overrides?.EnableAtrStopLoss ?? baseline.EnableAtrStopLoss,
            AtrStopLossPeriod = overrides?.AtrStopLossPeriod ?? baseline.AtrStopLossPeriod,
            AtrStopLossMultiplier = overrides?.AtrStopLossMultiplier ?? baseline.AtrStopLossMultiplier,
            EnableTakeProfit = overrides?.EnableTakeProfit ?? baseline.EnableTakeProfit,
            TakeProfitPercent = overrides?.TakeProfitPercent ?? baseline.TakeProfitPercent,
            EnableTrailingTakeProfit = overrides?.EnableTrailingTakeProfit ?? baseline.EnableTrailingTakeProfit,
            TrailingTakeProfitPercent = overrides?.TrailingTakeProfitPercent ?? baseline.TrailingTakeProfitPercent,
            TrailingActivationProfitPercent = overrides?.TrailingActivationProfitPercent ?? baseline.TrailingActivationProfitPercent,
            TrailingDrawdownPercent = overrides?.TrailingDrawdownPercent ?? baseline.TrailingDrawdownPercent,
            EnableTimeStop = overrides?.EnableTimeStop ?? baseline.EnableTimeStop,
            TimeStopMinutes = overrides?.TimeStopMinutes ?? baseline.TimeStopMinutes,
            EnableMaxLossCap = overrides?.EnableMaxLossCap ?? baseline.EnableMaxLossCap,
            MaxLossCapPercent = overrides?.MaxLossCapPercent ?? baseline.MaxLossCapPercent
        }).Normalize();
    }

    private static TradeFilterOptions MergeFilter(
        TradeFilterOptions baseline,
        BacktestTradeFilterOverrides? overrides,
        IDictionary<BacktestExecutionParameter, BacktestParameterSource> sources)
    {
        // The source is Inherited whenever no override is given, even if the baseline came from
        // the legacy filter or TradeFilterOptions.Default.
        sources[BacktestExecutionParameter.TradeFilter] = overrides == null
            ? BacktestParameterSource.Inherited
            : BacktestParameterSource.Overridden;
        return ((baseline with { }) with
        {
            Enabled = overrides?.Enabled ?? baseline.Enabled,
            AtrPeriod = overrides?.AtrPeriod ?? baseline.AtrPeriod,
            MinAtrPercent = overrides?.MinAtrPercent ?? baseline.MinAtrPercent,
            MaxAtrPercent = overrides?.MaxAtrPercent ?? baseline.MaxAtrPercent,
            EnableAdxGuard = overrides?.EnableAdxGuard ?? baseline.EnableAdxGuard,
            AdxPeriod = overrides?.AdxPeriod ?? baseline.AdxPeriod,
            MinAdx = overrides?.MinAdx ?? baseline.MinAdx
        }).Normalize();
    }
}

/// <summary>
/// Utility helpers for parsing kline intervals and computing expected coverage.
/// </summary>
public static class BacktestIntervalHelper
{
    /// <summary>
    /// Parses an interval string into a <see cref="TimeSpan"/> duration.
    /// Returns null if the interval cannot be parsed.
    /// </summary>
    public static TimeSpan? TryParseIntervalDuration(string interval)
    {
        // Null, empty and whitespace inputs cannot be parsed and return null.
        if (string.IsNullOrWhiteSpace(interval))
            return null;

        // An uppercase 'M' unit denotes months, which have no fixed duration.
        if (interval.Trim().EndsWith('M'))
            return null;

        // After lowercasing, "1W" becomes "1w" (seven days) and "1H" becomes "1h".
        var normalized = interval.Trim().ToLowerInvariant();
        // A single character such as "m" has no number part and returns null.
        if (normalized.Length < 2)
            return null;

        var unit = normalized[^1];
        var numberPart = normalized[..^1];
        // NumberStyles.None rejects signs, spaces and decimals, so "+5m", "-1h" and "1.5h" return
        // null; "0m" fails the count check.
        if (!int.TryParse(numberPart, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var count) || count <= 0)
            return null;

        // Only the last character is the unit and the match is on the lowercased text; an uppercase
        // month unit returned null above, and any other unit letter, such as 's' or 'y', returns null.
        return unit switch
        {
            'm' => TimeSpan.FromMinutes(count),
            'h' => TimeSpan.FromHours(count),
            'd' => TimeSpan.FromDays(count),
            'w' => TimeSpan.FromDays(count * 7),
            _ => null
        };
    }

    /// <summary>
    /// Estimates the number of candles expected for a given range and interval.
    /// </summary>
    public static long EstimateExpectedCandles(
        DateTimeOffset start,
        DateTimeOffset end,
        string interval)
    {
        // Unparseable intervals give zero expected candles rather than an error.
        var duration = TryParseIntervalDuration(interval);
        if (duration == null || duration.Value <= TimeSpan.Zero)
            return 0;

        var totalMs = (end - start).TotalMilliseconds;
        var intervalMs = duration.Value.TotalMilliseconds;
        // An end before the start gives zero instead of a negative count.
        if (totalMs < 0)
            return 0;

        // Both endpoints count and a partial last interval is truncated: 60 minutes at "15m" gives
        // 4 + 1 = 5, 50 minutes gives 3 + 1 = 4, and start equal to end gives 1.
        return (long)(totalMs / intervalMs) + 1;
    }
}
