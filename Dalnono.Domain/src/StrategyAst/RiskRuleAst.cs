/*
 * Defines the serializable shapes of strategy risk rules: an abstract base record carrying an
 * Enabled flag and extension data, and ten sealed records, each holding the parameters of one rule
 * kind. When System.Text.Json deserializes a RiskRuleAst, it picks the concrete record from the
 * "riskRuleType" property, using the discriminator strings registered on the base. The records
 * only hold values and do not validate or evaluate them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst;

// 资金/风险管理层的 JsonDerivedType discriminator 路由。风险规则不进入 contract 目录，
// 未来新增风控规则不需要发布新的策略 AST contract 版本。
[JsonPolymorphic(TypeDiscriminatorPropertyName = "riskRuleType")]
[JsonDerivedType(typeof(StopLossRiskRuleAst), "stopLoss")]
[JsonDerivedType(typeof(MovingAverageStopLossRiskRuleAst), "movingAverageStopLoss")]
[JsonDerivedType(typeof(TakeProfitRiskRuleAst), "takeProfit")]
[JsonDerivedType(typeof(RiskRewardTakeProfitRiskRuleAst), "riskRewardTakeProfit")]
[JsonDerivedType(typeof(TrailingStopRiskRuleAst), "trailingStop")]
[JsonDerivedType(typeof(TimeStopRiskRuleAst), "timeStop")]
[JsonDerivedType(typeof(MaxDrawdownRiskRuleAst), "maxDrawdown")]
[JsonDerivedType(typeof(ConsecutiveLossPauseRiskRuleAst), "consecutiveLossPause")]
[JsonDerivedType(typeof(MaxOpenPositionsRiskRuleAst), "maxOpenPositions")]
[JsonDerivedType(typeof(DailyLossLimitRiskRuleAst), "dailyLossLimit")]
public abstract record RiskRuleAst
{
    // 与 Trigger/Action 一致，RiskRule 暂不需要 CSL 的 Optional<...> 三态——
    // AST 在 host 端只是 evaluator 输入快照，没有 partial-update 形态。
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// JSON properties that match no member of the concrete record are gathered here and written
    /// back on serialization, so unknown fields survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

public sealed record StopLossRiskRuleAst : RiskRuleAst
{
    /// <summary>
    /// Properties without an initializer fall back to the type default, so an omitted percent
    /// deserializes as 0.
    /// </summary>
    public decimal StopLossPercent { get; init; }
}

public sealed record MovingAverageStopLossRiskRuleAst : RiskRuleAst
{
    /// <summary>
    /// These initializers apply when the JSON omits the property, for example giving Period 20.
    /// </summary>
    public int Period { get; init; } = 20;
    public int ConfirmationBars { get; init; } = 1;
    public decimal BufferPercent { get; init; } = 0.001m;
}

public sealed record TakeProfitRiskRuleAst : RiskRuleAst
{
    public decimal TakeProfitPercent { get; init; }
}

public sealed record RiskRewardTakeProfitRiskRuleAst : RiskRuleAst
{
    /// <summary>
    /// Defaults to 2 when the property is absent.
    /// </summary>
    public decimal RiskRewardRatio { get; init; } = 2m;
}

public sealed record TrailingStopRiskRuleAst : RiskRuleAst
{
    public decimal TrailingStopPercent { get; init; }
    public decimal ActivationProfitPercent { get; init; }
    public decimal DrawdownPercent { get; init; }
}

public sealed record TimeStopRiskRuleAst : RiskRuleAst
{
    /// <summary>
    /// Both limits are nullable, so an omitted limit stays null and can be told apart from an
    /// explicit 0.
    /// </summary>
    public int? MaxHoldingBars { get; init; }
    public int? MaxHoldingMinutes { get; init; }
}

public sealed record MaxDrawdownRiskRuleAst : RiskRuleAst
{
    public decimal MaxDrawdownPercent { get; init; }
}

public sealed record ConsecutiveLossPauseRiskRuleAst : RiskRuleAst
{
    public int MaxConsecutiveLosses { get; init; }
    /// <summary>
    /// Nullable, so an omitted pause stays null rather than becoming 0.
    /// </summary>
    public int? PauseMinutes { get; init; }
}

public sealed record MaxOpenPositionsRiskRuleAst : RiskRuleAst
{
    public int MaxOpenPositions { get; init; }
}

public sealed record DailyLossLimitRiskRuleAst : RiskRuleAst
{
    public decimal MaxDailyLossPercent { get; init; }
}
