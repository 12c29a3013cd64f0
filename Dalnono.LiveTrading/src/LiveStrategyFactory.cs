/*
 * Forwards a strategy template id and its configuration unchanged to the shared strategies
 * factory.
 */
using Dalnono.Strategies.Abstractions;

namespace Dalnono.LiveTrading;

internal static class LiveStrategyFactory
{
    public static IStrategy Create(string strategyTemplateId, IReadOnlyDictionary<string, object?> config) =>
        Dalnono.Strategies.StrategyFactory.Create(strategyTemplateId, config);
}
