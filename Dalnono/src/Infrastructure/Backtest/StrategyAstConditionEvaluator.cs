/*
 * Forwards a condition node and its candle history to StrategyConditionEvaluator and returns that
 * verdict unchanged to backtest code.
 */
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.StrategyAst;
using System.Text.Json;

namespace Dalnono.Infrastructure.Backtest;

internal static class StrategyAstConditionEvaluator
{
    public static bool Evaluate(ConditionNodeAst condition, IReadOnlyList<Candle> history) =>
        StrategyConditionEvaluator.Evaluate(condition, history);
}
