using System.Globalization;
using System.Text.Json;

namespace Dalnono.Domain.Trading;

/// <summary>
/// The single authoritative serializer + deserializer for
/// <see cref="MoneyManagementConfig"/>. Every money-management JSON blob — the
/// column written by the grid scheduler, robot duplication (carry-config
/// cloning), robot install (sharing a publisher template), robot download /
/// import / upload on the client, and the cloud order-execution engine —
/// delegates here, so they all share:
///
///  * the wire shape: canonical keys, <see cref="CurrentSchemaVersion"/>;
///  * the legacy fallback: an OLD blob with NO <c>schemaVersion</c> is read by
///    the lenient legacy parser (an explicit <c>continueAtMaxStep: true</c> keeps
///    continuing at max step, otherwise the after-max-step action is `Block`),
///    while an unknown schema version is refused.
///
/// <see cref="MoneyManagementConfig.Multiplier"/> defaults to 1.0 when a
/// current-version blob omits the field — the library's honest
/// <c>Martingale(1m)</c> arithmetic falls out naturally for a Fixed-mode
/// config; without this default, a blob that omits the field would fail to
/// save with <c>money-management.multiplier must be greater than zero.</c>
/// </summary>
public static class MoneyManagementWireContract
{
    /// <summary>
    /// Readers accept only this version; any other explicit schemaVersion is refused by Parse.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    public const string SchemaVersionKey = "schemaVersion";

    /// <summary>Strict wire shape written into the envelope's
    /// <c>moneyManagement</c> blob today.</summary>
    public static IReadOnlyDictionary<string, object?> Serialize(MoneyManagementConfig config)
    {
        // Every blob written here carries schemaVersion, so Parse always reads it back through
        // ParseV1 and never through the legacy parser.
        ArgumentNullException.ThrowIfNull(config);
        return new Dictionary<string, object?>
        {
            [SchemaVersionKey] = CurrentSchemaVersion,
            ["mode"] = config.Mode.ToString(),
            ["baseSizingMode"] = config.BaseSizingMode.ToString(),
            ["baseOrderSize"] = config.BaseOrderSize,
            ["baseOrderPercent"] = config.BaseOrderPercent,
            ["baseOrderQuantity"] = config.BaseOrderQuantity,
            ["multiplier"] = config.Multiplier,
            ["maxSteps"] = config.MaxSteps,
            ["maxPositionRatio"] = config.MaxPositionRatio,
            ["afterMaxStepAction"] = config.AfterMaxStepAction.ToString(),
            ["afterMaxStepCooldownMinutes"] = config.AfterMaxStepCooldownMinutes,
            ["continueAtMaxStep"] = config.AfterMaxStepAction == AfterMaxStepAction.Hold,
            ["resetAfterWin"] = config.ResetAfterWin,
            ["resetAfterLoss"] = config.ResetAfterLoss,
            ["maxTotalPositionRatio"] = config.MaxTotalPositionRatio,
            ["maxSequenceNotional"] = config.MaxSequenceNotional,
        };
    }

    /// <summary>
    /// Web defaults only affect property names, not dictionary keys, so the keys go out exactly as
    /// spelled in Serialize.
    /// </summary>
    public static string SerializeToJson(MoneyManagementConfig config) =>
        JsonSerializer.Serialize(Serialize(config), JsonOptions);

