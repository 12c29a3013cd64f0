/*
 * Gives a bot a market health snapshot that callers set and read.
 */
namespace Dalnono.LiveTrading.Abstractions;

public interface IMarketHealthAwareBot
{
    LiveMarketHealthSnapshot MarketHealth { get; }
    void SetMarketHealth(LiveMarketHealthSnapshot snapshot);
}
