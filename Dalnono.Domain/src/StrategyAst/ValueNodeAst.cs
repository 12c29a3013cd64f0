/*
 * Value nodes for strategy expressions are literals, price fields, indicators and state fields,
 * and JSON tells them apart by a "valueType" discriminator. An indicator node carries a period,
 * source field and optional settings, and it checks its own parameter combination through the
 * shared strategy parameter validator.
 */
using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// Each discriminator string maps to one concrete subtype, so a value subtype left unregistered
/// here cannot be serialized polymorphically.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "valueType")]
[JsonDerivedType(typeof(LiteralValueAst), "literal")]
[JsonDerivedType(typeof(PriceFieldAst), "price")]
[JsonDerivedType(typeof(IndicatorValueAst), "indicator")]
[JsonDerivedType(typeof(StateValueAst), "state")]
public abstract record ValueNodeAst;

public sealed record LiteralValueAst : ValueNodeAst
{
    public decimal Value { get; init; }
}

public sealed record PriceFieldAst : ValueNodeAst
{
    public PriceFieldKind Field { get; init; } = PriceFieldKind.Close;
}

public sealed record IndicatorValueAst : ValueNodeAst
{
    public IndicatorKind Indicator { get; init; }

    public int Period { get; init; } = 20;

    public PriceFieldKind SourceField { get; init; } = PriceFieldKind.Close;

    /// <summary>
    /// These nullable settings stay null unless given, so one record shape can hold the parameters
    /// of different indicator kinds.
    /// </summary>
    public int? FastPeriod { get; init; }

    public int? SlowPeriod { get; init; }

    public int? SignalPeriod { get; init; }

    public decimal? StdDev { get; init; }

    public int? KPeriod { get; init; }

    public int? DPeriod { get; init; }

    public int? Slowing { get; init; }

    public string? Output { get; init; }

    public decimal? SarAcceleration { get; init; }

    public decimal? SarAccelerationStep { get; init; }

    public decimal? SarAccelerationMax { get; init; }

    /// <summary>
    /// 获取此指标实例参数组合的校验错误消息列表。
    /// </summary>
    public IReadOnlyList<string> GetValidationErrors()
    {
        // Passes this whole instance to the validator, which checks the kind together with its
        // settings.
        return Validation.StrategyParameterValidator.ValidateSingleIndicator(this);
    }
}

public sealed record StateValueAst : ValueNodeAst
{
    public StateFieldKind Field { get; init; }
}
