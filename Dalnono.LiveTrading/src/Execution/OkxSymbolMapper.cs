/*
 * Converts between internal undashed symbols and OKX dash-separated instrument ids. It appends
 * "-SWAP" for the swap and futures market types and strips it on the way back. Splitting a symbol
 * into base and quote assets is left to SymbolMapperBase.
 */
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading.Execution;

internal sealed class OkxSymbolMapper : SymbolMapperBase, ISymbolMapper
{
    public string Exchange => "okx";

    public string ToExchangeSymbol(string internalSymbol, string marketType)
    {
        var normalized = ToUpperInvariant(internalSymbol);
        var normalizedMarketType = NormalizeMarketType(marketType);
        // Input that already has a dash is only uppercased. "btc-usdt" stays "BTC-USDT" even for
        // swap markets, with no suffix added.
        if (normalized.Contains('-'))
        {
            return normalized;
        }

        var (baseAsset, quoteAsset) = SplitInternalSymbol(normalized);
        // A symbol split into BTC and USDT becomes "BTC-USDT-SWAP" for "futures" and "BTC-USDT"
        // for spot.
        var suffix = normalizedMarketType is "swap" or "futures" ? "-SWAP" : string.Empty;
        return suffix.Length == 0 ? $"{baseAsset}-{quoteAsset}" : $"{baseAsset}-{quoteAsset}{suffix}";
    }

    public string ToInternalSymbol(string exchangeSymbol, string marketType)
    {
        var normalized = ToUpperInvariant(exchangeSymbol);
        var normalizedMarketType = NormalizeMarketType(marketType);
        // The suffix is removed only for swap or futures, so a spot call keeps "BTC-USDT-SWAP" as
        // three segments.
        if ((normalizedMarketType is "swap" or "futures") && normalized.EndsWith("-SWAP", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[..^"-SWAP".Length];
        }

        if (normalized.Contains('-'))
        {
            var segments = normalized.Split('-', StringSplitOptions.RemoveEmptyEntries);
            // Only two-part ids are joined; any other shape comes back uppercased but otherwise as
            // given.
            if (segments.Length == 2)
            {
                return string.Concat(segments[0], segments[1]);
            }
        }

        return normalized;
    }

    public (string BaseAsset, string QuoteAsset) ResolveAssets(string internalSymbol)
    {
        return SplitInternalSymbol(internalSymbol);
    }
}
