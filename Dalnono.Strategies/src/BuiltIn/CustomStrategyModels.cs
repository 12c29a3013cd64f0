/*
 * Turns a loosely shaped JSON config into an immutable strategy definition made of entry and exit
 * condition lists. Each condition compares an indicator with an operand, which is either another
 * indicator or a constant. FromConfig finds the strategy object, and Parse turns it into a
 * JsonElement for ParseRoot. Each nested class then parses its own sub-object and fills most
 * missing or unrecognised fields with defaults. RequiredBars rolls up from indicator to operand to
 * condition to definition, giving the history length the strategy needs.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Dalnono.Strategies.BuiltIn;

/// <summary>
/// Settings for one user-built strategy; instances come from FromConfig, either parsed or the MA
/// crossover default.
/// </summary>
internal sealed class CustomStrategyDefinition
{
    public string Name { get; init; } = "Custom Strategy Lab";

    /// <summary>
    /// FromConfig only ever produces "longOnly" or "shortOnly" here, because ParseRoot routes the
    /// text through NormalizeDirection.
    /// </summary>
    public string Direction { get; init; } = "longOnly";

    public IReadOnlyList<CustomStrategyCondition> EntryConditions { get; init; } = Array.Empty<CustomStrategyCondition>();

    public IReadOnlyList<CustomStrategyCondition> ExitConditions { get; init; } = Array.Empty<CustomStrategyCondition>();

    /// <summary>
    /// An empty list counts as 1, so the result is at least 1. For the default MA20/MA50 cross
    /// pair, each list gives 50 + 1 = 51, so the result is 51.
    /// </summary>
    public int RequiredBars => Math.Max(MaxRequiredBars(EntryConditions), MaxRequiredBars(ExitConditions));

    public static CustomStrategyDefinition FromConfig(
        IReadOnlyDictionary<string, object>? config)
    {
        if (config == null)
        {
            return Default();
        }

        // The key match ignores case, and the first matching key in enumeration order wins; other
        // keys are ignored.
        foreach (var item in config)
        {
            if (!string.Equals(item.Key, "customStrategy", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A null value or a non-object JSON value makes Parse return null, which falls back to
            // the default strategy rather than an empty one.
            return Parse(item.Value) ?? Default();
        }

        return Default();
    }

    /// <summary>
    /// A JsonElement is used directly; any other object is serialized and re-parsed so one JSON
    /// reader handles both shapes. Disposing the document at return is fine because ParseRoot
    /// copies everything into new objects and keeps no JsonElement.
    /// </summary>
    private static CustomStrategyDefinition? Parse(object? raw)
    {
        if (raw == null)
        {
            return null;
        }

        if (raw is JsonElement element)
        {
            return ParseRoot(element);
        }

        var json = JsonSerializer.Serialize(raw);
        using var document = JsonDocument.Parse(json);
        return ParseRoot(document.RootElement);
    }

    private static CustomStrategyDefinition? ParseRoot(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // An object without condition arrays yields empty lists, not the default crossover.
        // RequiredBars then falls to 1.
        return new CustomStrategyDefinition
        {
            Name = ReadStringProperty(root, "name") ?? "Custom Strategy Lab",
            Direction = NormalizeDirection(ReadStringProperty(root, "direction")),
            EntryConditions = ParseConditions(root, "entryConditions"),
            ExitConditions = ParseConditions(root, "exitConditions"),
        };
    }

    /// <summary>
    /// Matching ignores case, so "short_only" maps to "shortOnly". Null, empty or any other text
    /// becomes "longOnly".
    /// </summary>
    private static string NormalizeDirection(string? value)
    {
        return string.Equals(value, "shortOnly", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "SHORT_ONLY", StringComparison.OrdinalIgnoreCase)
            ? "shortOnly"
            : "longOnly";
    }

    /// <summary>
    /// Missing or non-string properties give null, and so does a string GetString cannot decode.
    /// The caller then applies its own default.
    /// </summary>
    private static string? ReadStringProperty(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        try
        {
            return value.GetString();
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Items that CustomStrategyCondition.Parse rejects are dropped silently, so the list can be
    /// shorter than the JSON array or empty.
    /// </summary>
    private static IReadOnlyList<CustomStrategyCondition> ParseConditions(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<CustomStrategyCondition>();
        }

        var conditions = new List<CustomStrategyCondition>();
        foreach (var item in value.EnumerateArray())
        {
            var condition = CustomStrategyCondition.Parse(item);
            if (condition != null)
            {
                conditions.Add(condition);
            }
        }

        return conditions;
    }

    /// <summary>
    /// The empty check is needed because Enumerable.Max throws on an empty sequence of ints.
    /// </summary>
    private static int MaxRequiredBars(IReadOnlyList<CustomStrategyCondition> conditions)
    {
        return conditions.Count == 0
            ? 1
            : conditions.Max(item => item.RequiredBars);
    }

    /// <summary>
    /// Long-only strategy with the default name: enter when MA20 crosses over MA50, exit when it
    /// crosses under. Tolerance and upper are left null.
    /// </summary>
    private static CustomStrategyDefinition Default()
    {
        return new CustomStrategyDefinition
        {
            EntryConditions = new[]
            {
                new CustomStrategyCondition(
                    new CustomIndicator(CustomIndicatorType.MA, 20),
                    CustomStrategyOperator.CrossOver,
                    CustomStrategyOperand.FromIndicator(new CustomIndicator(CustomIndicatorType.MA, 50))),
            },
            ExitConditions = new[]
            {
                new CustomStrategyCondition(
                    new CustomIndicator(CustomIndicatorType.MA, 20),
                    CustomStrategyOperator.CrossUnder,
                    CustomStrategyOperand.FromIndicator(new CustomIndicator(CustomIndicatorType.MA, 50))),
            },
        };
    }
}

/// <summary>
/// One rule of the form left-indicator operator right-operand, with an optional upper operand and
/// tolerance stored as given.
/// </summary>
internal sealed class CustomStrategyCondition
{
    public CustomStrategyCondition(
        CustomIndicator left,
        CustomStrategyOperator @operator,
        CustomStrategyOperand right,
        CustomStrategyOperand? upper = null,
        decimal? tolerance = null)
    {
        Left = left;
        Operator = @operator;
        Right = right;
        Upper = upper;
        Tolerance = tolerance;
    }

    public CustomIndicator Left { get; }

    public CustomStrategyOperator Operator { get; }

    public CustomStrategyOperand Right { get; }

    public CustomStrategyOperand? Upper { get; }

    public decimal? Tolerance { get; }

    /// <summary>
    /// Cross operators add one bar to every side. For MA20 CrossOver MA50 this gives max(21, 51, 0)
    /// = 51. A null Upper lifts the sum to null, and ?? turns that into 0.
    /// </summary>
    public int RequiredBars => Math.Max(
        Left.RequiredBars + (UsesCross ? 1 : 0),
        Math.Max(Right.RequiredBars + (UsesCross ? 1 : 0), Upper?.RequiredBars + (UsesCross ? 1 : 0) ?? 0));

    private bool UsesCross => Operator is CustomStrategyOperator.CrossOver or CustomStrategyOperator.CrossUnder;

    /// <summary>
    /// Returns null unless left, op and right are all present, left parses as an indicator and
    /// right as an operand.
    /// </summary>
    public static CustomStrategyCondition? Parse(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!element.TryGetProperty("left", out var left) ||
            !element.TryGetProperty("op", out var op) ||
            !element.TryGetProperty("right", out var right))
        {
            return null;
        }

        var leftIndicator = CustomIndicator.Parse(left);
        var rightOperand = CustomStrategyOperand.Parse(right);
        if (leftIndicator == null || rightOperand == null)
        {
            return null;
        }

        // A JSON null op reads as null and becomes "GreaterThan".
        var operatorText = op.GetString() ?? "GreaterThan";
        // Matching is exact and case-sensitive. "GreaterThan", ">" and any unknown text such as
        // "crossover" in lower case all fall to GreaterThan.
        var @operator = operatorText switch
        {
            "GreaterThanOrEqual" or ">=" => CustomStrategyOperator.GreaterThanOrEqual,
            "LessThan" or "<" => CustomStrategyOperator.LessThan,
            "LessThanOrEqual" or "<=" => CustomStrategyOperator.LessThanOrEqual,
            "Equal" or "==" => CustomStrategyOperator.Equal,
            "NotEqual" or "!=" => CustomStrategyOperator.NotEqual,
            "Between" or "between" => CustomStrategyOperator.Between,
            "Near" or "near" => CustomStrategyOperator.Near,
            "CrossOver" or "CrossAbove" => CustomStrategyOperator.CrossOver,
            "CrossUnder" or "CrossBelow" => CustomStrategyOperator.CrossUnder,
            _ => CustomStrategyOperator.GreaterThan,
        };

        // Upper is parsed whenever present, whatever the operator. An invalid upper object gives
        // null instead of rejecting the condition.
        var upper = element.TryGetProperty("upper", out var upperElement)
            ? CustomStrategyOperand.Parse(upperElement)
            : null;
        // A missing tolerance becomes 0.5, so parsed conditions always carry a tolerance even
        // though the constructor allows null.
        var tolerance = ReadDecimal(element, "tolerance", 0.5m);

        return new CustomStrategyCondition(
            leftIndicator,
            @operator,
            rightOperand,
            upper,
            tolerance);
    }

    /// <summary>
    /// Numeric strings are read with the invariant culture, so "0.25" parses as 0.25. Kinds other
    /// than string or number, or unparseable strings, return the fallback.
    /// </summary>
    private static decimal ReadDecimal(JsonElement element, string propertyName, decimal fallback)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return fallback;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String when decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) => parsed,
            JsonValueKind.Number => value.GetDecimal(),
            _ => fallback,
        };
    }
}

/// <summary>
/// Describes one indicator series. The constructor clamps every period and StdDev to a usable
/// minimum, so later code can rely on positive values.
/// </summary>
internal sealed class CustomIndicator
{
    public CustomIndicator(
        CustomIndicatorType type,
        int period,
        CustomPriceSource source = CustomPriceSource.Close,
        CustomIndicatorOutput output = CustomIndicatorOutput.Value,
        int fastPeriod = 12,
        int slowPeriod = 26,
        int signalPeriod = 9,
        decimal stdDev = 2m,
        int kPeriod = 9,
        int dPeriod = 3,
        int slowing = 3)
    {
        Type = type;
        // Zero or negative periods become 1. For example, a period of 0 yields Period 1.
        Period = Math.Max(1, period);
        Source = source;
        Output = output;
        FastPeriod = Math.Max(1, fastPeriod);
        // Slow is forced above fast. With fastPeriod 30 and slowPeriod 26, SlowPeriod becomes 31.
        SlowPeriod = Math.Max(FastPeriod + 1, slowPeriod);
        SignalPeriod = Math.Max(1, signalPeriod);
        // StdDev is kept at 0.1 or more, so a 0 or negative value becomes 0.1.
        StdDev = Math.Max(0.1m, stdDev);
        KPeriod = Math.Max(1, kPeriod);
        DPeriod = Math.Max(1, dPeriod);
        Slowing = Math.Max(1, slowing);
    }

    public CustomIndicatorType Type { get; }

    public int Period { get; }

    public CustomPriceSource Source { get; }

    public CustomIndicatorOutput Output { get; }

    public int FastPeriod { get; }

    public int SlowPeriod { get; }

    public int SignalPeriod { get; }

    public decimal StdDev { get; }

    public int KPeriod { get; }

    public int DPeriod { get; }

    public int Slowing { get; }

    /// <summary>
    /// With defaults, MACD needs 26 + 9 + 1 = 36 bars and KDJ needs 9 + 3 + 3 = 15. Volume, Price
    /// and OBV need 1. Every other type needs Period, which the constructor already keeps at 1 or
    /// more.
    /// </summary>
    public int RequiredBars => Type switch
    {
        CustomIndicatorType.MACD => SlowPeriod + SignalPeriod + 1,
        CustomIndicatorType.KDJ => KPeriod + DPeriod + Slowing,
        CustomIndicatorType.Volume or CustomIndicatorType.Price or CustomIndicatorType.OBV => 1,
        _ => Math.Max(1, Period),
    };

    /// <summary>
    /// Returns null only for a non-object element. A missing type means MA, and missing or
    /// non-object params mean every argument takes its default.
    /// </summary>
    public static CustomIndicator? Parse(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A JSON null type also falls back to "MA".
        var typeText = element.TryGetProperty("type", out var typeElement)
            ? typeElement.GetString() ?? "MA"
            : "MA";
        var type = ParseType(typeText);
        // A params value that is not an object is treated as absent, not as an error.
        var paramsElement = element.TryGetProperty("params", out var paramsValue) &&
                            paramsValue.ValueKind == JsonValueKind.Object
            ? paramsValue
            : (JsonElement?)null;
        var hasParams = paramsElement?.ValueKind == JsonValueKind.Object;
        // Per-type default period, used when params are absent or lack a readable "period". For
        // example, RSI gets 14 and Bollinger Bands get 20.
        var defaultPeriod = type switch
        {
            CustomIndicatorType.Volume or CustomIndicatorType.Price => 1,
            CustomIndicatorType.RSI or CustomIndicatorType.ATR or CustomIndicatorType.ATRPercent or CustomIndicatorType.ADX => 14,
            CustomIndicatorType.KDJ => 9,
            CustomIndicatorType.BollingerBands or CustomIndicatorType.VolumeMA or CustomIndicatorType.VolumeRatio or CustomIndicatorType.Highest or CustomIndicatorType.Lowest => 20,
            CustomIndicatorType.Change or CustomIndicatorType.Return => 1,
            CustomIndicatorType.WMA => 14,
            CustomIndicatorType.CCI => 20,
            CustomIndicatorType.OBV => 1,
            CustomIndicatorType.MFI => 14,
            CustomIndicatorType.WilliamsR => 14,
            _ => 20,
        };

        // Output follows two paths. Without params, DefaultOutput picks the type's main line. With
        // params but no "output", ParseOutput(null) gives Value, so a MACD with only
        // {"fastPeriod":10} gets Value rather than Macd.
        return new CustomIndicator(
            type,
            hasParams ? ReadInt(paramsElement!.Value, "period", defaultPeriod) : defaultPeriod,
            hasParams ? ParseSource(ReadString(paramsElement!.Value, "source")) : CustomPriceSource.Close,
            hasParams ? ParseOutput(ReadString(paramsElement!.Value, "output")) : DefaultOutput(type),
            hasParams ? ReadInt(paramsElement!.Value, "fastPeriod", 12) : 12,
            hasParams ? ReadInt(paramsElement!.Value, "slowPeriod", 26) : 26,
            hasParams ? ReadInt(paramsElement!.Value, "signalPeriod", 9) : 9,
            hasParams ? ReadDecimal(paramsElement!.Value, "stdDev", 2m) : 2m,
            hasParams ? ReadInt(paramsElement!.Value, "kPeriod", 9) : 9,
            hasParams ? ReadInt(paramsElement!.Value, "dPeriod", 3) : 3,
            hasParams ? ReadInt(paramsElement!.Value, "slowing", 3) : 3);
    }

    /// <summary>
    /// Text is trimmed and upper-cased before matching, so " ema " gives EMA. Unrecognised names
    /// such as "SMA" fall back to MA.
    /// </summary>
    private static CustomIndicatorType ParseType(string typeText)
    {
        return (typeText ?? "MA").Trim().ToUpperInvariant() switch
        {
            "EMA" => CustomIndicatorType.EMA,
            "RSI" => CustomIndicatorType.RSI,
            "MACD" => CustomIndicatorType.MACD,
            "ATR" => CustomIndicatorType.ATR,
            "ATR%" or "ATRPERCENT" => CustomIndicatorType.ATRPercent,
            "ADX" => CustomIndicatorType.ADX,
            "BOLL" or "BOLLINGER" or "BOLLINGERBANDS" => CustomIndicatorType.BollingerBands,
            "KDJ" or "STOCHASTIC" or "STOCH" => CustomIndicatorType.KDJ,
            "VOLUME" => CustomIndicatorType.Volume,
            "VOLUMEMA" => CustomIndicatorType.VolumeMA,
            "VOLUMERATIO" => CustomIndicatorType.VolumeRatio,
            "PRICE" => CustomIndicatorType.Price,
            "HIGHEST" => CustomIndicatorType.Highest,
            "LOWEST" => CustomIndicatorType.Lowest,
            "CHANGE" => CustomIndicatorType.Change,
            "RETURN" => CustomIndicatorType.Return,
            "WMA" or "WEIGHTEDMA" or "WEIGHTEDMOVINGAVERAGE" => CustomIndicatorType.WMA,
            "CCI" or "COMMODITYCHANNELINDEX" => CustomIndicatorType.CCI,
            "OBV" or "ONBALANCEVOLUME" => CustomIndicatorType.OBV,
            "MFI" or "MONEYFLOWINDEX" => CustomIndicatorType.MFI,
            "WILLIAMSR" or "WILLIAMS" or "%R" => CustomIndicatorType.WilliamsR,
            _ => CustomIndicatorType.MA,
        };
    }

    /// <summary>
    /// Picks the primary line for multi-line indicators. For example, KDJ defaults to K and
    /// Bollinger Bands to Middle.
    /// </summary>
    private static CustomIndicatorOutput DefaultOutput(CustomIndicatorType type)
    {
        return type switch
        {
            CustomIndicatorType.MACD => CustomIndicatorOutput.Macd,
            CustomIndicatorType.BollingerBands => CustomIndicatorOutput.Middle,
            CustomIndicatorType.KDJ => CustomIndicatorOutput.K,
            CustomIndicatorType.ADX => CustomIndicatorOutput.Adx,
            _ => CustomIndicatorOutput.Value,
        };
    }

    /// <summary>
    /// Trimmed and matched case-insensitively. Null, empty or unknown text gives Value.
    /// </summary>
    private static CustomIndicatorOutput ParseOutput(string? outputText)
    {
        return (outputText ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "MACD" => CustomIndicatorOutput.Macd,
            "SIGNAL" => CustomIndicatorOutput.Signal,
            "HIST" or "HISTOGRAM" => CustomIndicatorOutput.Histogram,
            "UPPER" => CustomIndicatorOutput.Upper,
            "MIDDLE" or "MID" => CustomIndicatorOutput.Middle,
            "LOWER" => CustomIndicatorOutput.Lower,
            "K" => CustomIndicatorOutput.K,
            "D" => CustomIndicatorOutput.D,
            "J" => CustomIndicatorOutput.J,
            "ADX" => CustomIndicatorOutput.Adx,
            "PLUS" or "PLUSDI" or "+DI" => CustomIndicatorOutput.PlusDi,
            "MINUS" or "-DI" or "MINUSDI" => CustomIndicatorOutput.MinusDi,
            _ => CustomIndicatorOutput.Value,
        };
    }

    /// <summary>
    /// Only Open, High and Low are recognised after trimming and upper-casing. Anything else, null
    /// included, reads from Close.
    /// </summary>
    private static CustomPriceSource ParseSource(string? sourceText)
    {
        return (sourceText ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "OPEN" => CustomPriceSource.Open,
            "HIGH" => CustomPriceSource.High,
            "LOW" => CustomPriceSource.Low,
            _ => CustomPriceSource.Close,
        };
    }

    /// <summary>
    /// Missing or non-string properties return null, which the parse helpers map to their defaults.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    /// <summary>
    /// Strings are tried as whole integers first, then as invariant-culture doubles rounded away
    /// from zero. "20" gives 20, "20.5" gives 21 and "1,000" gives 1000. A number 14.5 gives 15.
    /// Other kinds, or unparseable strings, return the fallback.
    /// </summary>
    private static int ReadInt(JsonElement element, string propertyName, int fallback)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return fallback;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String when int.TryParse(value.GetString(), out var parsed) => parsed,
            JsonValueKind.String when double.TryParse(value.GetString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsedDouble) => (int)Math.Round(parsedDouble, MidpointRounding.AwayFromZero),
            JsonValueKind.Number when value.TryGetInt32(out var parsed) => parsed,
            JsonValueKind.Number when value.TryGetDouble(out var parsedDouble) => (int)Math.Round(parsedDouble, MidpointRounding.AwayFromZero),
            _ => fallback,
        };
    }

    /// <summary>
    /// Same string rules as the condition-level reader. A number outside decimal range fails
    /// TryGetDecimal and returns the fallback.
    /// </summary>
    private static decimal ReadDecimal(JsonElement element, string propertyName, decimal fallback)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return fallback;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String when decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) => parsed,
            JsonValueKind.Number when value.TryGetDecimal(out var parsed) => parsed,
            _ => fallback,
        };
    }
}

/// <summary>
/// Right-hand side of a comparison. The private constructor plus the two factories keep it as
/// either an indicator with no value or a constant with no indicator.
/// </summary>
internal sealed class CustomStrategyOperand
{
    private CustomStrategyOperand(CustomOperandKind kind, CustomIndicator? indicator, decimal? value)
    {
        Kind = kind;
        Indicator = indicator;
        Value = value;
    }

    public CustomOperandKind Kind { get; }

    public CustomIndicator? Indicator { get; }

    public decimal? Value { get; }

    /// <summary>
    /// A constant needs no history, so it counts as one bar.
    /// </summary>
    public int RequiredBars => Indicator?.RequiredBars ?? 1;

    public static CustomStrategyOperand FromIndicator(CustomIndicator indicator)
    {
        return new CustomStrategyOperand(CustomOperandKind.Indicator, indicator, null);
    }

    public static CustomStrategyOperand FromValue(decimal value)
    {
        return new CustomStrategyOperand(CustomOperandKind.Value, null, value);
    }

    /// <summary>
    /// A missing or null kind means Indicator. Any kind text other than "Value", compared ignoring
    /// case, is handled as an indicator operand.
    /// </summary>
    public static CustomStrategyOperand? Parse(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var kind = element.TryGetProperty("kind", out var kindElement)
            ? kindElement.GetString() ?? "Indicator"
            : "Indicator";

        if (string.Equals(kind, "Value", StringComparison.OrdinalIgnoreCase))
        {
            // A Value operand is never rejected. A missing or unparseable value becomes the
            // constant 0.
            if (element.TryGetProperty("value", out var valueElement))
            {
                if (valueElement.ValueKind == JsonValueKind.Number && valueElement.TryGetDecimal(out var value))
                {
                    return FromValue(value);
                }

                // The string form of the value is read with the invariant culture, so "1.5"
                // becomes 1.5.
                if (valueElement.ValueKind == JsonValueKind.String &&
                    decimal.TryParse(valueElement.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                {
                    return FromValue(value);
                }
            }

            return FromValue(0m);
        }

        // An indicator operand needs an "indicator" property; without one the operand, and so the
        // whole condition, is rejected.
        if (!element.TryGetProperty("indicator", out var indicatorElement))
        {
            return null;
        }

        var indicator = CustomIndicator.Parse(indicatorElement);
        return indicator == null ? null : FromIndicator(indicator);
    }
}
