/*
 * Runs a fixed sequence of static checks over a strategy pipeline definition and its run context,
 * and gathers every problem found into one PreflightReport instead of stopping at the first
 * failure. Check is the single entry point: each private check appends errors or warnings to a
 * shared list, so the order of calls fixes the order of issues in the report. Several checks share
 * recursive walkers over the condition tree, which collect conditions, indicator operands and
 * path-tagged roots. ResolveWarmupPeriod turns each indicator into the number of candles it needs
 * before producing values, and this is compared with the candle count in the context. Parameter
 * ranges, direction rules and risk-rule capability classification are handed to
 * StrategyParameterValidator, StrategyDirectionContract and RiskRuleCapabilityClassifier.
 */
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Trading;

namespace Dalnono.Domain.Validation;

public sealed class StrategyPreflightChecker
{
    /// <summary>
    /// Issue codes raised by VisitConditionTree for malformed logical groups; the other checks pass
    /// their codes as literals.
    /// </summary>
    internal const string ErrorConditionGroupEmpty = "strategy_condition_group_empty";
    internal const string ErrorConditionNotRequiresSingleChild = "strategy_condition_not_requires_single_child";
    internal const string ErrorConditionTreeInvalid = "strategy_condition_tree_invalid";
    /// <summary>
    /// Warmup share of the available candles at or above which a warning is raised, e.g. 50 warmup
    /// bars out of 100 candles gives 0.50 and warns.
    /// </summary>
    private static readonly decimal HighWarmupRatioThreshold = 0.50m;

    /// <summary>
    /// Both arguments are required and a null throws ArgumentNullException before any check runs;
    /// each later check only adds to the list and never throws, so one call reports every problem
    /// found.
    /// </summary>
    public PreflightReport Check(StrategyPipelineDefinition strategy, StrategyPreflightContext context)
    {
        ArgumentNullException.ThrowIfNull(strategy);
        ArgumentNullException.ThrowIfNull(context);

        var items = new List<PreflightIssue>();
        CheckRules(strategy, items);
        CheckDirection(strategy, items);
        CheckRisk(strategy, items);
        CheckConditionParameters(strategy, items);
        CheckConditionTree(strategy, items);
        CheckIndicators(strategy, context, items);
        CheckPositionSizing(strategy, context, items);
        CheckSymbols(context, items);
        CheckParameters(strategy, context, items);
        return new PreflightReport(items);
    }

    /// <summary>
    /// Turns each message from StrategyParameterValidator.ValidateAll into an error with code
    /// PARAM_INVALID; the validator receives the first rule's condition, the last rule's condition,
    /// the filter condition, the normalized protection and risk profile, and the money management
    /// and market filter settings.
    /// </summary>
    private static void CheckParameters(
        StrategyPipelineDefinition strategy,
        StrategyPreflightContext context,
        ICollection<PreflightIssue> items)
    {
        // The null-conditional calls keep a missing protection or risk profile as null rather than
        // normalizing it, and the structure stop loss is read from the normalized protection.
        var protection = context.PositionProtection?.Normalize();
        var riskProfile = context.RiskProfile?.Normalize();
        foreach (var error in StrategyParameterValidator.ValidateAll(
            strategy.Signal.Rules.FirstOrDefault()?.Condition,
            strategy.Signal.Rules.LastOrDefault()?.Condition,
            strategy.Filter.Condition,
            protection,
            strategy.PositionSizing.MoneyManagement,
            riskProfile,
            protection?.StructureStopLoss,
            strategy.Filter.MarketFilter))
        {
            items.Add(new PreflightIssue(
                PreflightSeverity.Error,
                "PARAM_INVALID",
                error,
                "Review the flagged parameter and ensure it falls within the allowed range."));
        }
    }

