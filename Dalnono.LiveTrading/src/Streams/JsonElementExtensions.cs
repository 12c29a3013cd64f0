/*
 * Reads properties from exchange JSON payloads leniently, because numbers may arrive either as
 * JSON numbers or as strings. A missing, mistyped or unparsable value becomes null, zero or false
 * instead of throwing. Decimal parsing goes through one shared helper that uses the invariant
 * culture.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Dalnono.LiveTrading.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalnono.LiveTrading.Streams;

internal static class JsonElementExtensions
{
    public static string? GetStringProp(this JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var prop))
            return null;
        return prop.ValueKind == JsonValueKind.String ? prop.GetString() : null;
    }

    public static decimal GetDecimalProp(this JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var prop))
            return decimal.Zero;

        return ParseDecimal(prop);
    }

    /// <summary>
    /// Accepts either a numeric or a string form, and leaves value at 0 whenever it returns false.
    /// </summary>
    public static bool TryGetInt64(this JsonElement el, string name, out long value)
    {
        value = 0;
        if (!el.TryGetProperty(name, out var prop))
            return false;

        if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt64(out value))
            return true;
        if (prop.ValueKind == JsonValueKind.String && long.TryParse(prop.GetString(), out value))
            return true;
        return false;
    }

    /// <summary>
    /// Returns true whenever the property exists, even if it is null or unparsable, in which case
    /// value is zero. So true means the property is present, not that it is valid.
    /// </summary>
    public static bool TryGetDecimal(this JsonElement el, string name, out decimal value)
    {
        value = default;
        if (!el.TryGetProperty(name, out var prop))
            return false;

        value = ParseDecimal(prop);
        return true;
    }

    /// <summary>
    /// A number too large for decimal, or any non-number, non-string kind, yields zero.
    /// </summary>
    private static decimal ParseDecimal(JsonElement prop)
    {
        return prop.ValueKind switch
        {
            JsonValueKind.Number => prop.TryGetDecimal(out var d) ? d : decimal.Zero,
            JsonValueKind.String => decimal.TryParse(prop.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : decimal.Zero,
            _ => decimal.Zero
        };
    }
}
