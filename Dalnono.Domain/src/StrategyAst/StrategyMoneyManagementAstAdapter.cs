/*
 * Converts strategy position-sizing data into a MoneyManagementConfig, and converts a config back
 * through the wire contract. A JsonElement, a PositionSizingAst or a dictionary all end up in the
 * dictionary Parse, which chooses a format by key. A non-null schemaVersion, or a mode or
 * baseSizingMode key, selects MoneyManagementWireContract.Parse, while a non-null kind selects the
 * legacy kinds handled here. Legacy kinds always build a Fixed-mode config that is checked by
 * Validate, with failures rethrown as InvalidDataException. FromPositionSizingAst maps the typed
 * AST fields directly and never builds a dictionary.
 */
using System.Globalization;
using System.Text.Json;
using Dalnono.Domain.Trading;

namespace Dalnono.Domain.StrategyAst;

public static class StrategyMoneyManagementAstAdapter
{
    /// <summary>
    /// These names are matched ordinally and case-sensitively by FromLegacyKind. FixedNotional and
    /// FixedCashAmount both yield FixedAmount sizing.
    /// </summary>
    public const string KindFixedQuantity = "FixedQuantity";
    public const string KindFixedNotional = "FixedNotional";
    public const string KindFixedCashAmount = "FixedCashAmount";
    public const string KindPercentOfCapital = "PercentOfCapital";

    /// <summary>
    /// Values stay boxed as JsonElement. Keys become case-insensitive, so two properties whose
    /// names differ only in case make ToDictionary throw ArgumentException.
    /// </summary>
    public static MoneyManagementConfig Parse(JsonElement positionSizing)
    {
        if (positionSizing.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException($"Strategy positionSizing must be a JSON object (got {positionSizing.ValueKind}).");
        }

        var raw = positionSizing
            .EnumerateObject()
            .ToDictionary(property => property.Name, property => (object)property.Value, StringComparer.OrdinalIgnoreCase);
        return Parse(raw);
    }

    public static MoneyManagementConfig Parse(IReadOnlyDictionary<string, object> positionSizing)
    {
        ArgumentNullException.ThrowIfNull(positionSizing);

        // A non-null schemaVersion wins over kind, so a dictionary holding both is parsed as the
        // wire contract.
        if (MoneyManagementWireContract.TryGet(positionSizing, "schemaVersion", out var schemaVersion) && schemaVersion != null)
        {
            return MoneyManagementWireContract.Parse(positionSizing, 0m);
        }

        // For a JsonElement string, ToString returns the bare text, so a JSON "FixedQuantity"
        // matches the constant.
        if (MoneyManagementWireContract.TryGet(positionSizing, "kind", out var legacyKind) && legacyKind != null)
        {
            return FromLegacyKind(legacyKind.ToString() ?? string.Empty, positionSizing);
        }

        // Reached when kind is absent or null. A mode or baseSizingMode key alone is enough to
        // choose the wire parser.
        if (LooksLikeWireShape(positionSizing))
        {
            return MoneyManagementWireContract.Parse(positionSizing, 0m);
        }

        // Lists the keys it saw. An empty dictionary ends up here with an empty key list.
        throw new InvalidDataException("Unrecognized strategy positionSizing shape: keys " + string.Join(", ", positionSizing.Keys) + ".");
    }

    public static MoneyManagementConfig Parse(PositionSizingAst sizing)
    {
        ArgumentNullException.ThrowIfNull(sizing);

        return Parse(ToRawDictionary(sizing));
    }

    /// <summary>
    /// Extension data is copied first. If it already has a wire-shape key, it is returned unchanged
    /// and the typed Kind and amount properties are ignored. Otherwise kind and each non-null
    /// amount are added, overwriting same-named extension entries.
    /// </summary>
    public static IReadOnlyDictionary<string, object> ToRawDictionary(PositionSizingAst sizing)
    {
        ArgumentNullException.ThrowIfNull(sizing);

        var raw = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        if (sizing.ExtensionData is not null)
        {
            foreach (var entry in sizing.ExtensionData)
            {
                raw[entry.Key] = entry.Value;
            }
        }

        if (LooksLikeWireShape(raw))
        {
            return raw;
        }

        // The enum member name has to equal a Kind constant for FromLegacyKind to accept it.
        raw["kind"] = sizing.Kind.ToString();
        if (sizing.FixedQuantity is { } quantity)
        {
            raw["fixedQuantity"] = quantity;
        }
        if (sizing.FixedCashAmount is { } cashAmount)
        {
            raw["fixedCashAmount"] = cashAmount;
        }
        if (sizing.PercentOfCapital is { } percent)
        {
            raw["percentOfCapital"] = percent;
        }

        return raw;
    }

    /// <summary>
    /// Uses only the typed properties, unlike Parse(PositionSizingAst), so extension data has no
    /// effect. A missing or non-positive amount for the chosen kind throws before Validate runs.
    /// </summary>
    public static MoneyManagementConfig FromPositionSizingAst(PositionSizingAst sizing)
    {
        ArgumentNullException.ThrowIfNull(sizing);

        return sizing.Kind switch
        {
            PositionSizingKind.FixedQuantity =>
                Fixed(MoneyManagementBaseSizingMode.BaseQuantity, quantity: RequirePositive(sizing.FixedQuantity, KindFixedQuantity), context: KindFixedQuantity),
            PositionSizingKind.FixedCashAmount =>
                Fixed(MoneyManagementBaseSizingMode.FixedAmount, size: RequirePositive(sizing.FixedCashAmount, KindFixedCashAmount), context: KindFixedCashAmount),
            PositionSizingKind.PercentOfCapital =>
                Fixed(
                    MoneyManagementBaseSizingMode.EquityPercent,
                    percent: MoneyManagementWireContract.MigrateLegacyPercentToFraction(RequirePositive(sizing.PercentOfCapital, KindPercentOfCapital)),
                    context: KindPercentOfCapital),
            _ => throw new InvalidDataException($"Unsupported strategy positionSizing kind: {sizing.Kind}."),
        };
    }