    /// <summary>
    /// A rule counts as an entry when it has an Open trade action and as an exit when it has a
    /// Close trade action, so a rule with both actions lands in both arrays. A missing entry is an
    /// error, but a missing exit is only a warning because risk rules can also close positions.
    /// </summary>
    private static void CheckRules(StrategyPipelineDefinition strategy, ICollection<PreflightIssue> items)
    {
        var entries = strategy.Signal.Rules
            .Where(rule => HasTradeAction(rule, TradeActionType.Open))
            .ToArray();
        var exits = strategy.Signal.Rules
            .Where(rule => HasTradeAction(rule, TradeActionType.Close))
            .ToArray();

        if (entries.Length == 0)
        {
            items.Add(Error(
                "missing_entry_condition",
                "Strategy has no entry condition.",
                "Add at least one rule with an Open trade action before running.",
                relatedNodeId: strategy.Id));
        }
        else
        {
            // Only reached when entries exist; every entry rule with a null condition gets its own
            // error, labelled by Name, else Id, else "(unnamed)".
            foreach (var entry in entries.Where(rule => rule.Condition is null))
            {
                items.Add(Error(
                    "missing_entry_condition_expression",
                    $"Entry rule '{entry.Name ?? entry.Id ?? "(unnamed)"}' has no condition.",
                    "Configure a condition for the entry rule.",
                    relatedNodeId: entry.Id));
            }
        }

        if (exits.Length == 0)
        {
            items.Add(Warning(
                "missing_exit_condition",
                "Strategy has no explicit exit condition.",
                "Add an exit rule, stop loss, take profit, trailing stop, or another risk exit before live trading.",
                relatedNodeId: strategy.Id));
            // With no exit rules there is nothing to check for missing expressions, so the method
            // ends after the warning.
            return;
        }

        foreach (var exit in exits.Where(rule => rule.Condition is null))
        {
            items.Add(Error(
                "missing_exit_condition_expression",
                $"Exit rule '{exit.Name ?? exit.Id ?? "(unnamed)"}' has no condition.",
                "Configure a condition for the exit rule.",
                relatedNodeId: exit.Id));
        }
    }

    /// <summary>
    /// Disabled risk rules are dropped first, so they neither satisfy the has-some-risk test nor
    /// get their trailing stop or time stop settings validated.
    /// </summary>
    private static void CheckRisk(StrategyPipelineDefinition strategy, ICollection<PreflightIssue> items)
    {
        var enabledRules = strategy.Risk.Rules
            .Where(rule => rule.Enabled)
            .ToArray();
        // Per-trade exits and account-level limits are grouped separately, but the warning below
        // fires only when neither group has an enabled rule.
        var hasTradeRisk = enabledRules.Any(rule => rule is StopLossRiskRuleAst or MovingAverageStopLossRiskRuleAst or TakeProfitRiskRuleAst or RiskRewardTakeProfitRiskRuleAst or TrailingStopRiskRuleAst or TimeStopRiskRuleAst);
        var hasAccountRisk = enabledRules.Any(rule => rule is MaxDrawdownRiskRuleAst or DailyLossLimitRiskRuleAst or ConsecutiveLossPauseRiskRuleAst or MaxOpenPositionsRiskRuleAst);

        if (!hasTradeRisk && !hasAccountRisk)
        {
            items.Add(Warning(
                "missing_risk_control",
                "Strategy has no stop loss, take profit, trailing stop, or account-level risk rule.",
                "Configure at least one risk control for live bots; backtests may continue for research."));
        }

        foreach (var trailingStop in enabledRules.OfType<TrailingStopRiskRuleAst>())
        {
            // DrawdownPercent wins when positive and TrailingStopPercent is the fallback:
            // DrawdownPercent 0 and TrailingStopPercent 2 gives 2, while both at 0 gives 0 and
            // raises the drawdown error.
            var effectiveDrawdown = trailingStop.DrawdownPercent > 0 ? trailingStop.DrawdownPercent : trailingStop.TrailingStopPercent;
            if (trailingStop.ActivationProfitPercent < 0)
            {
                items.Add(Error(
                    "invalid_trailing_stop_activation",
                    "Trailing stop activation profit percent cannot be negative.",
                    "Use zero to keep legacy always-active trailing behavior, or a positive activation threshold."));
            }
            if (effectiveDrawdown <= 0)
            {
                items.Add(Error(
                    "invalid_trailing_stop_drawdown",
                    "Trailing stop drawdown percent must be greater than zero.",
                    "Configure the pullback percentage that closes the position after activation."));
            }
        }

        foreach (var timeStop in enabledRules.OfType<TimeStopRiskRuleAst>())
        {
            // The "is > 0" pattern is false for null, so an unset value and a zero or negative one
            // are treated alike; a time stop needs at least one positive limit.
            var hasMinutes = timeStop.MaxHoldingMinutes is > 0;
            var hasBars = timeStop.MaxHoldingBars is > 0;
            if (!hasMinutes && !hasBars)
            {
                items.Add(Error(
                    "invalid_time_stop_configuration",
                    "持仓超时退出至少需要设置持仓分钟数或持仓 K 线数。",
                    "Set maxHoldingMinutes, maxHoldingBars, or both on the time stop rule."));
            }
        }
    }

