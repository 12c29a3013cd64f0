/*
 * Describes, as a tree of immutable JSON-serializable records, which strategy features the
 * execution contract supports and on which editing surfaces, with two enum converters for
 * System.Text.Json. StrategyExecutionCapabilitySnapshot is the root and holds one list per feature
 * family. Most entries pair an Id with CustomDsl and Ast strings, while operators and indicators
 * nest further records for text-tool flags and visual-editor surfaces. Every property is required
 * and init-only, so an object initializer must set all of them, and System.Text.Json
 * deserialization fails when any is absent from the JSON.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalnono.Domain.Trading;

namespace Dalnono.Domain.StrategyAst.Capability;

/// <summary>
/// Because allowIntegerValues is false, JSON numbers are refused when reading the enum, so only
/// camelCase member names round-trip, such as someValue for SomeValue.
/// </summary>
public sealed class CamelCaseStringEnumConverter : JsonStringEnumConverter
{
    public CamelCaseStringEnumConverter()
        : base(JsonNamingPolicy.CamelCase, allowIntegerValues: false)
    {
    }
}

/// <summary>
/// Registered in serializer options, this factory claims every enum type and picks a converter for
/// each type at runtime.
/// </summary>
public sealed class StringEnumFactoryConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
        => typeToConvert.IsEnum;

    public override JsonConverter? CreateConverter(
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Converters in JsonSerializerOptions.Converters take precedence over a [JsonConverter]
        // placed on the type, so the factory reads that attribute itself; without this step an
        // enum's own declared converter would be bypassed. inherit is false, so only an attribute
        // on the enum itself counts.
        var converterAttribute = typeToConvert
            .GetCustomAttribute<JsonConverterAttribute>(inherit: false);
        // The declared converter type is created through its parameterless constructor. If the
        // instance is not a JsonConverter, the attribute is ignored and the code below it is used
        // instead.
        if (converterAttribute?.ConverterType is not null &&
            Activator.CreateInstance(converterAttribute.ConverterType) is JsonConverter declaredConverter)
        {
            // A declared factory is asked for the concrete converter for this type rather than
            // being returned itself. For example, an enum marked with CamelCaseStringEnumConverter
            // yields that factory, and its CreateConverter supplies the camelCase converter for
            // the enum.
            return declaredConverter is JsonConverterFactory factory
                ? factory.CreateConverter(typeToConvert, options)
                : declaredConverter;
        }

        return new JsonStringEnumConverter();
    }
}

public sealed class IndicatorCapability
{
    public required string Id { get; init; }
    public required string CustomDsl { get; init; }
    public required string Ast { get; init; }
    public required StrategyTextCapability StrategyText { get; init; }
    public required VisualIndicatorCapability Visual { get; init; }
}

public sealed class StrategyTextCapability
{
    public required bool ParserRecognized { get; init; }
    public required bool SemanticAccepted { get; init; }
    public required bool CompletionVisible { get; init; }
    public required bool FormatterSupported { get; init; }
    public required bool ProjectionSupported { get; init; }
    public required bool PatchSupported { get; init; }
}

public sealed class VisualIndicatorCapability
{
    /// <summary>
    /// These are strings rather than flags, so each operation can carry a state beyond yes or no.
    /// </summary>
    public required string CanRead { get; init; }
    public required string CanCreate { get; init; }
    public required string CanEdit { get; init; }
    public required string CanPatch { get; init; }
}

public sealed class PriceFieldCapability
{
    public required string Id { get; init; }
    public required bool ActiveEnum { get; init; }
    public required string CustomDsl { get; init; }
    public required string Ast { get; init; }
    public required string Visual { get; init; }
}

public sealed class DirectionCapability
{
    public required string Id { get; init; }
    public required string CustomDsl { get; init; }
    public required string Ast { get; init; }
    public required bool VisualCreate { get; init; }
}

public sealed class RuleShapeCapability
{
    public required string Id { get; init; }
    public required string CustomDsl { get; init; }
    public required string Ast { get; init; }
}

/// <summary>
/// Same six flags as StrategyTextCapability, but a separate type. OperatorStrategyTextProfiles
/// holds one instance per context, so an operator's text support can differ between strategy
/// definition, backtest execution and legacy migration preview.
/// </summary>
public sealed class OperatorStrategyTextCapability
{
    public required bool ParserRecognized { get; init; }
    public required bool SemanticAccepted { get; init; }
    public required bool CompletionVisible { get; init; }
    public required bool FormatterSupported { get; init; }
    public required bool ProjectionSupported { get; init; }
    public required bool PatchSupported { get; init; }
}

public sealed class OperatorStrategyTextProfiles
{
    public required OperatorStrategyTextCapability StrategyDefinition { get; init; }
    public required OperatorStrategyTextCapability BacktestExecution { get; init; }
    public required OperatorStrategyTextCapability LegacyMigrationPreview { get; init; }
}

public sealed class VisualOperatorSurfaceCapability
{
    public required string CanRead { get; init; }
    public required string CanCreate { get; init; }
    public required string CanEditExisting { get; init; }
}

public sealed class OperatorVisualSurfaces
{
    public required VisualOperatorSurfaceCapability Canvas { get; init; }
    public required VisualOperatorSurfaceCapability ActiveRuleEditor { get; init; }
    public required VisualOperatorSurfaceCapability ReadonlySummary { get; init; }
}

public sealed class OperatorVisualPersistence
{
    public required string AtomicAstPatch { get; init; }
}

public sealed class OperatorVisualCapability
{
    public required OperatorVisualSurfaces Surfaces { get; init; }
    public required OperatorVisualPersistence Persistence { get; init; }
}

public sealed class OperatorCapability
{
    public required string Id { get; init; }
    public required OperatorKind Kind { get; init; }
    public required OperatorParameterContract ParameterContract { get; init; }
    public required string CustomDsl { get; init; }
    public required string Ast { get; init; }
    public required OperatorStrategyTextProfiles StrategyText { get; init; }
    public required OperatorVisualCapability Visual { get; init; }
}

public sealed class ConditionCapability
{
    public required string Id { get; init; }
    public required string CustomDsl { get; init; }
    public required string Ast { get; init; }
}

public sealed class PositionSizingCapability
{
    public required string Id { get; init; }
    public required string CustomDsl { get; init; }
    public required string Ast { get; init; }
}

public sealed class EnvironmentCapability
{
    public required string Id { get; init; }
    public required string CustomDsl { get; init; }
    public required string Ast { get; init; }
}

public sealed class EvaluatorModeCapability
{
    public required string Id { get; init; }
    public required bool Supported { get; init; }
    public required bool DefaultEvaluatorMode { get; init; }
    public required EvaluatorModeEnvironments Environments { get; init; }
}

public sealed class EvaluatorModeEnvironments
{
    /// <summary>
    /// JsonPropertyName fixes these keys in PascalCase and overrides any naming policy on the
    /// options, so camelCase serialization still emits Backtest, Live and Replay.
    /// </summary>
    [JsonPropertyName("Backtest")]
    public required string Backtest { get; init; }

    [JsonPropertyName("Live")]
    public required string Live { get; init; }

    [JsonPropertyName("Replay")]
    public required string Replay { get; init; }
}

/// <summary>
/// Read model for the strategy execution contract.
/// </summary>
public sealed class StrategyExecutionCapabilitySnapshot
{
    /// <summary>
    /// Constant for the contract version this code defines; the type does not tie an instance's
    /// ContractVersion to this value.
    /// </summary>
    public const int CurrentContractVersion = 1;

    public required int ContractVersion { get; init; }
    public required IReadOnlyList<int> StrategyAstSchemaVersions { get; init; }
    public required IReadOnlyList<EvaluatorModeCapability> EvaluatorModes { get; init; }
    public required IReadOnlyList<ConditionCapability> Conditions { get; init; }
    public required IReadOnlyList<OperatorCapability> Operators { get; init; }
    /// <summary>
    /// IndicatorOutputs and RiskRules are plain string lists, unlike the other feature lists, which
    /// carry a capability record per entry.
    /// </summary>
    public required IReadOnlyList<string> IndicatorOutputs { get; init; }
    public required IReadOnlyList<IndicatorCapability> Indicators { get; init; }
    public required IReadOnlyList<PriceFieldCapability> PriceFields { get; init; }
    public required IReadOnlyList<DirectionCapability> Directions { get; init; }
    public required IReadOnlyList<RuleShapeCapability> RuleShape { get; init; }
    public required IReadOnlyList<PositionSizingCapability> PositionSizing { get; init; }
    public required IReadOnlyList<string> RiskRules { get; init; }
    public required string UnknownRiskRule { get; init; }
    public required IReadOnlyList<string> MoneyManagementV1Keys { get; init; }
}
