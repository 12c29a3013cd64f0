/*
 * Normalizes symbols and candle subscriptions into trimmed, upper-cased, de-duplicated arrays,
 * taking a non-empty list over the single value passed beside it.
 */
namespace Dalnono.LiveTrading.Abstractions;

public static class LiveStrategySymbolNormalizer
{
    public static IReadOnlyList<string> Normalize(
        string symbol,
        IReadOnlyList<string>? symbols)
    {
        // The single symbol is used only when the list is null or empty; a blank one gives an
        // empty result.
        var items = symbols is { Count: > 0 }
            ? symbols
            : string.IsNullOrWhiteSpace(symbol)
                ? Array.Empty<string>()
                : [symbol];

        // Blank and null entries drop out before Trim runs, so [" btc ", "BTC", " "] becomes
        // ["BTC"].
        return items
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim().ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static IReadOnlyList<LiveCandleSubscription> NormalizeSubscriptions(
        LiveCandleSubscription subscription,
        IReadOnlyList<LiveCandleSubscription>? subscriptions)
    {
        // A blank single subscription is still wrapped here; the symbol filter below removes it.
        var items = subscriptions is { Count: > 0 }
            ? subscriptions
            : [subscription];

        return items
            .Where(item => !string.IsNullOrWhiteSpace(item.Symbol))
            .Select(item => item with { Symbol = item.Symbol.Trim().ToUpperInvariant() })
            .GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
    }
}
