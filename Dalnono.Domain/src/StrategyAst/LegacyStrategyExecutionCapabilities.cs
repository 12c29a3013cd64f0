using System.Collections.Generic;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// Single source of truth for what the legacy execution adapter can run.
/// Every set here is the *upper bound* of the legacy CustomDsl /
/// AlwaysBuyOnce / FiveMinMomentum paths — those paths read at most
/// (direction, entry rule, exit rule, risk, position protection,
/// money management externally) and silently drop every other piece
/// of the AST. Anything outside these lists would either be dropped
/// or fail open, so the adapter must refuse the AST up front and
/// tell the user.
///
/// The lists are intentionally stable strings rather than C# enums
/// because the source AST is JSON-shaped (the <c>$type</c> +
/// <c>enumValue</c> round-trip on the DTO side) and the adapter must
/// be able to compare against the JSON-shaped tokens cheaply.
/// </summary>
public static class LegacyStrategyExecutionCapabilities
{
    /// <summary>
    /// Comparison operators the legacy <c>ConditionOperator</c>
    /// enum + <c>IndicatorService</c> can evaluate. Anything else
    /// fails open inside the runtime (returns <c>false</c>) and
    /// the user only sees a silent "no trade".
    /// </summary>
    public static readonly IReadOnlySet<ComparisonOperator> SupportedComparisonOperators =
        new HashSet<ComparisonOperator>
        {
            ComparisonOperator.GreaterThan,
            ComparisonOperator.GreaterThanOrEqual,
            ComparisonOperator.LessThan,
            ComparisonOperator.LessThanOrEqual,
            ComparisonOperator.Equal,
            ComparisonOperator.NotEqual,
            ComparisonOperator.Between,
            ComparisonOperator.Near,
        };

    /// <summary>
    /// CrossDirection values that map to a legacy
    /// <c>CrossUp</c> / <c>CrossDown</c> condition. Death cross is
    /// represented as <see cref="CrossDirection.DeathCross"/> on
    /// the AST and is what the legacy <c>CrossDown</c> kind means,
    /// so this set has two entries either way (the field name in
    /// the DSL is <c>Direction</c>, not <c>Kind</c> — the value
    /// enum is named <see cref="CrossDirection"/>).
    /// </summary>
    public static readonly IReadOnlySet<CrossDirection> SupportedCrossDirections =
        new HashSet<CrossDirection>
        {
            CrossDirection.GoldenCross,
            CrossDirection.DeathCross,
        };

    /// <summary>
    /// Indicator kinds the legacy <c>IndicatorService</c> can compute.
    /// Every identifier the ND System and the DSL carry is in this list;
    /// indicators that the DSL does not carry (e.g. Donchian channel, VWAP
    /// adapter) remain out of the legacy path and round-trip through the
    /// native evaluator the moment the AST does carry them.
    /// </summary>
    public static readonly IReadOnlySet<IndicatorKind> SupportedIndicators =
        new HashSet<IndicatorKind>
        {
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
            IndicatorKind.Supertrend,
            IndicatorKind.ParabolicSar,
            IndicatorKind.WeightedMovingAverage,
            IndicatorKind.CommodityChannelIndex,
            IndicatorKind.OnBalanceVolume,
            IndicatorKind.MoneyFlowIndex,
            IndicatorKind.WilliamsR,
            IndicatorKind.Ichimoku,
            IndicatorKind.StochRsi,
            IndicatorKind.Kama,
            IndicatorKind.Vwap,
            IndicatorKind.MovingAverage,
        };

    /// <summary>
    /// Output selectors allowed when an indicator carries an
    /// explicit <c>Output</c>. An empty / whitespace Output is
    /// accepted and defaults to the primary line. The named
    /// outputs are per-indicator; the resolver answers <c>null</c>
    /// for unknown ones.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedOutputs =
        new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            // MACD
            "signal",
            "histogram",
            // BOLL / KDJ / Ichimoku / ADX
            "upper",
            "middle",
            "lower",
            "k",
            "d",
        };

    /// <summary>
    /// RiskRuleAst concrete types the legacy <c>RiskProfile</c>
    /// mapping understands. The <c>OfType&lt;T&gt;()</c> filter on
    /// the adapter side reads exactly these sixs and silently
    /// drops every other subclass — a future <c>PositionSizingRiskRule</c>,
    /// <c>DrawdownGradientRule</c> or similar would not be flagged
    /// unless the execution mapper enumerates the rule kinds it
    /// actually maps and surfaces unsupported ones as a typed issue.
    ///
    /// <para>Note: this list shares names with six of the
    /// <c>RiskProfileAstSupportCatalog.SupportedRiskRuleTypeNames</c>
    /// entries, but the consumer is different. The catalog is
    /// PipelineValidator's gate (it decides whether a pipeline is
    /// authorable / previewable); this set is the execution
    /// adapter's gate (it decides whether a previewable pipeline
    /// can be turned into a legacy backtest request). The two must
    /// agree on the six mapping names but the catalog may grow new
    /// types that the legacy adapter does not yet map, and the
    /// adapter must reject those instead of failing silently.</para>
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedRiskRuleTypeNames =
        new HashSet<string>
        {
            nameof(StopLossRiskRuleAst),
            nameof(MovingAverageStopLossRiskRuleAst),
            nameof(TakeProfitRiskRuleAst),
            nameof(RiskRewardTakeProfitRiskRuleAst),
            nameof(TrailingStopRiskRuleAst),
            nameof(TimeStopRiskRuleAst),
            nameof(MaxOpenPositionsRiskRuleAst),
            nameof(DailyLossLimitRiskRuleAst),
            nameof(MaxDrawdownRiskRuleAst),
        };

    /// <summary>
    /// PositionSizingAst extension keys that belong to money
    /// management v1 (<c>fixedPercent</c> / <c>volatilityTarget</c> /
    /// <c>drawdownRiskGradient</c>). The legacy adapter does not
    /// read these and the current backtest path resolves sizing
    /// through the flat <c>OrderQuantity</c> field, so an AST that
    /// carries any of these keys would otherwise get a pipeline-scoped
    /// silent-fail recovery (<c>PipelinePositionSizing</c>) without
    /// telling the user the legacy path will not honour the request.
    /// </summary>
    public static readonly IReadOnlySet<string> MoneyManagementV1Keys =
        new HashSet<string>(System.StringComparer.Ordinal)
         {
              StrategyPositionSizingExtensions.FixedPercentKey,
              StrategyPositionSizingExtensions.VolatilityTargetKey,
              StrategyPositionSizingExtensions.DrawdownRiskGradientKey,
          };
 }
