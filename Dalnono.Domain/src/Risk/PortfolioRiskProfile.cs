/*
 * Builds a portfolio risk profile from a loosely typed settings dictionary. Each key is found
 * without regard to case and converted to decimal from numeric, string or JSON values. It is then
 * normalized so both limits end up as ratios or null.
 */
using System.Globalization;
using System.Text.Json;

namespace Dalnono.Domain.Risk;

public sealed record PortfolioRiskProfile(
    decimal? MaxPortfolioDrawdownPercent = null,
    decimal? MaxPortfolioExposureRatio = null)
{
    public static PortfolioRiskProfile FromDictionary(IReadOnlyDictionary<string, object?> values)
    {
        // Null or empty input yields a profile with both limits off.
        if (values is null || values.Count == 0)
        {
            return new PortfolioRiskProfile();
        }

        return new PortfolioRiskProfile(
            NormalizePercentage(ReadDecimal(values, "maxPortfolioDrawdownPercent")),
            NormalizePercentage(ReadDecimal(values, "maxPortfolioExposureRatio")));
    }

    /// <summary>
    /// Accepts both percentage (e.g. 5 for 5%) and decimal ratio (0.05 for 5%) formats.
    /// Values > 1 are interpreted as percentages and normalized to decimals.
    /// </summary>
    private static decimal? NormalizePercentage(decimal? value)
    {
        // Missing, zero and negative values become null, which the rules treat as no limit.
        if (!value.HasValue || value.Value <= 0m)
        {
            return null;
        }

        // Exactly 1 stays 1, meaning 100%, while 1.5 becomes 0.015 and 5 becomes 0.05.
        return value.Value > 1m
            ? value.Value / 100m
            : value.Value;
    }

    private static decimal? ReadDecimal(IReadOnlyDictionary<string, object?> values, string key)
    {
        // A linear scan is needed because the key match ignores case. The first matching key wins,
        // and an unconvertible value returns null without trying later matches.
        foreach (var pair in values)
        {
            if (!string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Strings are parsed with invariant culture, so a period is the decimal separator
            // whatever the machine locale.
            return pair.Value switch
            {
                decimal decimalValue => decimalValue,
                double doubleValue => (decimal)doubleValue,
                float floatValue => (decimal)floatValue,
                int intValue => intValue,
                long longValue => longValue,
                string stringValue when decimal.TryParse(stringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
                JsonElement jsonElement when jsonElement.ValueKind == JsonValueKind.Number && jsonElement.TryGetDecimal(out var elementNumber) => elementNumber,
                JsonElement jsonElement when jsonElement.ValueKind == JsonValueKind.String && decimal.TryParse(jsonElement.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var elementString) => elementString,
                _ => null
            };
        }

        // No matching key leaves the limit unset.
        return null;
    }
}