    /// <summary>
    /// Validates each indicator operand found anywhere in the rules and filter, then compares the
    /// largest warmup period with the candle count when that count is known.
    /// </summary>
    private static void CheckIndicators(StrategyPipelineDefinition strategy, StrategyPreflightContext context, ICollection<PreflightIssue> items)
    {
        var indicators = EnumerateIndicators(strategy).ToArray();
        foreach (var indicator in indicators)
        {
            // Enum.IsDefined catches numeric values outside the named IndicatorKind members; such
            // an indicator skips parameter validation, and the issue is tied to it through its
            // Output name.
            if (!Enum.IsDefined(indicator.Indicator))
            {
                items.Add(Error(
                    "unresolved_indicator",
                    $"Unsupported indicator value '{indicator.Indicator}'.",
                    "Use a supported indicator kind.",
                    relatedConditionId: indicator.Output));
                continue;
            }
            foreach (var paramError in StrategyParameterValidator.ValidateSingleIndicator(indicator))
            {
                items.Add(Error("invalid_indicator_parameter",
                    paramError,
                    "Use positive indicator periods and valid parameters.",
                    relatedConditionId: indicator.Output));
            }
        }

        // DefaultIfEmpty(0) keeps Max from throwing when the strategy has no indicators; a result
        // of 0 then skips every candle-based check below.
        var maxIndicatorPeriod = indicators
            .Select(ResolveWarmupPeriod)
            .DefaultIfEmpty(0)
            .Max();
        // A null AvailableCandleCount means the candle count is not known yet, so no warmup
        // comparison can be made.
        if (maxIndicatorPeriod <= 0 || context.AvailableCandleCount is null)
        {
            return;
        }

        var available = context.AvailableCandleCount.Value;
        if (maxIndicatorPeriod > available)
        {
            items.Add(Error(
                "indicator_period_exceeds_available_candles",
                $"Maximum indicator warmup period {maxIndicatorPeriod} exceeds available candle count {available}.",
                "Increase the date range or reduce indicator periods."));
            // Once warmup exceeds the data, the ratio warning and filter check would only repeat
            // the problem, so the method stops here.
            return;
        }

        if (available > 0)
        {
            // The cast makes the division decimal rather than integer, e.g. warmup 60 over 100
            // candles gives 0.60, which reaches the threshold and is shown as 60 percent.
            var warmupRatio = (decimal)maxIndicatorPeriod / available;
            if (warmupRatio >= HighWarmupRatioThreshold)
            {
                items.Add(Warning(
                    "warmup_ratio_high",
                    $"Warmup uses {warmupRatio:P0} of available candles.",
                    "Use a longer historical range so signals have enough post-warmup bars."));
            }
        }

        if (!strategy.Filter.Enabled || strategy.Filter.Condition is null)
        {
            return;
        }

        // Takes the largest warmup period among the filter condition's own indicators only and
        // compares it with the same candle count; a disabled or empty filter was skipped above.
        var filterPeriod = EnumerateIndicators(strategy.Filter.Condition)
            .Select(ResolveWarmupPeriod)
            .DefaultIfEmpty(0)
            .Max();
        if (filterPeriod > available)
        {
            items.Add(Error(
                "filter_condition_unavailable",
                $"Filter condition requires {filterPeriod} candles but only {available} are available.",
                "Increase the date range or reduce the filter indicator period."));
        }
    }

