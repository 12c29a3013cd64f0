/*
 * Helpers shared by the symbol mappers. They normalise case and market type, and split a symbol
 * into base and quote assets, either on a dash or by matching a known quote suffix at the end.
 */
namespace Dalnono.LiveTrading.Execution;

internal abstract class SymbolMapperBase
{
    protected static readonly string[] KnownQuotes = KnownQuoteAssets.Quotes;
    /// <summary>
    /// Tried in this order, and stripped only when preceded by a dash; the first match wins.
    /// </summary>
    private static readonly string[] ExchangeSuffixes = ["SWAP", "FUTURES", "PERP"];

    protected static string NormalizeMarketType(string? marketType)
    {
        // Null becomes empty and the result is lowercased, so callers can compare against "swap"
        // or "futures" whatever the input casing.
        return (marketType ?? string.Empty).Trim().ToLowerInvariant();
    }

    protected static (string BaseAsset, string QuoteAsset) SplitInternalSymbol(string internalSymbol)
    {
        if (string.IsNullOrWhiteSpace(internalSymbol))
        {
            throw new ArgumentException("Symbol is required.", nameof(internalSymbol));
        }

        var normalized = internalSymbol.Trim().ToUpperInvariant();
        // "ETH-USD-PERP" loses "-PERP" and splits into ("ETH", "USD"). Any count of segments other
        // than two throws NotSupportedException.
        if (normalized.Contains('-'))
        {
            foreach (var suffix in ExchangeSuffixes)
            {
                if (normalized.EndsWith("-" + suffix, StringComparison.OrdinalIgnoreCase))
                {
                    normalized = normalized[..^(suffix.Length + 1)];
                    break;
                }
            }

            var segments = normalized.Split('-', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 2)
            {
                return (segments[0], segments[1]);
            }

            throw new NotSupportedException($"Unable to resolve base/quote assets from symbol '{internalSymbol}'.");
        }

        foreach (var quote in KnownQuotes)
        {
            // The first KnownQuotes entry that ends the symbol wins, so the list order settles
            // overlapping quotes. The length check stops a bare quote from producing an empty
            // base.
            if (normalized.EndsWith(quote, StringComparison.OrdinalIgnoreCase) && normalized.Length > quote.Length)
            {
                return (normalized[..^quote.Length], quote);
            }
        }

        throw new NotSupportedException($"Unable to resolve base/quote assets from symbol '{internalSymbol}'.");
    }

    protected static string ToUpperInvariant(string? value)
    {
        // Null becomes empty instead of throwing, so callers get "" rather than an exception.
        return (value ?? string.Empty).Trim().ToUpperInvariant();
    }
}
