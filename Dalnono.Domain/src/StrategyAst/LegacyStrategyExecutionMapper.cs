/*
 * Carries the outcome of mapping a strategy into an execution plan, and converts PositionSizingAst
 * to and from JSON. The converter's Read picks up five known properties by case-insensitive name
 * and keeps every other property as cloned JSON in ExtensionData. If any stored key is one of
 * WireShapeKeys, Read stores the whole object, and Write later replays that stored object verbatim
 * instead of the typed fields. Otherwise Write emits the typed fields followed by the extras.
 * Reading and writing therefore round-trip through ExtensionData, so what Write produces depends
 * on what Read kept.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Trading;

namespace Dalnono.Domain.StrategyAst;

public sealed record LegacyStrategyExecutionMappingResult
{
    /// <summary>True when it didn't have any failure.</summary>
    public required bool CanMap { get; init; }

    /// <summary>Mapped execution plan, when <see cref="CanMap"/> is true.</summary>
    public LegacyStrategyExecutionPlan? Plan { get; init; }

    /// <summary>Structured issues that caused the mapping result or a partial mapping outcome.</summary>
    public required IReadOnlyList<LegacyStrategyExecutionMappingIssue> Issues { get; init; }
};


public sealed record LegacyStrategyExecutionPlan
{
    public required string TemplateId { get; init; }


    public required string NormalizedDirection { get; init; }

    public RuleAst? EntryRule { get; init; }
    public RuleAst? ExitRule { get; init; }
    /// <summary>
    /// Both indexes start at -1 and keep that value unless an initializer sets them.
    /// </summary>
    public int EntryRuleIndex { get; init; } = -1;
    public int ExitRuleIndex { get; init; } = -1;
    public RiskProfile? RiskProfile { get; init; }
    public PositionProtectionSettings? PositionProtection { get; init; }

    /// <summary> Snapshot conditions expanded from the entry rule AST.</summary>
    public IReadOnlyList<IReadOnlyDictionary<string, object>> MappedEntryConditions { get; init; }
        = Array.Empty<IReadOnlyDictionary<string, object>>();

    /// <summary> Snapshot conditions expanded from the exit rule AST.</summary>
    public IReadOnlyList<IReadOnlyDictionary<string, object>> MappedExitConditions { get; init; }
        = Array.Empty<IReadOnlyDictionary<string, object>>();

    public IReadOnlyDictionary<string, object>? FiveMinMomentumConfig { get; init; }
}

public sealed class PositionSizingAstJsonConverter : JsonConverter<PositionSizingAst>
{
    /// <summary>
    /// Any of these keys, in any letter case, marks a payload for verbatim replay.
    /// </summary>
    private static readonly HashSet<string> WireShapeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "schemaVersion", "mode", "baseSizingMode"
    };

    public override PositionSizingAst Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException($"PositionSizingAst must be a JSON object (got {reader.TokenType}).");

        // Stays FixedQuantity when "kind" is missing or cannot be read.
        var kind = PositionSizingKind.FixedQuantity;
        decimal? fixedQuantity = null;
        decimal? fixedCashAmount = null;
        decimal? percentOfCapital = null;
        decimal? maxExposurePercent = null;
        Dictionary<string, JsonElement>? extensionData = null;

        // ParseValue consumes the whole object from the reader. The document is disposed when Read
        // returns, which is why every element that is kept gets cloned.
        using var root = JsonDocument.ParseValue(ref reader);
        foreach (var property in root.RootElement.EnumerateObject())
        {
            // A repeated property name overwrites the earlier value, since each branch simply
            // assigns.
            if (string.Equals(property.Name, "kind", StringComparison.OrdinalIgnoreCase))
                kind = ReadKind(property.Value);
            else if (string.Equals(property.Name, "fixedQuantity", StringComparison.OrdinalIgnoreCase))
                fixedQuantity = ReadNullableDecimal(property.Value);
            else if (string.Equals(property.Name, "fixedCashAmount", StringComparison.OrdinalIgnoreCase))
                fixedCashAmount = ReadNullableDecimal(property.Value);
            else if (string.Equals(property.Name, "percentOfCapital", StringComparison.OrdinalIgnoreCase))
                percentOfCapital = ReadNullableDecimal(property.Value);
            else if (string.Equals(property.Name, "maxExposurePercent", StringComparison.OrdinalIgnoreCase))
                maxExposurePercent = ReadNullableDecimal(property.Value);
            else
                (extensionData ??= new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase))[property.Name] = property.Value.Clone();
        }

        // A wire-shaped payload is replayed whole on write, so it keeps every property, typed ones
        // included.
        if (extensionData is not null && extensionData.Keys.Any(WireShapeKeys.Contains))
        {
            // Example: {"mode":"a","kind":"FixedCashAmount","fixedCashAmount":50} first yields
            // extras holding only mode. This pass rebuilds them as mode, kind and fixedCashAmount,
            // while the typed fields keep the values set by the first loop.
            extensionData = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in root.RootElement.EnumerateObject())
                extensionData[property.Name] = property.Value.Clone();
        }

        return new PositionSizingAst
        {
            Kind = kind,
            FixedQuantity = fixedQuantity,
            FixedCashAmount = fixedCashAmount,
            PercentOfCapital = percentOfCapital,
            MaxExposurePercent = maxExposurePercent,
            ExtensionData = extensionData
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        PositionSizingAst value,
        JsonSerializerOptions options)
    {
        // A null writer or value throws before anything is written.
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(value);

        writer.WriteStartObject();
        // For a wire-shaped value only the stored properties are written, so typed fields changed
        // after reading are not emitted.
        if (value.ExtensionData is { Count: > 0 } wire
            && wire.Keys.Any(WireShapeKeys.Contains))
        {
            foreach (var (propertyName, propertyValue) in wire)
            {
                writer.WritePropertyName(propertyName);
                propertyValue.WriteTo(writer);
            }
        }
        else
        {
            // Writes the enum name, which ReadKind parses back through its string path.
            writer.WriteString("kind", value.Kind.ToString());
            WriteNullableDecimal(writer, "fixedQuantity", value.FixedQuantity);
            WriteNullableDecimal(writer, "fixedCashAmount", value.FixedCashAmount);
            WriteNullableDecimal(writer, "percentOfCapital", value.PercentOfCapital);
            WriteNullableDecimal(writer, "maxExposurePercent", value.MaxExposurePercent);
            // When produced by Read, these extras hold only names that none of the typed branches
            // matched.
            if (value.ExtensionData is not null)
            {
                foreach (var (propertyName, propertyValue) in value.ExtensionData)
                {
                    writer.WritePropertyName(propertyName);
                    propertyValue.WriteTo(writer);
                }
            }
        }
        writer.WriteEndObject();
    }

    private static PositionSizingKind ReadKind(JsonElement value)
    {
        // A string matches an enum name regardless of case, so "fixedquantity" is accepted.
        if (value.ValueKind == JsonValueKind.String
            && Enum.TryParse<PositionSizingKind>(value.GetString(), ignoreCase: true, out var kind))
        {
            return kind;
        }

        // A number is accepted only if it fits Int32 and names a defined member. Anything else,
        // including null, falls back to FixedQuantity.
        if (value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var numericKind)
            && Enum.IsDefined(typeof(PositionSizingKind), numericKind))
        {
            return (PositionSizingKind)numericKind;
        }

        return PositionSizingKind.FixedQuantity;
    }

    /// <summary>
    /// Strings, nulls and numbers outside the decimal range all read as null, so a quoted "10" is
    /// dropped.
    /// </summary>
    private static decimal? ReadNullableDecimal(JsonElement value)
        => value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number)
            ? number
            : null;

    private static void WriteNullableDecimal(Utf8JsonWriter writer, string name, decimal? value)
    {
        // An absent value is written as an explicit null, which ReadNullableDecimal turns back
        // into null.
        if (value.HasValue)
            writer.WriteNumber(name, value.Value);
        else
            writer.WriteNull(name);
    }
}