    /// <summary>
    /// Walks every condition node in the rules and filter, including nested ones, and checks only
    /// comparisons: Between needs an upper bound, and Near needs a tolerance that is not negative.
    /// </summary>
    private static void CheckConditionParameters(
        StrategyPipelineDefinition strategy,
        ICollection<PreflightIssue> items)
    {
        foreach (var condition in EnumerateConditions(strategy))
        {
            if (condition is not ComparisonConditionAst comparison)
            {
                continue;
            }

            if (comparison.Operator == ComparisonOperator.Between && comparison.Upper is null)
            {
                items.Add(Error(
                    "missing_between_max_value",
                    "Between condition requires both minimum and maximum values.",
                    "Configure the maximum value for the range condition."));
            }

            if (comparison.Operator != ComparisonOperator.Near)
            {
                continue;
            }

            if (!comparison.Tolerance.HasValue)
            {
                items.Add(Error(
                    "missing_near_tolerance",
                    "Near condition requires a tolerance value.",
                    "Configure how far the value may be from the target."));
                // A missing tolerance already has its error, so the sign check is skipped for this
                // node.
                continue;
            }

            if (comparison.Tolerance.Value < 0)
            {
                items.Add(Error(
                    "invalid_near_tolerance",
                    "Near condition tolerance cannot be negative.",
                    "Use zero or a positive tolerance value."));
            }
        }
    }

    /// <summary>
    /// Each root comes with a readable path such as rules[2].condition, which VisitConditionTree
    /// extends as it descends and stores as the related node id of each issue.
    /// </summary>
    private static void CheckConditionTree(
        StrategyPipelineDefinition strategy,
        ICollection<PreflightIssue> items)
    {
        foreach (var (condition, path) in EnumerateConditionTreeEntries(strategy))
        {
            VisitConditionTree(condition, path, items);
        }
    }

    /// <summary>
    /// The loop index is over the full rule list, so paths keep each rule's real position even when
    /// rules without Open or Close actions are skipped. The filter root is added only when the
    /// filter is enabled, and a null root is passed on for VisitConditionTree to ignore.
    /// </summary>
    private static IEnumerable<ConditionTreeEntry> EnumerateConditionTreeEntries(
        StrategyPipelineDefinition strategy)
    {
        for (var index = 0; index < strategy.Signal.Rules.Count; index++)
        {
            var rule = strategy.Signal.Rules[index];
            var path = $"rules[{index}].condition";
            if (HasTradeAction(rule, TradeActionType.Open) || HasTradeAction(rule, TradeActionType.Close))
            {
                yield return new ConditionTreeEntry(rule.Condition, path);
            }
        }

        if (strategy.Filter.Enabled)
        {
            yield return new ConditionTreeEntry(strategy.Filter.Condition, "filter.condition");
        }
    }

