/*
 * Reads an integer setting from a loosely typed config map, returning the caller's default when
 * the map, key or value is missing or the value can't be read as an integer.
 */
using System.Text.Json;

namespace Dalnono.LiveTrading.Internal;

internal static class LiveTradingConfigReader
{
    public static int GetInt(IReadOnlyDictionary<string, object?>? config, string key, int defaultValue)
    {
        if (config is null || !config.TryGetValue(key, out var value) || value is null)
        {
            return defaultValue;
        }

        // Doubles and decimals round to the nearest even integer, so 2.5 gives 2, and strings are
        // parsed with the current culture.
        return value switch
        {
            int intValue => intValue,
            long longValue => Convert.ToInt32(longValue),
            decimal decimalValue => Convert.ToInt32(decimalValue),
            double doubleValue => Convert.ToInt32(doubleValue),
            JsonElement json when json.ValueKind == JsonValueKind.Number => json.GetInt32(),
            JsonElement json when json.ValueKind == JsonValueKind.String && int.TryParse(json.GetString(), out var parsedFromJson) => parsedFromJson,
            string text when int.TryParse(text, out var parsedFromString) => parsedFromString,
            _ => defaultValue,
        };
    }
}
