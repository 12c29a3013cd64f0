/*
 * Holds risk limits that are switched off, taken from one of three named presets, or custom with
 * preset fallbacks. Normalize canonicalizes the mode and preset name and fills missing limits, and
 * both ToDictionary and FromDictionary pass through it. FromDictionary reads loosely typed values
 * such as strings, boxed numbers or JsonElement through the private Get helpers.
 */
using System.Globalization;
using System.Text.Json;

namespace Dalnono.Domain.Risk;

public sealed record RiskProfile(
    string Mode,
    string? PresetName,
    int MaxPositions,
    decimal MaxDailyLossPercent,
    decimal MaxDrawdownPercent,
    int? MaxConsecutiveLosses,
    int? CooldownMinutes,
    decimal MaxFundingCost = 0m)
{
    public static RiskProfile Conservative => new("preset", "conservative", 2, 3m, 8m, null, null, 0m);
    public static RiskProfile Standard => new("preset", "standard", 3, 5m, 15m, null, null, 0m);
    public static RiskProfile Aggressive => new("preset", "aggressive", 5, 10m, 30m, null, null, 0m);
    /// <summary>
    /// The off mode still carries numeric caps of 10000 positions, 50% daily loss and 80% drawdown.
    /// </summary>
    public static RiskProfile None => new("none", null, 10000, 50m, 80m, null, null, 0m);

    public RiskProfile Normalize()
    {
        // Mode "none" in any casing returns None outright, dropping every other field.
        if (string.Equals(Mode, "none", StringComparison.OrdinalIgnoreCase))
            return None;

        // Any mode other than preset, including a typo, is treated as custom.
        var mode = string.Equals(Mode, "preset", StringComparison.OrdinalIgnoreCase) ? "preset" : "custom";

        var presetName = NormalizePresetName(PresetName);
        var defaults = ResolvePreset(presetName);

        // Preset mode takes the three main limits from the preset and keeps only the caller's
        // optional limits and funding cost.
        if (string.Equals(mode, "preset", StringComparison.OrdinalIgnoreCase))
            return defaults with
            {
                MaxConsecutiveLosses = MaxConsecutiveLosses,
                CooldownMinutes = CooldownMinutes,
                MaxFundingCost = MaxFundingCost
            };

        // Each positive main limit is kept and zero or negative ones take the preset's value; e.g.
        // preset "Aggressive" with MaxPositions 0, daily loss 4 and drawdown -1 gives 5, 4 and 30.
        return new RiskProfile(
            "custom",
            presetName,
            MaxPositions > 0 ? MaxPositions : defaults.MaxPositions,
            MaxDailyLossPercent > 0m ? MaxDailyLossPercent : defaults.MaxDailyLossPercent,
            MaxDrawdownPercent > 0m ? MaxDrawdownPercent : defaults.MaxDrawdownPercent,
            MaxConsecutiveLosses,
            CooldownMinutes,
            MaxFundingCost);
    }

    /// <summary>
    /// Writes the normalized profile under the keys FromDictionary reads, in a case-insensitive
    /// dictionary.
    /// </summary>
    public Dictionary<string, object?> ToDictionary()
    {
        var n = Normalize();
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["mode"] = n.Mode,
            ["presetName"] = n.PresetName,
            ["maxPositions"] = n.MaxPositions,
            ["maxDailyLossPercent"] = n.MaxDailyLossPercent,
            ["maxDrawdownPercent"] = n.MaxDrawdownPercent,
            ["maxConsecutiveLosses"] = n.MaxConsecutiveLosses,
            ["cooldownMinutes"] = n.CooldownMinutes,
            ["maxFundingCost"] = n.MaxFundingCost
        };
    }

    public static RiskProfile? FromDictionary(IReadOnlyDictionary<string, object?>? source)
    {
        // A null or empty map yields null rather than a default profile.
        if (source is null || source.Count == 0) return null;

        // Missing keys become custom mode, standard preset and zeros that Normalize replaces; e.g.
        // only maxPositions "4" gives 4 positions, 5% daily loss and 15% drawdown.
        return new RiskProfile(
            Mode: GetString(source, "mode") ?? "custom",
            PresetName: GetString(source, "presetName"),
            MaxPositions: GetInt(source, "maxPositions"),
            MaxDailyLossPercent: GetDecimal(source, "maxDailyLossPercent"),
            MaxDrawdownPercent: GetDecimal(source, "maxDrawdownPercent"),
            MaxConsecutiveLosses: GetNullableInt(source, "maxConsecutiveLosses"),
            CooldownMinutes: GetNullableInt(source, "cooldownMinutes"),
            MaxFundingCost: GetDecimal(source, "maxFundingCost")).Normalize();
    }

    /// <summary>
    /// Blank or unknown names fall back to "standard", so ResolvePreset only sees the three
    /// canonical names.
    /// </summary>
    private static string NormalizePresetName(string? presetName)
        => string.IsNullOrWhiteSpace(presetName)
            ? "standard"
            : presetName.Trim().ToLowerInvariant() switch
            {
                "conservative" => "conservative",
                "aggressive" => "aggressive",
                _ => "standard"
            };

    private static RiskProfile ResolvePreset(string presetName)
        => presetName switch
        {
            "conservative" => Conservative,
            "aggressive" => Aggressive,
            _ => Standard
        };

    private static string? GetString(IReadOnlyDictionary<string, object?> source, string key)
    {
        if (!source.TryGetValue(key, out var v) || v is null) return null;
        // String JsonElements are unwrapped; other JSON kinds return raw text, e.g. number 3 gives
        // "3".
        return v switch
        {
            string s => s,
            JsonElement je when je.ValueKind == JsonValueKind.String => je.GetString(),
            JsonElement je => je.ToString(),
            _ => v.ToString()
        };
    }

    private static int GetInt(IReadOnlyDictionary<string, object?> source, string key)
        => GetNullableInt(source, key) ?? 0;

    private static int? GetNullableInt(IReadOnlyDictionary<string, object?> source, string key)
    {
        if (!source.TryGetValue(key, out var v) || v is null) return null;
        // The casts truncate toward zero, e.g. 2.9 gives 2; other types or unparsable text give
        // null, which GetInt turns into 0.
        return v switch
        {
            int i => i,
            long l => (int)l,
            decimal m => (int)m,
            double d => (int)d,
            JsonElement je when je.ValueKind == JsonValueKind.Number => je.GetInt32(),
            JsonElement je when je.ValueKind == JsonValueKind.String && int.TryParse(je.GetString(), out var si) => si,
            string s when int.TryParse(s, out var si) => si,
            _ => null
        };
    }

    private static decimal GetDecimal(IReadOnlyDictionary<string, object?> source, string key)
    {
        if (!source.TryGetValue(key, out var v) || v is null) return 0m;
        // Strings are parsed with invariant culture and NumberStyles.Number, so "1,500.5" gives
        // 1500.5; unsupported types or text give 0m.
        return v switch
        {
            decimal m => m,
            int i => i,
            long l => l,
            double d => (decimal)d,
            float f => (decimal)f,
            JsonElement je when je.ValueKind == JsonValueKind.Number => je.GetDecimal(),
            JsonElement je when je.ValueKind == JsonValueKind.String && decimal.TryParse(je.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var dm) => dm,
            string s when decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var dm) => dm,
            _ => 0m
        };
    }
}