    /// <summary>
    /// Recursively walks the nested condition tree, raising a preflight error for any invalid shape.
    /// <list type="bullet">
    ///   <item><description>Empty <see cref="ConditionGroupAst"/>: an error is raised when a logical group has zero children.</description></item>
    ///   <item><description><c>NOT</c> with other than exactly one child is refused at preflight time.</description></item>
    ///   <item><description>Null entries inside a group fail validation with the
    ///   <c>strategy_condition_tree_invalid</c> code.</description></item>
    /// </list>
    /// </summary>
    private static void VisitConditionTree(
        ConditionNodeAst? condition,
        string path,
        ICollection<PreflightIssue> items)
    {
        // A null root means no condition was configured; CheckRules reports that for entry and
        // exit rules, so nothing is added here.
        if (condition is null)
        {
            return;
        }

        // Only groups are checked and descended into; comparison, cross, occurrence and other
        // nodes end the walk, so a group nested inside an occurrence is not visited.
        switch (condition)
        {
            case ConditionGroupAst group:
                if (group.Conditions.Count == 0)
                {
                    items.Add(Error(
                        ErrorConditionGroupEmpty,
                        $"Condition group at {path} is empty.",
                        "Add at least one child to the logical group.",
                        relatedNodeId: path));
                    // After an empty-group or bad NOT error the group's children are not visited,
                    // so one bad group gives one issue rather than further errors below it.
                    break;
                }

                if (group.Operator == ConditionGroupOperator.Not && group.Conditions.Count != 1)
                {
                    items.Add(Error(
                        ErrorConditionNotRequiresSingleChild,
                        $"NOT at {path} requires exactly one child, found {group.Conditions.Count}.",
                        "Wrap the negated condition in a single child, or use AND/OR if you need a conjunction / disjunction.",
                        relatedNodeId: path));
                    break;
                }

                for (var index = 0; index < group.Conditions.Count; index++)
                {
                    var child = group.Conditions[index];
                    // The child path adds the index to the parent's path, e.g.
                    // rules[0].condition.conditions[1] for the second child of the first rule's
                    // root group.
                    var childPath = $"{path}.conditions[{index}]";
                    if (child is null)
                    {
                        items.Add(Error(
                            ErrorConditionTreeInvalid,
                            $"Condition group at {path} contains a null child at index {index}.",
                            "Replace the null child with a real comparison, cross, occurrence, event, or nested group.",
                            relatedNodeId: childPath));
                        continue;
                    }

                    VisitConditionTree(child, childPath, items);
                }

                break;
        }
    }

