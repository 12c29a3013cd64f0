/*
 * Converts symbols both ways between internal and exchange form for each market type, and splits
 * internal symbols into base and quote assets.
 */
namespace Dalnono.LiveTrading.Abstractions;

public interface ISymbolMapper
{
    string Exchange { get; }
    string ToExchangeSymbol(string internalSymbol, string marketType);
    string ToInternalSymbol(string exchangeSymbol, string marketType);
    (string BaseAsset, string QuoteAsset) ResolveAssets(string internalSymbol);
}
