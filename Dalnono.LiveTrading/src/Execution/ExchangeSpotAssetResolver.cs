namespace Dalnono.LiveTrading.Execution;

/// <summary>
/// Splits a symbol into base and quote asset for callers that hold no symbol mapper, with the same
/// rules the mappers use (<see cref="SymbolMapperBase"/>).
/// </summary>
internal sealed class ExchangeSpotAssetResolver : SymbolMapperBase
{
    public static (string BaseAsset, string QuoteAsset) Resolve(string symbol) => SplitInternalSymbol(symbol);
}
