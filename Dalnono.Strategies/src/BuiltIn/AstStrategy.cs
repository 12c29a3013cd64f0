/*
 * Turns a translated strategy pipeline into per-bar signals. Evaluate picks a mode from the
 * current position, and CheckRules walks the pipeline's rules in order, keeping only those whose
 * trade action fits that mode via TryGetMatchingAction. The first kept rule whose condition holds
 * against history and the indicator caches decides the signal; otherwise no signal is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Signals;
using Dalnono.Strategies.Abstractions;
using Dalnono.Backtest.Backtest;

namespace Dalnono.Strategies.BuiltIn;

/// <summary>
/// Pipeline-backed strategy that interprets a <see cref="StrategyPipelineDefinition"/>
/// produced by the AST → Execution Pipeline translator.
/// </summary>
public sealed class AstStrategy : IStrategy
{
    private readonly StrategyPipelineDefinition _pipeline;

    public string Name { get; }

    public AstStrategy(StrategyPipelineDefinition pipeline)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        _pipeline = pipeline;
        // A blank pipeline name counts as missing and falls back to the source AST name, then to a
        // literal default; an AST name is used even when blank, since only null skips it.
        Name = string.IsNullOrWhiteSpace(pipeline.Name)
            ? (pipeline.SourceAst?.Name ?? "AstStrategy")
            : pipeline.Name;
    }

    public Signal Evaluate(StrategyContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var position = context.CurrentPosition;
        var history = context.History;

        // Long is tested before short, so a position reporting both is treated as long; a held
        // position never evaluates entry rules.
        if (position is not null && position.IsLong)
        {
            return CheckRules(SignalExitMode.CloseLong, history, context);
        }

        if (position is not null && position.IsShort)
        {
            return CheckRules(SignalExitMode.CloseShort, history, context);
        }

        return CheckRules(SignalExitMode.Entry, history, context);
    }

    private Signal CheckRules(
        SignalExitMode mode,
        IReadOnlyList<Candle> history,
        StrategyContext context)
    {
        // Evaluate the typed RuleAst expression tree
        foreach (var rule in _pipeline.Signal.Rules)
        {
            TradeActionAst? action;
            if (!TryGetMatchingAction(rule, mode, out action))
            {
                continue;
            }

            // Rule order matters: the first rule that both fits the mode and fires returns
            // immediately, so later rules are never evaluated.
            var conditionMet = StrategyConditionEvaluator.Evaluate(
                rule.Condition,
                history,
                context.Indicators,
                context.SeriesCache,
                null);
            if (!conditionMet)
            {
                continue;
            }

            // Entry maps the action's side to Buy or Sell and any other side to None; exit modes
            // ignore the side because TryGetMatchingAction already required it to match. Example:
            // in CloseShort mode a fired Exit/Short rule yields ExitShort.
            var signalType = mode switch
            {
                SignalExitMode.Entry => action!.Side switch
                {
                    PositionSide.Long => SignalType.Buy,
                    PositionSide.Short => SignalType.Sell,
                    var other => SignalType.None
                },
                SignalExitMode.CloseLong => SignalType.ExitLong,
                SignalExitMode.CloseShort => SignalType.ExitShort,
                var other => SignalType.None
            };

            // Reason prefers the rule name, then its id, then the mode name such as "CloseLong".
            return new Signal
            {
                Type = signalType,
                Reason = rule.Name ?? rule.Id ?? mode.ToString()
            };
        }

        return Signal.None();
    }

    private static bool TryGetMatchingAction(
        RuleAst rule,
        SignalExitMode mode,
        out TradeActionAst? action)
    {
        action = null;

        // Non-trade actions are ignored; a rule with no trade action never yields a signal.
        var tradeActions = rule.Actions.OfType<TradeActionAst>().ToList();
        if (tradeActions.Count == 0)
        {
            return false;
        }

        // The first fitting trade action wins; Enter matches entry whatever its side, while Exit
        // must also match the held side.
        foreach (var candidate in tradeActions)
        {
            switch (mode)
            {
                case SignalExitMode.Entry when candidate.ActionType == TradeActionType.Enter:
                    action = candidate;
                    return true;

                case SignalExitMode.CloseLong when candidate.ActionType == TradeActionType.Exit
                    && candidate.Side == PositionSide.Long:
                    action = candidate;
                    return true;

                case SignalExitMode.CloseShort when candidate.ActionType == TradeActionType.Exit
                    && candidate.Side == PositionSide.Short:
                    action = candidate;
                    return true;
            }
        }

        return false;
    }

    private enum SignalExitMode
    {
        Entry,
        CloseLong,
        CloseShort
    }
}