    /// <summary>
    /// fallbackBaseOrderSize is used only on the legacy path. Versioned blobs default a missing
    /// baseOrderSize to 0.
    /// </summary>
    public static MoneyManagementConfig Parse(
        IReadOnlyDictionary<string, object?> values,
        decimal fallbackBaseOrderSize)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A missing key, a CLR null and a JSON null all count as an unversioned legacy blob. Any
        // other value must be an integer version.
        if (!TryGet(values, SchemaVersionKey, out var rawVersion) || rawVersion is null ||
            (rawVersion is JsonElement je && je.ValueKind == JsonValueKind.Null))
        {
            // Legacy blob (no schemaVersion) — read with the lenient legacy parser.
            return ParseLegacy(values, fallbackBaseOrderSize);
        }
        // Throws InvalidDataException for a non-integer version such as the string "1" or 1.5. A
        // double 1.0 is accepted as 1.
        var version = ReadVersionStrict(rawVersion);
        if (version != CurrentSchemaVersion)
        {
            // Fail closed: an unknown schema version is an unsafe sizing contract we must
            // not guess about. Refuse rather than silently degrade.
            throw new System.IO.InvalidDataException(
                $"Unsupported money-management schemaVersion: {version}. " +
                $"This build supports up to {CurrentSchemaVersion}.");
        }
        return ParseV1(values);
    }

    /// <summary>Normalize a user value to the FRACTION wire contract.
    ///
    /// Historic legacy blobs and form labels carried percent-as-humans-write-it
    /// (`baseOrderPercent: 5` meaning 5 %); the wire contract is now a true
    /// fraction. A value in `(1, 100]` is interpreted as legacy percent and divided
    /// by 100; any other value is taken at face value.
    /// 
    /// ### Semantics
    /// - non-positive → returned unchanged.
    /// - `(0, 1]` → unchanged (canonical fraction).
    /// - `(1, 100]` → `value / 100` (legacy percent).
    /// - `> 100` → unchanged.
    /// </summary>
    public static decimal MigrateLegacyPercentToFraction(decimal value)
    {
        // Worked values: 5 becomes 0.05, 100 becomes 1, and 1 stays 1 (already a full fraction).
        // 0.5, 0, -3 and 150 are returned unchanged.
        if (value > 1m && value <= 100m) return value / 100m;
        return value;
    }

    /// <summary>
    /// Lenient parser: unknown enum text, unparseable numbers and wrong types read as absent and
    /// never throw. The result goes through Normalize rather than Validate.
    /// </summary>
    private static MoneyManagementConfig ParseLegacy(
        IReadOnlyDictionary<string, object?> nested,
        decimal fallbackBaseOrderSize)
    {
        var actionRaw = ReadEnum<AfterMaxStepAction>(nested, "afterMaxStepAction");
        var continueRaw = ReadBool(nested, "continueAtMaxStep");
        // A legacy blob without afterMaxStepAction continues at max step only when it
        // explicitly says so, otherwise it blocks. An explicit action overrides it.
        var action = actionRaw ?? (continueRaw == true
            ? AfterMaxStepAction.Hold
            : AfterMaxStepAction.Block);
        // Only the three ratio fields pass through percent migration; baseOrderSize and
        // maxSequenceNotional are taken as written.
        var percentRaw = ReadDecimal(nested, "baseOrderPercent");
        var maxPositionRaw = ReadDecimal(nested, "maxPositionRatio");
        var totalPositionRaw = ReadDecimal(nested, "maxTotalPositionRatio");
        // Legacy defaults differ from ParseV1: multiplier defaults to 0 (V1 uses 1), and
        // maxTotalPositionRatio defaults to 0 (V1 uses 0.5).
        return new MoneyManagementConfig
        {
            Mode = ReadMode(nested, "mode"),
            BaseSizingMode = ReadBaseSizingMode(nested, "baseSizingMode"),
            BaseOrderSize = ReadDecimal(nested, "baseOrderSize") ?? fallbackBaseOrderSize,
            // Fraction migration: a legacy blob may carry percent values
            // (e.g. `baseOrderPercent: 5` meaning 5 %); migrate them to FRACTION on
            // read so the library never sees the legacy shape again.
            BaseOrderPercent = percentRaw is null
                ? 0m
                : MigrateLegacyPercentToFraction(percentRaw.Value),
            BaseOrderQuantity = ReadDecimal(nested, "baseOrderQuantity") ?? 0m,
            Multiplier = ReadDecimal(nested, "multiplier") ?? 0m,
            MaxSteps = ReadInt(nested, "maxSteps") ?? 0,
            MaxPositionRatio = maxPositionRaw is null
                ? new decimal(0.3)
                : MigrateLegacyPercentToFraction(maxPositionRaw.Value),
            MaxTotalPositionRatio = totalPositionRaw is null
                ? 0m
                : MigrateLegacyPercentToFraction(totalPositionRaw.Value),
            MaxSequenceNotional = ReadDecimal(nested, "maxSequenceNotional") ?? 0m,
            AfterMaxStepAction = action,
            AfterMaxStepCooldownMinutes = ReadInt(nested, "afterMaxStepCooldownMinutes"),
            ContinueAtMaxStep = continueRaw ?? (action == AfterMaxStepAction.Hold),
            ResetAfterWin = ReadBool(nested, "resetAfterWin") ?? true,
            ResetAfterLoss = ReadBool(nested, "resetAfterLoss") ?? true,
        }.Normalize(fallbackBaseOrderSize);
    }

    /// <summary>Strict current-version parser: only the canonical keys are read (matched
    /// case-insensitively, no legacy aliases) and NULLS/missing NUMERIC fields take the safe
    /// library defaults. An unknown present enum VALUE or a WRONG JSON TYPE throws
    /// <c>InvalidDataException</c> (the legacy lenient parser remains only for unversioned
    /// blobs).</summary>
    private static MoneyManagementConfig ParseV1(IReadOnlyDictionary<string, object?> values)
    {
        // continueAtMaxStep only decides the action when afterMaxStepAction is absent. An explicit
        // action always wins.
        var actionRaw = ReadEnumStrict<AfterMaxStepAction>(values, "afterMaxStepAction");
        var continueRaw = ReadBoolStrict(values, "continueAtMaxStep");
        var action = actionRaw
            ?? (continueRaw == true ? AfterMaxStepAction.Hold : AfterMaxStepAction.Block);
        // Unlike the legacy path, ContinueAtMaxStep is derived from the action here, so the two
        // can never disagree.
        var config = new MoneyManagementConfig
        {
            // NULLS take the safe library defaults, but an unknown present enum value or a
            // wrong JSON type throws.
            Mode = ReadEnumStrict<PositionSizingMode>(values, "mode") ?? PositionSizingMode.Fixed,
            BaseSizingMode = ReadEnumStrict<MoneyManagementBaseSizingMode>(values, "baseSizingMode")
                ?? MoneyManagementBaseSizingMode.FixedAmount,
            BaseOrderSize = ReadDecimalStrict(values, "baseOrderSize") ?? 0m,
            BaseOrderPercent = ReadDecimalStrict(values, "baseOrderPercent") ?? 0m,
            BaseOrderQuantity = ReadDecimalStrict(values, "baseOrderQuantity") ?? 0m,
            Multiplier = ReadDecimalStrict(values, "multiplier") ?? 1m,
            MaxSteps = ReadIntStrict(values, "maxSteps") ?? 0,
            MaxPositionRatio = ReadDecimalStrict(values, "maxPositionRatio") ?? new decimal(0.3),
            MaxTotalPositionRatio = ReadDecimalStrict(values, "maxTotalPositionRatio") ?? new decimal(0.5),
            MaxSequenceNotional = ReadDecimalStrict(values, "maxSequenceNotional") ?? 0m,
            AfterMaxStepAction = action,
            AfterMaxStepCooldownMinutes = ReadIntStrict(values, "afterMaxStepCooldownMinutes"),
            ContinueAtMaxStep = action == AfterMaxStepAction.Hold,
            ResetAfterWin = ReadBoolStrict(values, "resetAfterWin") ?? true,
            ResetAfterLoss = ReadBoolStrict(values, "resetAfterLoss") ?? true,
        };
        // Validate runs on the strict path only. For example, an explicit multiplier of 0 is
        // rejected here, while an omitted one defaults to 1.
        config.Validate();
        return config;
    }

    private static int ReadVersionStrict(object raw)
    {
        switch (raw)
        {
            case JsonElement { ValueKind: JsonValueKind.Number } el when el.TryGetInt32(out var i):
                return i;
            case int i:
                return i;
            // Range guards keep the narrowing casts exact. A long or decimal outside int range
            // falls to the default branch and throws.
            case long l when l is >= int.MinValue and <= int.MaxValue:
                return (int)l;
            case decimal d when d == decimal.Truncate(d) && d >= int.MinValue && d <= int.MaxValue:
                return (int)d;
            // NaN, infinities and fractional doubles are rejected before the cast.
            case double d when double.IsFinite(d) && d == Math.Truncate(d)
                && d >= int.MinValue && d <= int.MaxValue:
                return (int)d;
            default:
                throw new System.IO.InvalidDataException(
                    $"Money-management schemaVersion must be an integer (got '{raw}').");
        }
    }

    /// <summary>Lookup of <paramref name="key"/> (case-insensitive) where nulls and
    /// undefined JSON values read as absent.</summary>
    private static bool TryGetPresent(
        IReadOnlyDictionary<string, object?> values,
        string key,
        out object? value)
    {
        // A JsonElement of kind Undefined (a default struct) is treated like null, so callers
        // never call accessors on it.
        if (!TryGet(values, key, out value) || value is null ||
            (value is JsonElement element && (element.ValueKind == JsonValueKind.Undefined ||
                                              element.ValueKind == JsonValueKind.Null)))
        {
            value = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns null only when the key is absent or null. Numbers, booleans and unknown names throw.
    /// </summary>
    private static T? ReadEnumStrict<T>(
        IReadOnlyDictionary<string, object?> values,
        string key) where T : struct, Enum
    {
        if (!TryGetPresent(values, key, out var raw)) return null;
        string? text;
        switch (raw)
        {
            case JsonElement { ValueKind: JsonValueKind.String } el:
                text = el.GetString();
                break;
            case string s:
                text = s;
                break;
            default:
                throw new System.IO.InvalidDataException(
                    $"Money-management '{key}' must be a string enum value.");
        }
        // Enum.TryParse also accepts numeric text such as "7". IsDefined rejects numbers that map
        // to no declared member.
        if (Enum.TryParse<T>(text, ignoreCase: true, out var e) && Enum.IsDefined(e))
        {
            return e;
        }
        throw new System.IO.InvalidDataException(
            $"Unknown money-management {typeof(T).Name} value '{text}' for '{key}'.");
    }

    /// <summary>
    /// Strings are not accepted here, even numeric ones like "5"; they throw instead of being
    /// parsed.
    /// </summary>
    private static decimal? ReadDecimalStrict(
        IReadOnlyDictionary<string, object?> values,
        string key)
    {
        if (!TryGetPresent(values, key, out var raw)) return null;
        switch (raw)
        {
            case decimal d: return d;
            // The bounds approximate the decimal range, so the cast below cannot overflow.
            // Out-of-range or non-finite doubles throw InvalidDataException.
            case double d when double.IsFinite(d) && d >= -7.922816251426434E+28 && d <= 7.922816251426434E+28:
                return (decimal)d;
            case float f when float.IsFinite(f): return (decimal)f;
            case int i: return i;
            case long l: return l;
            // A JSON number too large or too precise for decimal fails TryGetDecimal and throws.
            case JsonElement { ValueKind: JsonValueKind.Number } el when el.TryGetDecimal(out var dec):
                return dec;
            default:
                throw new System.IO.InvalidDataException(
                    $"Money-management '{key}' must be a finite number.");
        }
    }

    private static int? ReadIntStrict(
        IReadOnlyDictionary<string, object?> values,
        string key)
    {
        var dec = ReadDecimalStrict(values, key);
        if (dec is null) return null;
        // Whole-valued decimals pass: 3.0 returns 3, while 3.5 or 3e10 throw.
        if (dec.Value != decimal.Truncate(dec.Value) ||
            dec.Value < int.MinValue || dec.Value > int.MaxValue)
        {
            throw new System.IO.InvalidDataException(
                $"Money-management '{key}' must be an integer (got {dec.Value}).");
        }
        return (int)dec.Value;
    }

    private static bool? ReadBoolStrict(
        IReadOnlyDictionary<string, object?> values,
        string key)
    {
        if (!TryGetPresent(values, key, out var raw)) return null;
        switch (raw)
        {
            case bool b: return b;
            case JsonElement { ValueKind: JsonValueKind.True or JsonValueKind.False } el:
                return el.GetBoolean();
            default:
                throw new System.IO.InvalidDataException(
                    $"Money-management '{key}' must be a boolean.");
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Lenient enum read: unknown text returns null rather than throwing. Numeric text parses
    /// without a definition check.
    /// </summary>
    internal static T? ReadEnum<T>(
        IReadOnlyDictionary<string, object?> values,
        string key) where T : struct, Enum
    {
        var raw = ReadString(values, key);
        return raw is not null && Enum.TryParse<T>(raw, ignoreCase: true, out var parsed)
            ? parsed
            : null;
    }

    internal static PositionSizingMode ReadMode(
        IReadOnlyDictionary<string, object?> values,
        string key)
    {
        var raw = ReadString(values, key);
        // Enum names match first, case-insensitively. A null raw fails TryParse and ends at the
        // Fixed default.
        if (Enum.TryParse<PositionSizingMode>(raw, ignoreCase: true, out var parsed))
        {
            return parsed;
        }

        // Alias text is trimmed and lower-cased, so " LossIncrease " maps to Martingale. Anything
        // unrecognised silently becomes Fixed.
        return raw?.Trim().ToLowerInvariant() switch
        {
            "lossincrease" or "martingale" => PositionSizingMode.Martingale,
            "winincrease" or "antimartingale" => PositionSizingMode.AntiMartingale,
            _ => PositionSizingMode.Fixed,
        };
    }

    internal static MoneyManagementBaseSizingMode ReadBaseSizingMode(
        IReadOnlyDictionary<string, object?> values,
        string key)
    {
        var raw = ReadString(values, key);
        if (Enum.TryParse<MoneyManagementBaseSizingMode>(raw, ignoreCase: true, out var parsed))
        {
            return parsed;
        }

        // For example, "Coin" maps to BaseQuantity and "balancePercent" to EquityPercent.
        // Unrecognised text becomes FixedAmount.
        return raw?.Trim().ToLowerInvariant() switch
        {
            "percent" or "percentage" or "equitypercent" or "balancepercent" => MoneyManagementBaseSizingMode.EquityPercent,
            "quantity" or "basequantity" or "coin" or "base" => MoneyManagementBaseSizingMode.BaseQuantity,
            _ => MoneyManagementBaseSizingMode.FixedAmount,
        };
    }

    internal static IReadOnlyDictionary<string, object?>? ReadDictionary(
        IReadOnlyDictionary<string, object?> values,
        string key)
    {
        if (!TryGetPresent(values, key, out var value) || value is null)
        {
            return null;
        }

        // A read-only dictionary is returned as-is with its own key comparer. The lookups here
        // still ignore case because TryGet scans linearly.
        if (value is IReadOnlyDictionary<string, object?> readOnly)
        {
            return readOnly;
        }

        if (value is IDictionary<string, object?> mutable)
        {
            // Mutable dictionaries are copied, so later edits by the caller do not show through. A
            // case-only duplicate key makes this constructor throw.
            return new Dictionary<string, object?>(mutable, StringComparer.OrdinalIgnoreCase);
        }

        if (value is JsonElement el && el.ValueKind == JsonValueKind.Object)
        {
            // ToDictionary throws on a JSON object with two property names differing only by case.
            return el.EnumerateObject()
                .ToDictionary(
                    p => p.Name,
                    p => (object?)p.Value,
                    StringComparer.OrdinalIgnoreCase);
        }

        // Arrays, scalars and other shapes read as absent, not as an error.
        return null;
    }

    internal static bool TryGet(
        IReadOnlyDictionary<string, object?> values,
        string key,
        out object? value)
    {
        // Linear, case-insensitive scan. When keys differ only by case, the first one enumerated
        // wins, so the result depends on the dictionary's order.
        foreach (var pair in values)
        {
            if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                value = pair.Value;
                return true;
            }
        }

        value = null;
        return false;
    }

    internal static string? ReadString(
        IReadOnlyDictionary<string, object?> values,
        string key)
    {
        if (!TryGetPresent(values, key, out var value) || value is null) return null;
        // JsonElement.ToString gives a string's text without quotes, and a number's raw text, such
        // as "5".
        return value is JsonElement el ? el.ToString() : value.ToString();
    }

    internal static decimal? ReadDecimal(
        IReadOnlyDictionary<string, object?> values,
        string key)
    {
        if (!TryGetPresent(values, key, out var value) || value is null) return null;
        return value switch
        {
            decimal d => d,
            double d => (decimal)d,
            float f => (decimal)f,
            int i => i,
            long l => l,
            JsonElement el when el.ValueKind == JsonValueKind.Number && el.TryGetDecimal(out var parsed) => parsed,
            JsonElement el when decimal.TryParse(el.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var fromText) => fromText,
            string s when decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var fromString) => fromString,
            _ => null,
        };
    }

    internal static int? ReadInt(
        IReadOnlyDictionary<string, object?> values,
        string key)
    {
        var decimalValue = ReadDecimal(values, key);
        if (decimalValue is null) return null;
        // Truncates toward zero: 2.9 becomes 2 and -2.9 becomes -2.
        return (int)decimal.Truncate(decimalValue.Value);
    }

    internal static bool? ReadBool(
        IReadOnlyDictionary<string, object?> values,
        string key)
    {
        if (!TryGetPresent(values, key, out var value) || value is null) return null;
        return value switch
        {
            bool b => b,
            JsonElement el when el.ValueKind is JsonValueKind.True or JsonValueKind.False => el.GetBoolean(),
            string s when bool.TryParse(s, out var parsed) => parsed,
            _ => null,
        };
    }
}
