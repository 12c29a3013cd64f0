using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.StrategyAst;
using Dalnono.Strategies.Abstractions;

namespace Dalnono.Backtest.Signals;

/// <summary>
/// Turns candles into entry and exit events without trading, so signals can be compared with
/// another platform's; the strategy comes as an instance, a template id or a rule pipeline.
/// </summary>
public interface IStrategySignalEvaluator
{
    IReadOnlyList<SignalEvent> Evaluate(
        IReadOnlyList<Candle> candles,
        IStrategy strategy,
        SignalEvaluationContext? context = null);

    IReadOnlyList<SignalEvent> Evaluate(
        IReadOnlyList<Candle> candles,
        string strategyTemplateId,
        IReadOnlyDictionary<string, object?>? strategyConfig,
        SignalEvaluationContext? context = null);

    IReadOnlyList<SignalEvent> Evaluate(
        IReadOnlyList<Candle> candles,
        StrategyPipelineDefinition strategyDefinition,
        SignalEvaluationContext? context = null);
}
