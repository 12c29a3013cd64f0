/*
 * Builds a bot's runtime settings from a LiveStrategyBotDefinition. FromDefinition copies most
 * fields directly. It chooses Live mode only when ExecutionMode equals "live" ignoring case, and
 * Shadow otherwise. It flattens the normalized subscriptions into a symbol array and reads numeric
 * and flag settings from the capital and risk dictionaries. The private readers used for those
 * settings return a default instead of throwing on a null dictionary, a missing key or an
 * unexpected value type.
 */
using System.Globalization;

namespace Dalnono.LiveTrading.Abstractions;

public sealed record BotRuntimeConfig(
    string BotId,
    string StrategyDefinitionId,
    BotRuntimeMode Mode,
    string Exchange,
    string AccountId,
    IReadOnlyList<string> Symbols,
    string Timeframe,
    decimal InitialCapital,
    decimal FeeRate,
    decimal SlippageRate,
    decimal? MaxDailyLoss,
    decimal? MaxDrawdownStop,
    TimeSpan PollingInterval,
    bool EnabledRiskKillSwitch,
    int OrderTimeoutSeconds = 60,
    TimeZoneInfo? TradingTimeZone = null)
{
    /// <summary>
    /// Throws ArgumentNullException for a null definition. Exchange and timeframe come from the
    /// primary Subscription, while symbols merge it with the extra Subscriptions list.
    /// </summary>
    public static BotRuntimeConfig FromDefinition(LiveStrategyBotDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Fee and slippage rates default to 0, loss limits stay null when absent, the kill switch
        // defaults to true and the timeout to 60. Polling is clamped to at least one second, so
        // 0.2 becomes 1s, and a missing key gives 5s.
        return new BotRuntimeConfig(
            definition.BotId,
            definition.StrategyDefinitionId,
            string.Equals(definition.ExecutionMode, "live", StringComparison.OrdinalIgnoreCase) ? BotRuntimeMode.Live : BotRuntimeMode.Shadow,
            definition.Subscription.Exchange,
            definition.CredentialId,
            LiveStrategySymbolNormalizer.NormalizeSubscriptions(definition.Subscription, definition.Subscriptions).Select(static item => item.Symbol).ToArray(),
            definition.Subscription.Timeframe,
            definition.InitialCash,
            ReadDecimal(definition.CapitalConfig, "feeRate"),
            ReadDecimal(definition.CapitalConfig, "slippageRate"),
            ReadNullableDecimal(definition.RiskConfig, "maxDailyLoss"),
            ReadNullableDecimal(definition.RiskConfig, "maxDrawdownStop"),
            TimeSpan.FromSeconds(Math.Max(1d, (double)ReadDecimal(definition.CapitalConfig, "pollingInterval", 5m))),
            ReadBool(definition.RiskConfig, "enabledRiskKillSwitch", true),
            ReadInt(definition.CapitalConfig, "orderTimeoutSeconds", 60),
            definition.TradingTimeZone);
    }

    private static decimal ReadDecimal(IReadOnlyDictionary<string, object>? source, string key, decimal fallback = 0m)
        => ReadNullableDecimal(source, key) ?? fallback;

    /// <summary>
    /// Returns null for a missing dictionary or key, an unsupported type or an unparseable string.
    /// Strings use the invariant culture and NumberStyles.Number, so "1,000.5" reads as 1000.5
    /// under any locale.
    /// </summary>
    private static decimal? ReadNullableDecimal(IReadOnlyDictionary<string, object>? source, string key)
    {
        if (source is null || !source.TryGetValue(key, out var raw))
        {
            return null;
        }

        return raw switch
        {
            decimal value => value,
            double value => (decimal)value,
            float value => (decimal)value,
            int value => value,
            long value => value,
            string value when decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null
        };
    }

    private static bool ReadBool(IReadOnlyDictionary<string, object>? source, string key, bool fallback)
    {
        if (source is null || !source.TryGetValue(key, out var raw))
        {
            return fallback;
        }

        // Non-bool values, and strings other than true or false in any letter case, give the
        // fallback.
        return raw switch
        {
            bool value => value,
            string value when bool.TryParse(value, out var parsed) => parsed,
            _ => fallback
        };
    }

    private static int ReadInt(IReadOnlyDictionary<string, object>? source, string key, int fallback)
    {
        if (source is null || !source.TryGetValue(key, out var raw))
        {
            return fallback;
        }

        // Fractional values truncate toward zero, so 30.9 becomes 30. Strings must hold a whole
        // number, otherwise the fallback is used.
        return raw switch
        {
            int value => value,
            long value => (int)value,
            short value => value,
            decimal value => (int)value,
            double value => (int)value,
            float value => (int)value,
            string value when int.TryParse(value, out var parsed) => parsed,
            _ => fallback
        };
    }
}
