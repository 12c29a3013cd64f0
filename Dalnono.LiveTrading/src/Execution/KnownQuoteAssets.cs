/*
 * Holds a fixed, ordered list of quote-asset ticker codes.
 */
namespace Dalnono.LiveTrading.Execution;

internal static class KnownQuoteAssets
{
    public static readonly string[] Quotes =
    [
        "USDT", "USDC", "BUSD", "FDUSD", "TUSD", "BTC", "ETH", "EUR"
    ];
}
