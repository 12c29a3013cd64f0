using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// 条件节点基类。
/// 使用 JSON 多态序列化，类型判别符为 "conditionType"。
/// 新增具体条件类型时需同步添加 JsonDerivedType attribute。
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "conditionType")]
[JsonDerivedType(typeof(ConditionGroupAst), "group")]
[JsonDerivedType(typeof(ComparisonConditionAst), "comparison")]
[JsonDerivedType(typeof(CrossConditionAst), "cross")]
[JsonDerivedType(typeof(EventConditionAst), "event")]
[JsonDerivedType(typeof(OccurrenceConditionAst), "occurrence")]
public abstract record ConditionNodeAst
{
}