    public static IReadOnlyDictionary<string, object> ToPositionSizingJson(MoneyManagementConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        return MoneyManagementWireContract.Serialize(config);
    }

    /// <summary>
    /// Each kind needs its own amount key, looked up through TryGet. The other amount fields are
    /// left at 0m in the resulting config.
    /// </summary>
    private static MoneyManagementConfig FromLegacyKind(string kind, IReadOnlyDictionary<string, object> positionSizing)
    {
        return kind switch
        {
            KindFixedQuantity => Fixed(
                MoneyManagementBaseSizingMode.BaseQuantity,
                quantity: ReadRequiredPositiveNumber(positionSizing, "fixedQuantity", kind),
                context: kind),
            KindFixedNotional => Fixed(
                MoneyManagementBaseSizingMode.FixedAmount,
                size: ReadRequiredPositiveNumber(positionSizing, "fixedNotional", kind),
                context: kind),
            KindFixedCashAmount => Fixed(
                MoneyManagementBaseSizingMode.FixedAmount,
                size: ReadRequiredPositiveNumber(positionSizing, "fixedCashAmount", kind),
                context: kind),
            KindPercentOfCapital =>
                Fixed(
                    MoneyManagementBaseSizingMode.EquityPercent,
                    percent: MoneyManagementWireContract.MigrateLegacyPercentToFraction(
                        ReadRequiredPositiveNumber(positionSizing, "percentOfCapital", kind)),
                    context: kind),
            _ => throw new InvalidDataException($"Unknown strategy positionSizing kind: {kind}."),
        };
    }

    /// <summary>
    /// Amounts that are not passed stay at 0m. An InvalidOperationException from Validate is
    /// rewrapped as InvalidDataException with the context prefixed, while other exceptions pass
    /// through unchanged.
    /// </summary>
    private static MoneyManagementConfig Fixed(
        MoneyManagementBaseSizingMode sizingMode,
        decimal size = 0m,
        decimal percent = 0m,
        decimal quantity = 0m,
        string context = "")
    {
        var config = new MoneyManagementConfig
        {
            Mode = PositionSizingMode.Fixed,
            BaseSizingMode = sizingMode,
            BaseOrderSize = size,
            BaseOrderPercent = percent,
            BaseOrderQuantity = quantity,
        };

        try
        {
            config.Validate();
        }
        catch (InvalidOperationException exception)
        {
            throw new InvalidDataException("Illegal strategy positionSizing (" + context + "): " + exception.Message, exception);
        }

        return config;
    }

    /// <summary>
    /// Unlike the checks in Parse, this ignores the values and tests only what TryGet reports for
    /// each key.
    /// </summary>
    private static bool LooksLikeWireShape(IReadOnlyDictionary<string, object> positionSizing)
    {
        return MoneyManagementWireContract.TryGet(positionSizing, "schemaVersion", out _)
               || MoneyManagementWireContract.TryGet(positionSizing, "mode", out _)
               || MoneyManagementWireContract.TryGet(positionSizing, "baseSizingMode", out _);
    }

    /// <summary>
    /// Null and zero both fail. FixedQuantity 0 reports "got 0", while null leaves the value empty
    /// in the message.
    /// </summary>
    private static decimal RequirePositive(decimal? value, string fieldName)
    {
        if (value is not { } v || v <= 0m)
        {
            throw new InvalidDataException($"Strategy positionSizing {fieldName} must be a positive number (got {value}).");
        }

        return v;
    }

    /// <summary>
    /// Accepts decimal, double, int, long, a numeric JsonElement or an invariant-culture string.
    /// With NumberStyles.Number, "1,000" reads as 1000m, and "-1" parses but fails the positive
    /// check.
    /// </summary>
    private static decimal ReadRequiredPositiveNumber(
        IReadOnlyDictionary<string, object> source,
        string key,
        string context)
    {
        // A missing key and a null value raise the same error.
        if (!MoneyManagementWireContract.TryGet(source, key, out var raw) || raw == null)
        {
            throw new InvalidDataException($"Strategy positionSizing ({context}) is missing '{key}'.");
        }

        // Doubles outside the decimal range, NaN and infinities become null and are rejected
        // below. Strings parse with the invariant culture, so "1.5" reads the same on every locale.
        // Other types such as float are rejected.
        decimal? number = raw switch
        {
            decimal d => d,
            double dbl when double.IsFinite(dbl) && dbl >= (double)decimal.MinValue && dbl <= (double)decimal.MaxValue => (decimal)dbl,
            int i => i,
            long l => l,
            JsonElement je when je.ValueKind == JsonValueKind.Number && je.TryGetDecimal(out var decimalValue) => decimalValue,
            string s when decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null,
        };

        // A JsonElement holding a JSON string matches none of the cases, so a quoted number from
        // Parse(JsonElement) is rejected here, as is a number too large for decimal.
        if (number is not { } value || value <= 0m)
        {
            throw new InvalidDataException(
                $"Strategy positionSizing ({context}) '{key}' must be a positive finite number (got {raw}).");
        }

        return value;
    }
}
