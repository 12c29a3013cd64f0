/*
 * Names seven feature gates with explicit values 1 to 7, and a service that checks access to one
 * gate asynchronously.
 */
namespace Dalnono.Host.Features;

public enum FeatureGate
{
    BasicBacktest = 1,
    SingleSimBot = 2,
    MultiSimBots = 3,
    FullBacktestStatistics = 4,
    AdvancedStrategies = 5,
    StrategyCloudSync = 6,
    MultiSymbolBot = 7
}

public interface IFeatureAccessService
{
    Task<FeatureAccessResult> CheckAsync(FeatureGate gate, CancellationToken cancellationToken = default);
}
