using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// 策略 AST 根节点。
/// </summary>
public sealed record StrategyAst
{
    /// <summary>
    /// Defaults to 1 when the JSON omits the field, so documents without a version read as schema
    /// 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public string? StrategyId { get; init; }

    public string? Name { get; init; }

    public string? Description { get; init; }

    /// <summary>long 或 short。</summary>
    public string? Direction { get; init; }

    public MarketContextAst? MarketContext { get; init; }

    public PositionSizingAst? PositionSizing { get; init; }

    /// <summary>
    /// Initialized empty so a missing array deserializes to an empty list rather than null; callers
    /// can iterate without null checks.
    /// </summary>
    public List<RuleAst> Rules { get; init; } = [];

    public List<RiskRuleAst> RiskRules { get; init; } = [];

    /// <summary>
    /// 扩展字段容器。核心 AST 未建模的未知 JSON 属性收集到此。
    /// 禁止语义有歧义的新字段放这里。
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}
