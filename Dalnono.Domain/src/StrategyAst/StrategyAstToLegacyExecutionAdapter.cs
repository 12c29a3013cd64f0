using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Trading;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// StrategyConfig is null for AlwaysBuyOnce, and may be null for FiveMinMomentum when the plan has
/// no config.
/// </summary>
public sealed record LegacyExecutionMappingResult(
    string StrategyTemplateId,
    Dictionary<string, object>? StrategyConfig,
    RiskProfile RiskProfile,
    PositionProtectionSettings PositionProtection);

/// <summary>
/// Adapter for converting StrategyAst to legacy execution path.
///
/// This adapter uses LegacyStrategyExecutionMappingPlanner to determine what legacy execution
/// path the AST can map to (AlwaysBuyOnce, FiveMinMomentum, or CustomDsl). The planner owns
/// the template choice, and the adapter only translates its plan into a legacy
/// StrategyTemplateId + StrategyConfig/RiskProfile/PositionProtection.
///
/// Unsupported AST shapes (and any other mapping issue the planner reports) are not silently
/// degraded; a NotSupportedException is raised containing the planner-produced mapping
/// issues so callers know the AST could not be mapped and why.
/// </summary>
public static class StrategyAstToLegacyExecutionAdapter
{
    /// <summary>
    /// Converts a StrategyAst to legacy execution configuration.
    /// Throws <see cref="System.NotSupportedException"/> when the AST shape is not supported.
    /// </summary>
    public static LegacyExecutionMappingResult Convert(StrategyAst ast, bool moneyManagementResolvedExternally = false)
    {
        // Risk profile and position protection are always taken from the plan unchanged; only the
        // strategy config differs per template.
        ArgumentNullException.ThrowIfNull(ast);

        // Use the planner to determine what the AST can map to
        var mappingResult = LegacyStrategyExecutionMappingPlanner.Build(ast, moneyManagementResolvedExternally);

        // If mapping failed, throw not supported with issues
        if (!mappingResult.CanMap || mappingResult.Plan is null)
        {
            // A plan that reports CanMap but has no Plan is treated the same as a refusal, so the
            // switch below never sees a null plan.
            throw BuildNotSupportedException(mappingResult.Issues);
        }

        var plan = mappingResult.Plan;
        // Template ids are matched exactly and case-sensitively; any id the planner returns beyond
        // these three throws rather than falling back to a default template.
        return plan.TemplateId switch
        {
            "AlwaysBuyOnce" => new LegacyExecutionMappingResult(
                "AlwaysBuyOnce",
                null,
                plan.RiskProfile,
                plan.PositionProtection),
            "FiveMinMomentum" => new LegacyExecutionMappingResult(
                "FiveMinMomentum",
                BuildFiveMinMomentumConfigFromPlan(plan),
                plan.RiskProfile,
                plan.PositionProtection),
            "CustomDsl" => new LegacyExecutionMappingResult(
                "CustomDsl",
                BuildCustomDslConfigFromPlan(plan),
                plan.RiskProfile,
                plan.PositionProtection),
            _ => throw new NotSupportedException($"The Planner produced an unrecognised TemplateId '{plan.TemplateId}'.")
        };
    }

    private static NotSupportedException BuildNotSupportedException(IReadOnlyList<LegacyStrategyExecutionMappingIssue> issues)
    {
        // An empty issue list still yields a readable reason, so the exception message never ends
        // with a blank issue text.
        var issueText = issues.Count == 0
            ? "no legacy execution path matches the supplied StrategyAst"
            : string.Join("; ", issues.Select(i => $"[{i.Code}] {i.Message}"));
        // Issues are joined in planner order as "[Code] Message" pairs separated by "; ", so
        // callers can see every reason the mapping was refused.
        return new NotSupportedException(
            $"The current execution adapter only supports long-side comparison/cross AST rules that can map to the legacy execution pipeline. Mapping issues: {issueText}");
    }