    /// <summary>
    /// Invalid initial cash ends the method because every later limit is measured against it. Each
    /// sizing and money management check after that runs on its own, so one strategy can get
    /// several errors here.
    /// </summary>
    private static void CheckPositionSizing(
        StrategyPipelineDefinition strategy,
        StrategyPreflightContext context,
        ICollection<PreflightIssue> items)
    {
        var initialCash = context.InitialCash;
        if (initialCash <= 0m)
        {
            items.Add(Error(
                "invalid_initial_cash",
                "Initial cash must be greater than zero.",
                "Set a positive initial cash value."));
            return;
        }

        var sizing = strategy.PositionSizing.PositionSizing;
        // Only a positive fixed amount is compared with the cash: 1500 against 1000 is an error,
        // while 500 or an unset amount passes.
        if (sizing?.FixedCashAmount is > 0m && sizing.FixedCashAmount.Value > initialCash)
        {
            items.Add(Error(
                "position_size_exceeds_cash",
                $"Fixed cash amount {sizing.FixedCashAmount} exceeds initial cash {initialCash}.",
                "Reduce fixed cash amount or increase initial cash."));
        }

        // Plain sizing uses whole percentages, so 10 means 10 percent and 0 or 150 fail; an unset
        // percent matches neither pattern and passes.
        if (sizing?.PercentOfCapital is <= 0m or > 100m)
        {
            items.Add(Error(
                "invalid_position_percent",
                "Position percent of capital must be in the range (0, 100].",
                "Use a percentage value such as 10 for 10%."));
        }

        // Fixed quantity sizing is refused only when no money management override is set; when an
        // override exists its own base sizing mode is checked below.
        if (sizing?.Kind == PositionSizingKind.FixedQuantity && strategy.PositionSizing.MoneyManagement is null)
        {
            items.Add(Error(
                "fixed_quantity_not_supported",
                "固定数量仓位暂不支持回测,请改用固定金额或资金百分比。",
                "Use fixed amount or percent-of-capital sizing, or set a money management override."));
        }

        var managementOverride = strategy.PositionSizing.MoneyManagement;
        if (managementOverride?.BaseSizingMode == MoneyManagementBaseSizingMode.BaseQuantity)
        {
            items.Add(Error(
                "fixed_quantity_not_supported",
                "固定数量仓位暂不支持回测,请改用固定金额或资金百分比。",
                "Use fixed amount or percent-of-capital sizing."));
        }

        if (managementOverride is not null)
        {
            try
            {
                // Validate reports problems by throwing InvalidOperationException; that exception
                // becomes an error issue carrying its message, and any other exception type passes
                // up to the caller.
                managementOverride.Validate();
            }
            catch (InvalidOperationException ex)
            {
                items.Add(Error(
                    "invalid_money_management",
                    $"Invalid money management configuration: {ex.Message}",
                    "Fix the money management values and try again."));
            }
        }

        if (managementOverride is not null
            && managementOverride.BaseSizingMode == MoneyManagementBaseSizingMode.Fixed
            && managementOverride.BaseOrderSize > initialCash)
        {
            items.Add(Error(
                "position_size_exceeds_cash",
                $"Base order size {managementOverride.BaseOrderSize} exceeds initial cash {initialCash}.",
                "Reduce base order size or increase initial cash."));
        }

        // Money management percentages are ratios, unlike the whole percentages above, so 0.1
        // means 10 percent and 10 would fail.
        if (managementOverride is not null
            && managementOverride.BaseSizingMode == MoneyManagementBaseSizingMode.EquityPercent
            && (managementOverride.BaseOrderPercent <= 0m || managementOverride.BaseOrderPercent > 1m))
        {
            items.Add(Error(
                "invalid_position_percent",
                "Money management base order percent must be in the range (0, 1].",
                "Use a decimal ratio such as 0.1 for 10%."));
        }
    }

    /// <summary>
    /// Every configured symbol must have a positive candle count once per-symbol counts are
    /// supplied; a symbol missing from the dictionary is reported the same way as a zero count.
    /// </summary>
    private static void CheckSymbols(StrategyPreflightContext context, ICollection<PreflightIssue> items)
    {
        if (context.Symbols.Count == 0)
        {
            items.Add(Error(
                "missing_symbol",
                "No symbol is configured.",
                "Select at least one symbol before running."));
            return;
        }

        if (context.SymbolCandleCounts.Count == 0)
        {
            // Historical data has not been prepared yet, so per-symbol counts
            // are unavailable. Skip the check (symmetric with the
            // AvailableCandleCount gate in CheckIndicators).
            return;
        }

        foreach (var symbol in context.Symbols)
        {
            if (!context.SymbolCandleCounts.TryGetValue(symbol, out var count) || count <= 0)
            {
                items.Add(Error(
                    "symbol_data_missing",
                    $"No candle data is available for symbol {symbol}.",
                    "Prepare historical candles for every symbol in the run.",
                    relatedNodeId: symbol));
            }
        }
    }

    /// <summary>
    /// Only TradeActionAst actions are looked at; other action types never make a rule an entry or
    /// an exit.
    /// </summary>
    private static bool HasTradeAction(RuleAst rule, TradeActionType actionType)
        => rule.Actions.OfType<TradeActionAst>().Any(action => action.ActionType == actionType);

