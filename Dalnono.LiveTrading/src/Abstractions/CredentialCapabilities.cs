/*
 * Describes which markets a credential may read from and trade on, with one optional capability
 * entry per market. Resolve uses the credential's explicit Capabilities when set and only
 * otherwise builds a single-market value from its MarketType and read/trade flags.
 */
namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// Live trading capabilities required by a credential, expressed per market.
/// </summary>
public sealed record CredentialCapabilities(
    MarketTypeCapability? Spot = null,
    MarketTypeCapability? UsdmFutures = null,
    MarketTypeCapability? CoinmFutures = null,
    MarketTypeCapability? OkxSwap = null)
{
    /// <summary>
    /// Resolves an explicit required-capabilities value, falling back to a single market-type inference.
    /// </summary>
    public static CredentialCapabilities Resolve(LiveExecutionCredential credential)
    {
        return credential.Capabilities ?? CredentialCapabilities.InferFromMarketType(
            credential.MarketType,
            credential.CanRead,
            credential.CanTrade);
    }

    /// <summary>
    /// Only the entry for the given market type is set; for example, Swap fills OkxSwap. Coin-M is
    /// always all false with a message, whatever canRead and canTrade say. Unknown types get a
    /// record whose entries are all null.
    /// </summary>
    public static CredentialCapabilities InferFromMarketType(ExchangeMarketType marketType, bool canRead = true, bool canTrade = true)
    {
        return marketType switch
        {
            ExchangeMarketType.Spot => new CredentialCapabilities(Spot: new MarketTypeCapability(canRead, canTrade, true)),
            ExchangeMarketType.UsdmFutures => new CredentialCapabilities(UsdmFutures: new MarketTypeCapability(canRead, canTrade, true)),
            ExchangeMarketType.CoinmFutures => new CredentialCapabilities(CoinmFutures: new MarketTypeCapability(false, false, false, "Coin-M futures is not supported yet.")),
            ExchangeMarketType.Swap => new CredentialCapabilities(OkxSwap: new MarketTypeCapability(canRead, canTrade, true)),
            _ => new CredentialCapabilities()
        };
    }
}