    private static Dictionary<string, object> BuildCustomDslConfigFromPlan(LegacyStrategyExecutionPlan plan)
    {
        // Any direction other than "shortOnly" (compared ignoring case), including null or an
        // unknown value, is emitted as "longOnly".
        var isShort = string.Equals(plan.NormalizedDirection, "shortOnly", StringComparison.OrdinalIgnoreCase);
        // Each condition is copied into a new case-insensitive dictionary, so the returned config
        // never shares a dictionary with the plan and lookups ignore key casing.
        var entrySpecs = plan.MappedEntryConditions.Select(d =>
            d.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase)).ToList();
        var exitSpecs = plan.MappedExitConditions.Select(d =>
            d.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase)).ToList();
        // The group logic is always written as "AND", matching the only root operator the legacy
        // runtime supports; the planner is expected to have rejected other group operators before
        // a plan exists.
        var strategy = new Dictionary<string, object>
        {
            ["name"] = "AST Strategy",
            ["direction"] = isShort ? "shortOnly" : "longOnly",
            ["logic"] = "AND",
            ["entryConditions"] = entrySpecs,
            ["exitConditions"] = exitSpecs
        };
        // The strategy sits under a single "customStrategy" key; the outer dictionary is
        // case-insensitive but the inner strategy dictionary uses the default ordinal comparer.
        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["customStrategy"] = strategy };
    }

    /// <summary>
    /// Returns null when the plan carries no FiveMinMomentum config, so a FiveMinMomentum result
    /// can still have a null StrategyConfig.
    /// </summary>
    private static Dictionary<string, object>? BuildFiveMinMomentumConfigFromPlan(LegacyStrategyExecutionPlan plan)
    {
        if (plan.FiveMinMomentumConfig is null) return null;
        // Return a mutable dictionary
        return plan.FiveMinMomentumConfig.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Shared truth for what the legacy runtime can actually execute: the supported group operator,
/// indicators, indicator outputs, risk-rule types, money-management keys, comparison operators
/// and cross directions.
/// </summary>
public static class LegacyStrategyExecutionCapabilities
{
    /// <summary>Legacy root-level group operator.</summary>
    public const ConditionGroupOperator SupportedGroupOperator = ConditionGroupOperator.And;

    /// <summary>
    /// Indicator kinds the legacy runtime can compute.
    /// Indicators outside this set are legacy-unsupported.
    /// </summary>
    public static readonly IReadOnlySet<IndicatorKind> SupportedIndicators = new HashSet<IndicatorKind>
    {
        IndicatorKind.MovingAverage,
        IndicatorKind.ExponentialMovingAverage,
        IndicatorKind.RelativeStrengthIndex,
        IndicatorKind.Macd,
        IndicatorKind.AverageTrueRange,
        IndicatorKind.AverageTrueRangePercent,
        IndicatorKind.AverageDirectionalIndex,
        IndicatorKind.BollingerBands,
        IndicatorKind.Kdj,
        IndicatorKind.Volume,
        IndicatorKind.VolumeMovingAverage,
        IndicatorKind.VolumeRatio,
        IndicatorKind.Highest,
        IndicatorKind.Lowest,
        IndicatorKind.Change,
        IndicatorKind.Return,
        IndicatorKind.WeightedMovingAverage,
        IndicatorKind.CommodityChannelIndex,
        IndicatorKind.OnBalanceVolume,
        IndicatorKind.MoneyFlowIndex,
        IndicatorKind.WilliamsR
    };

    /// <summary>
    /// Indicators the legacy runtime does not support.
    /// </summary>
    public static readonly IReadOnlySet<IndicatorKind> UnsupportedIndicators = new HashSet<IndicatorKind>
    {
        IndicatorKind.Supertrend,
        IndicatorKind.ParabolicSar,
        IndicatorKind.Ichimoku,
        IndicatorKind.StochRsi,
        IndicatorKind.Kama,
        IndicatorKind.Vwap
    };

    /// <summary>
    /// Indicator outputs the legacy runtime can extract.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedOutputs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "macd", "signal", "histogram",
        "upper", "middle", "lower",
        "k", "d", "j",
        "adx", "plusdi", "minusdi"
    };

    /// <summary>
    /// StrategyAst risk-rule type names the legacy risk evaluator supports.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedRiskRuleTypeNames = new HashSet<string>(StringComparer.Ordinal)
    {
        nameof(StopLossRiskRuleAst),
        nameof(MovingAverageStopLossRiskRuleAst),
        "TakeProfitRiskRuleAst",
        "RiskRewardTakeProfitRiskRuleAst",
        "TrailingStopRiskRuleAst",
        "TimeStopRiskRuleAst",
        "MaxDrawdownRiskRuleAst",
        "ConsecutiveLossPauseRiskRuleAst",
        "MaxOpenPositionsRiskRuleAst",
        "DailyLossLimitRiskRuleAst"
    };

    /// <summary>
    /// MoneyManagementAst V1 keys consumed by the legacy money-management evaluator.
    /// </summary>
    public static readonly IReadOnlySet<string> MoneyManagementV1Keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "mode",
        "baseSizingMode",
        "multiplier",
        "maxSteps",
        "cooldown",
        "afterMaxStepAction"
    };

    /// <summary>
    /// Comparison operators the legacy CustomDSL clause parser supports.
    /// </summary>
    public static readonly IReadOnlySet<ComparisonOperator> SupportedComparisonOperators = new HashSet<ComparisonOperator>
    {
        ComparisonOperator.GreaterThan,
        ComparisonOperator.GreaterThanOrEqual,
        ComparisonOperator.LessThan,
        ComparisonOperator.LessThanOrEqual,
        ComparisonOperator.Equal,
        ComparisonOperator.NotEqual,
        ComparisonOperator.Between,
        ComparisonOperator.Near
    };

    /// <summary>Cross directions the legacy CustomDSL clause supports.</summary>
    public static readonly IReadOnlySet<CrossDirection> SupportedCrossDirections = new HashSet<CrossDirection>
    {
        CrossDirection.GoldenCross,
        CrossDirection.DeathCross
    };

    /// <summary>Every indicator kind the AST model knows about.</summary>
    public static readonly IReadOnlyList<IndicatorKind> AllIndicatorKinds =
        (IndicatorKind[])Enum.GetValues(typeof(IndicatorKind));
}

/// <summary>
/// RelatedNodeId and RelatedRuleId are optional and point back to the AST node or risk rule that
/// caused the issue; only Code and Message appear in the exception text.
/// </summary>
public sealed record LegacyStrategyExecutionMappingIssue(
    string Code,
    string Message,
    string? RelatedNodeId = null,
    string? RelatedRuleId = null);