    /// <summary>
    /// An invalid direction contract reports its own code, message and suggestion and returns, so
    /// the spot short-only check runs only on a valid classification. The market type is compared
    /// with "spot" ignoring case.
    /// </summary>
    private static void CheckDirection(StrategyPipelineDefinition strategy, ICollection<PreflightIssue> items)
    {
        var validation = StrategyDirectionContract.Validate(strategy);
        if (!validation.IsValid)
        {
            items.Add(Error(
                validation.FailureCode!,
                validation.FailureMessage!,
                validation.FailureSuggestion!,
                relatedNodeId: strategy.Id));
            return;
        }

        if (string.Equals(strategy.Data.MarketType, "spot", StringComparison.OrdinalIgnoreCase)
            && validation.Classification == DirectionClassification.ShortOnly)
        {
            items.Add(Error(
                "spot_market_does_not_support_short_strategy",
                "Spot market does not support short strategy execution.",
                "Use long-only direction for spot markets, or switch the run environment to a futures market.",
                relatedNodeId: strategy.Id));
        }
    }

    /// <summary>
    /// Lazily yields indicator operands from every rule condition, in rule order, then from the
    /// filter condition whether or not the filter is enabled; an indicator used twice is yielded
    /// twice.
    /// </summary>
    public static IEnumerable<IndicatorValueAst> EnumerateIndicators(StrategyPipelineDefinition strategy)
    {
        foreach (var rule in strategy.Signal.Rules)
        {
            foreach (var indicator in EnumerateIndicators(rule.Condition))
            {
                yield return indicator;
            }
        }

        foreach (var indicator in EnumerateIndicators(strategy.Filter.Condition))
        {
            yield return indicator;
        }
    }

    /// <summary>
    /// Same traversal as EnumerateIndicators but yields condition nodes, so
    /// CheckConditionParameters also sees comparisons in disabled filters and in rules without
    /// trade actions.
    /// </summary>
    private static IEnumerable<ConditionNodeAst> EnumerateConditions(StrategyPipelineDefinition strategy)
    {
        foreach (var rule in strategy.Signal.Rules)
        {
            foreach (var condition in EnumerateConditions(rule.Condition))
            {
                yield return condition;
            }
        }

        foreach (var condition in EnumerateConditions(strategy.Filter.Condition))
        {
            yield return condition;
        }
    }

    /// <summary>
    /// Pre-order walk that yields a node before its descendants and goes into group children and
    /// the inner condition of an occurrence; null children yield nothing.
    /// </summary>
    private static IEnumerable<ConditionNodeAst> EnumerateConditions(ConditionNodeAst? condition)
    {
        if (condition is null)
        {
            yield break;
        }

        yield return condition;
        switch (condition)
        {
            case ConditionGroupAst group:
                foreach (var child in group.Conditions)
                {
                    foreach (var nested in EnumerateConditions(child))
                    {
                        yield return nested;
                    }
                }
                break;

            case OccurrenceConditionAst occurrence:
                foreach (var nested in EnumerateConditions(occurrence.Condition))
                {
                    yield return nested;
                }

                break;
        }
    }

    /// <summary>
    /// Collects indicator operands from comparisons (left, right and optional upper bound) and
    /// crosses, recursing through groups and occurrences; a null or other node type matches no case
    /// and yields nothing.
    /// </summary>
    public static IEnumerable<IndicatorValueAst> EnumerateIndicators(ConditionNodeAst? condition)
    {
        switch (condition)
        {
            case ComparisonConditionAst comparison:
                foreach (var indicator in EnumerateIndicators(comparison.Left))
                {
                    yield return indicator;
                }

                foreach (var indicator in EnumerateIndicators(comparison.Right))
                {
                    yield return indicator;
                }

                if (comparison.Upper is not null)
                {
                    foreach (var indicator in EnumerateIndicators(comparison.Upper))
                    {
                        yield return indicator;
                    }
                }

                break;
            case CrossConditionAst cross:
                foreach (var indicator in EnumerateIndicators(cross.Left))
                {
                    yield return indicator;
                }

                foreach (var indicator in EnumerateIndicators(cross.Right))
                {
                    yield return indicator;
                }

                break;
            case ConditionGroupAst group:
                foreach (var child in group.Conditions)
                {
                    foreach (var indicator in EnumerateIndicators(child))
                    {
                        yield return indicator;
                    }
                }

                break;
            case OccurrenceConditionAst occurrence:
                foreach (var indicator in EnumerateIndicators(occurrence.Condition))
                {
                    yield return indicator;
                }

                break;
        }
    }

