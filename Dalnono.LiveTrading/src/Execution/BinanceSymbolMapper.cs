using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading.Execution;

/// <summary>
/// Binance names spot and USD-M symbols as the internal form already is (BTCUSDT), so mapping only
/// removes the dashes and swap suffix an OKX-style name carries.
/// </summary>
internal sealed class BinanceSymbolMapper : SymbolMapperBase, ISymbolMapper
{
    public string Exchange => "binance";

    public string ToExchangeSymbol(string internalSymbol, string marketType)
    {
        var normalized = ToUpperInvariant(internalSymbol);
        if (!normalized.Contains('-'))
        {
            return normalized;
        }

        var (baseAsset, quoteAsset) = SplitInternalSymbol(normalized);
        return baseAsset + quoteAsset;
    }

    public string ToInternalSymbol(string exchangeSymbol, string marketType) => ToUpperInvariant(exchangeSymbol);

    public (string BaseAsset, string QuoteAsset) ResolveAssets(string internalSymbol) => SplitInternalSymbol(internalSymbol);
}
