using Dalnono.LiveTrading.Abstractions;
namespace Dalnono.LiveTrading;

public sealed partial class LiveStrategyBot : ILiveStrategyRuntimeBot, ILiveTradingBot, IMarketHealthAwareBot
{
}