    /// <summary>
    /// Only a value that is itself an indicator is yielded; constants, prices and null values add
    /// nothing.
    /// </summary>
    private static IEnumerable<IndicatorValueAst> EnumerateIndicators(ValueNodeAst? value)
    {
        if (value is IndicatorValueAst indicator)
        {
            yield return indicator;
        }
    }

    /// <summary>
    /// Candles an indicator needs before its first value, using default periods when unset: MACD
    /// with no periods gives max(12, 26, 9) = 26, ADX with period 14 gives 42, StochRsi with period
    /// 14 and no fast period gives 28, and Kama with period 1 is raised to 2 and gives 4. Any other
    /// kind uses its Period as given.
    /// </summary>
    public static int ResolveWarmupPeriod(IndicatorValueAst indicator) =>
        indicator.Indicator switch
        {
            IndicatorKind.Macd => Math.Max(Math.Max(indicator.FastPeriod ?? 12, indicator.SlowPeriod ?? 26), indicator.SignalPeriod ?? 9),
            IndicatorKind.Kdj => Math.Max(indicator.KPeriod ?? 9, Math.Max(indicator.DPeriod ?? 3, indicator.Slowing ?? 3)),
            IndicatorKind.AverageDirectionalIndex => Math.Max(indicator.Period, 1) * 3,
            IndicatorKind.ParabolicSar => 2,
            IndicatorKind.OnBalanceVolume => 1,
            IndicatorKind.Vwap => 1,
            IndicatorKind.Ichimoku => Math.Max(Math.Max(indicator.Period, indicator.FastPeriod ?? 26), indicator.SlowPeriod ?? 52),
            IndicatorKind.StochRsi => Math.Max(indicator.Period, 1) + Math.Max(indicator.FastPeriod ?? 14, 1),
            IndicatorKind.Kama => Math.Max(indicator.Period, 2) * 2,
            _ => indicator.Period,
        };

    /// <summary>
    /// Builds an error-severity issue; the node and condition ids are optional links back into the
    /// strategy.
    /// </summary>
    private static PreflightIssue Error(
        string code,
        string message,
        string suggestion,
        string? relatedNodeId = null,
        string? relatedConditionId = null) =>
        new(PreflightSeverity.Error, code, message, suggestion, relatedNodeId, relatedConditionId);

    /// <summary>
    /// Same shape as Error but with warning severity, for problems that should not block a run.
    /// </summary>
    private static PreflightIssue Warning(
        string code,
        string message,
        string suggestion,
        string? relatedNodeId = null,
        string? relatedConditionId = null) =>
        new(PreflightSeverity.Warning, code, message, suggestion, relatedNodeId, relatedConditionId);

    /// <summary>
    /// Classifies every risk rule for the backtest target and returns a
    /// <see cref="RiskRuleCapabilityReport"/> per entry, in input order.
    /// </summary>
    public static IReadOnlyList<RiskRuleCapabilityReport> ReportRiskRuleCapabilities(
        IReadOnlyList<RiskRuleAst> riskRules,
        BacktestRiskRuleCapabilityScope scope = BacktestRiskRuleCapabilityScope.Standard)
    {
        // ToList classifies every rule now, so the returned list is not re-evaluated each time it
        // is read.
        ArgumentNullException.ThrowIfNull(riskRules);
        return riskRules
            .Select(rule => RiskRuleCapabilityClassifier.Classify(rule, scope))
            .ToList();
    }

    /// <summary>
    /// Pairs a root condition, which may be null, with its display path; CheckConditionTree
    /// deconstructs it in its foreach.
    /// </summary>
    private readonly record struct ConditionTreeEntry(ConditionNodeAst? Condition, string Path);
}
