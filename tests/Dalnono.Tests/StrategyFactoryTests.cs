/*
 * Builds each strategy through StrategyFactory from a template id and a config dictionary, then
 * evaluates it on a hand-made candle series. The last candle is the current bar and its index is
 * the bar index. Each candle has open, high, low and close equal to one value, so every price rule
 * sees exactly that number. Other tests skip the factory: they convert custom rules to an AST, or
 * read a canvas-graph FilterGate through StrategyPipelineAdapter, and check the resulting
 * condition with StrategyConditionEvaluator directly.
 */
using System.Text.Json;
using Dalnono.Backtest.Backtest;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Signals;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.Strategies;
using Xunit;

namespace Dalnono.Tests;

/// <summary>Built-in strategies as StrategyFactory builds them, on made candles.</summary>
public class StrategyFactoryTests
{
    /// <summary>
    /// Default position when a test gives none; the custom-rule test adds a quantity and average
    /// price to it to stand for holding.
    /// </summary>
    private static readonly Position Flat = new("spot", "BTCUSDT");

    private static List<Candle> MakeCandles(params decimal[] closes)
    {
        var start = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // Candles are one minute apart, and CloseTime ends one millisecond before the next candle
        // opens, so bars never overlap.
        return closes.Select((close, i) => new Candle
        {
            Market = "spot",
            Symbol = "BTCUSDT",
            Interval = "1m",
            OpenTime = start.AddMinutes(i),
            CloseTime = start.AddMinutes(i + 1).AddMilliseconds(-1),
            Open = close,
            High = close,
            Low = close,
            Close = close,
            Volume = 1m
        }).ToList();
    }

    /// <summary>
    /// The strategy only sees the list passed in, so a test can make an earlier bar current by
    /// passing a shortened list.
    /// </summary>
    private static Signal Evaluate(string templateId, IReadOnlyDictionary<string, object>? config, List<Candle> history, Position? position = null)
    {
        var strategy = StrategyFactory.Create(templateId, config);
        return strategy.Evaluate(new StrategyContext
        {
            CurrentBar = history[^1],
            CurrentPosition = position ?? Flat,
            History = history,
            BarIndex = history.Count - 1
        });
    }

    [Fact]
    public void SmaCross_BuysOnFastOverSlowCrossover_AndWaitsDuringWarmUp()
    {
        var config = new Dictionary<string, object> { ["fastPeriod"] = 2, ["slowPeriod"] = 3 };

        // Falling prices keep the fast average under the slow one; the last bar lifts it above.
        var crossing = MakeCandles(10m, 9m, 8m, 7m, 12m);
        var warmUp = MakeCandles(10m, 9m, 12m);

        // At the last bar, fast is (7+12)/2 = 9.5 and slow is (8+7+12)/3 = 9. On the bar before,
        // fast was 7.5 and slow 8, so this is a crossing.
        Assert.Equal(SignalType.Buy, Evaluate("SmaCross", config, crossing).Type);
        // Dropping the last bar leaves fast 7.5 under slow 8, so there is no crossing and no
        // signal.
        Assert.Equal(SignalType.None, Evaluate("SmaCross", config, crossing.Take(4).ToList()).Type);
        // Fast (9+12)/2 = 10.5 is above slow 10.33 here, but with only three bars the test still
        // expects no signal.
        Assert.Equal(SignalType.None, Evaluate("SmaCross", config, warmUp).Type);
    }

    [Fact]
    public void CustomDsl_FollowsItsEntryAndExitRules()
    {
        using var rules = JsonDocument.Parse("""
            {
              "name": "price band",
              "direction": "longOnly",
              "entryConditions": [ { "left": { "type": "PRICE" }, "op": ">", "right": { "kind": "Value", "value": 100 } } ],
              "exitConditions": [ { "left": { "type": "PRICE" }, "op": "<", "right": { "kind": "Value", "value": 90 } } ]
            }
            """);
        // Clone detaches the element from the JsonDocument, which the using declaration disposes
        // when the test ends.
        var config = new Dictionary<string, object> { ["customStrategy"] = rules.RootElement.Clone() };
        var holding = Flat with { Quantity = 1m, AveragePrice = 101m };

        // Flat at 101 is above the entry bound of 100, so it buys. Flat at 99 gives nothing.
        // Holding at 89 is below the exit bound of 90, so it sells. Holding at 91 stays inside the
        // band and gives nothing.
        Assert.Equal(SignalType.Buy, Evaluate("customdsl", config, MakeCandles(95m, 101m)).Type);
        Assert.Equal(SignalType.None, Evaluate("customdsl", config, MakeCandles(101m, 99m)).Type);
        Assert.Equal(SignalType.Sell, Evaluate("customdsl", config, MakeCandles(95m, 89m), holding).Type);
        Assert.Equal(SignalType.None, Evaluate("customdsl", config, MakeCandles(95m, 91m), holding).Type);
    }

    [Fact]
    public void CustomDsl_LessThanSymbolStaysLessThanInItsAst()
    {
        using var rules = JsonDocument.Parse("""
            { "exitConditions": [ { "left": { "type": "PRICE" }, "op": "<", "right": { "kind": "Value", "value": 90 } } ] }
            """);
        var ast = LegacyStrategyToAstAdapter.Convert("customdsl", new Dictionary<string, object> { ["customStrategy"] = rules.RootElement.Clone() });

        // The converted AST must hold exactly one rule, and 89 < 90 must come out true, which
        // shows the operator stayed less-than.
        Assert.True(StrategyConditionEvaluator.Evaluate(ast.Rules.Single().Condition!, MakeCandles(95m, 89m)));
    }

    [Fact]
    public void FilterGate_PassesWhenEitherAlternativeHolds()
    {
        using var graph = JsonDocument.Parse("""
            { "nodes": [ { "type": "FilterGate", "parameters": [ { "key": "conditions", "value": "close > 100 || close < 50" } ] } ] }
            """);
        // The graph is carried in ExtensionData under canvasGraph; the test expects the adapter to
        // build the pipeline filter from the FilterGate's conditions string.
        var ast = new StrategyAst { ExtensionData = new() { ["canvasGraph"] = graph.RootElement.Clone() } };
        var filter = StrategyPipelineAdapter.FromAst(ast).Filter.Condition!;

        // A close of 40 fails close > 100 but meets close < 50, so the gate must treat || as
        // either-or.
        Assert.True(StrategyConditionEvaluator.Evaluate(filter, MakeCandles(40m)));
    }
}
