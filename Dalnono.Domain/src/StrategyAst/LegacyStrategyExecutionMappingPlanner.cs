using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Validation;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// The <see cref="LegacyStrategyExecutionMappingPlanner.Build"/> entry point:
/// turns a finalized <see cref="StrategyAst"/> into a typed
/// <see cref="LegacyStrategyExecutionMappingResult"/> carrying the legacy
/// <see cref="LegacyStrategyExecutionPlan"/> plus every rejected-AST issue
/// surfaced through <see cref="LegacyStrategyExecutionCapabilities"/>.
///
/// <para>
/// Reading only the CustomDsl JSON fields would lose many risk and
/// position-protection parameters, and money-management fields such as
/// stopLossPercent / fixedStakePercent would never reach the legacy plan.
/// The AST is not only for display: it must be shown to be executable by
/// the backtest, be turned into expressions, or be explicitly declared
/// unsupported, so <c>CustomStrategy</c> never degrades silently.
/// </para>
/// </summary>
public static class LegacyStrategyExecutionMappingPlanner
{
    /// <summary>
    /// Projects a finalized <see cref="StrategyAst"/> into the legacy execution plan
    /// consumed by the native <c>IStrategy&lt;CandleEpochData&gt;</c> strategies
    /// (AlwaysBuyOnce / FiveMinMomentum / CustomStrategy), surfacing every
    /// unsupported element as a typed issue.
    /// </summary>
    /// <param name="ast">The pipeline's source AST. Must pass the structural validator
    /// (<see cref="StrategyAstStructuralValidator"/>) and the support catalog
    /// (<see cref="StrategyAstSupportCatalog"/>) before this call is sensible.</param>
    /// <param name="moneyManagementResolvedExternally">When <see langword="true"/> the
    /// caller has already filled the flat <c>stopLossPercent</c> /
    /// <c>accountCurrencyRiskPercent</c> / <c>reverseOnOppositeSignal</c> keys.
    /// When <see langword="false"/> the planner reports the presence of
    /// money-management v1 AST keys (<c>fixedPercent</c> /
    /// <c>volatilityTarget</c> / <c>drawdownRiskGradient</c>) as
    /// <see cref="LegacyStrategyExecutionCapabilities.MoneyManagementV1Keys"/>.</param>
    public static LegacyStrategyExecutionMappingResult Build(
        StrategyAst ast,
        bool moneyManagementResolvedExternally = false)
    {
        ArgumentNullException.ThrowIfNull(ast);

        var issues = new List<LegacyStrategyExecutionMappingIssue>();

        // -------------------------------------------------------------
        // Compact paths first — these templates encode their own
        // semantics into the planner; the generic walker would refuse
        // them because they make ad-hoc indicator shapes the walker
        // does not understand.
        // -------------------------------------------------------------
        if (TryMatchFiveMinMomentum(ast, issues, out var fiveMinPlan))
        {
            // The template match runs before direction resolution, so FiveMinMomentum is accepted
            // even when the direction is blank or "both", and its plan carries "both" as the
            // direction. Risk-rule issues added by the template path fail the mapping.
            return issues.Count > 0 ? Failure(issues) : Success(fiveMinPlan!, issues);
        }

        var direction = ResolveDirection(ast, issues);
        if (direction is null)
        {
            // A null direction always comes with an issue already added by ResolveDirection, so
            // this failure result is never empty.
            return Failure(issues);
        }

        var normalizedDirection = direction!;

        // -------------------------------------------------------------
        // Recognise the AlwaysBuyOnce template exactly. The shape is:
        // a single rule containing an OnceOnStart event condition
        // that fires a single Open/Long trade action. Anything else
        // (e.g. a real OnceOnStart event next to other rules) goes
        // through the generic path and the OnceOnStart leaf is then
        // rejected by the walker because the condition tree would
        // contain an EventConditionAst.
        // -------------------------------------------------------------
        if (TryMatchAlwaysBuyOnce(ast, issues, out var alwaysBuyPlan))
        {
            // Unknown risk rule kinds or a time stop without thresholds, added while the template
            // builds its position protection, fail the mapping.
            return issues.Count > 0 ? Failure(issues) : Success(alwaysBuyPlan!, issues);
        }

        // -------------------------------------------------------------
        // Generic CustomDsl path: pick one entry rule and one exit
        // rule by direction, then walk every condition tree under
        // both rules and convert leaves to the legacy IndicatorService
        // operand shape.
        // -------------------------------------------------------------
        var entrySelected = TrySelectEntryExitRules(
            ast,
            normalizedDirection,
            issues,
            out var entryRule,
            out var entryIndex,
            out var exitRule,
            out var exitIndex);

        // Both builders call DetectUnknownRiskRuleKinds, so each unmapped risk rule is reported
        // twice. BuildPositionProtection is skipped by the second scan only when BuildRiskProfile
        // returned early on an empty list.
        var riskProfile = BuildRiskProfile(ast.RiskRules, issues);
        var positionProtection = BuildPositionProtection(ast.RiskRules, issues);

        // -------------------------------------------------------------
        // Money management: prefer the externally-resolved result (the
        // service already filled stop-loss / risk fields). When that is
        // not the case, the planner reports the presence of money
        // management v1 AST keys so the caller can decide whether to
        // continue or fail.
        // -------------------------------------------------------------
        if (!moneyManagementResolvedExternally) HasMoneyManagementV1Keys(ast, issues);

        // -------------------------------------------------------------
        // Decision: any issue recorded during the walk above makes
        // the AST unfit for the legacy path. We collect ALL issues
        // before failing so the UI can offer the user a complete list
        // of fixes; a strategy that is still unsupported is refused,
        // not backtested.
        // -------------------------------------------------------------
        if (issues.Count > 0 || !entrySelected)
        {
            return Failure(issues);
        }

        // Selection succeeded, so at least one of entryRule and exitRule is set. The other may be
        // null and then maps to an empty list.
        var mappedEntryConditions = entryRule is not null
            ? FlattenConditions(entryRule.Condition)
            : Array.Empty<IReadOnlyDictionary<string, object>>();
        var mappedExitConditions = exitRule is not null
            ? FlattenConditions(exitRule.Condition)
            : Array.Empty<IReadOnlyDictionary<string, object>>();

        return Success(new LegacyStrategyExecutionPlan
        {
            TemplateId = "CustomDsl",
            NormalizedDirection = normalizedDirection,
            EntryRule = entryRule,
            EntryRuleIndex = entryIndex,
            ExitRule = exitRule,
            ExitRuleIndex = exitIndex,
            RiskProfile = riskProfile,
            PositionProtection = positionProtection,
            MappedEntryConditions = mappedEntryConditions,
            MappedExitConditions = mappedExitConditions,
        }, issues);
    }


    private static string? ResolveDirection(
        StrategyAst ast,
        List<LegacyStrategyExecutionMappingIssue> issues)
    {
        var inputDirection = ast.Direction;
        if (string.IsNullOrWhiteSpace(inputDirection))
        {
            // Legacy AST may omit direction (CustomDsl semantics treat a
            // direction of both or unset as longOnly).
            // We do NOT silently default — the caller decides whether
            // an absent direction is acceptable for the particular
            // template / execution path.
            // Try to infer direction from the rule structure instead:
            // only Open/Long actions → longOnly, only Open/Short → shortOnly.
            inputDirection = InferDirectionFromRules(ast);
            // Inference succeeds only when every trade action in every rule is on one side. A
            // mixed or empty rule set falls through to the contract validator.
            if (inputDirection is not null)
            {
                return inputDirection;
            }
        }

        // This pipeline exists only to run the direction contract. It carries the AST rules but no
        // other nodes.
        var pipeline = new StrategyPipelineDefinition
        {
            Id = ast.StrategyId,
            SourceAst = ast,
            Signal = new SignalNodeConfig { Rules = ast.Rules },
        };
        var result = StrategyDirectionContract.Validate(pipeline);
        if (result.IsValid)
        {
            // A valid classification other than LongOnly or ShortOnly yields null with no issue
            // added. Build then returns a failure with an empty issue list.
            return result.Classification switch
            {
                DirectionClassification.LongOnly => "longOnly",
                DirectionClassification.ShortOnly => "shortOnly",
                _ => null,
            };
        }

        // The validator may have failed because the AST disagrees with the
        // top-level direction (e.g. direction says longOnly but every rule
        // sells). In that case the rule structure is authoritative and we
        // try to infer the executable direction from it.
        if (string.Equals(inputDirection, "longOnly", StringComparison.OrdinalIgnoreCase)
            || string.Equals(inputDirection, "shortOnly", StringComparison.OrdinalIgnoreCase))
        {
            var inferred = InferDirectionFromRules(ast);
            // The declared direction is accepted only when the rule sides agree with it. The
            // declared casing is kept, so "LONGONLY" can be returned unchanged.
            if (inferred is not null && string.Equals(inferred, inputDirection, StringComparison.OrdinalIgnoreCase))
            {
                return inputDirection;
            }
        }

        // The validator's own message is preferred, so the text depends on why
        // StrategyDirectionContract failed.
        issues.Add(new LegacyStrategyExecutionMappingIssue(
            "legacy_execution_unsupported_direction",
            result.FailureMessage ?? "The direction is not executable by the legacy CustomDsl path.",
            "direction"));
        return null;
    }

    private static string? InferDirectionFromRules(StrategyAst ast)
    {
        var hasLongSignal = false;
        var hasShortSignal = false;
        foreach (var rule in ast.Rules)
        {
            foreach (var action in rule.Actions.OfType<TradeActionAst>())
            {
                // Non-trade actions and sides other than Long and Short are ignored here. A rule
                // set with no trade actions infers null.
                if (action.Side == PositionSide.Long)
                    hasLongSignal = true;
                else if (action.Side == PositionSide.Short)
                    hasShortSignal = true;
            }
        }

        if (hasLongSignal && !hasShortSignal)
            return "longOnly";
        if (hasShortSignal && !hasLongSignal)
            return "shortOnly";
        return null;
    }

    // -------------------------------------------------------------
    // AlwaysBuyOnce recognition: a single rule whose
    // condition is an EventConditionAst with EventType
    // "OnceOnStart" and whose actions are a single Open/Long
    // TradeActionAst. Anything else falls through to the
    // generic CustomDsl walker (which will reject the
    // EventConditionAst on its own when used inline).
    // -------------------------------------------------------------
    private static bool TryMatchAlwaysBuyOnce(
        StrategyAst ast,
        List<LegacyStrategyExecutionMappingIssue> issues,
        out LegacyStrategyExecutionPlan? plan)
    {
        plan = null;
        // The template requires exactly one rule. Any second rule, even an unrelated one, sends
        // the AST to the generic walker, which then rejects the event condition.
        if (ast.Rules.Count != 1)
        {
            return false;
        }

        var rule = ast.Rules[0];
        var condition = rule.Condition;
        if (condition is not EventConditionAst evt
            || !string.Equals(evt.EventType, "OnceOnStart", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Non-trade actions are filtered out before counting, so a rule with one trade action plus
        // other action types still matches.
        var actions = rule.Actions.OfType<TradeActionAst>().ToList();
        if (actions.Count != 1)
        {
            return false;
        }

        var action = actions[0];
        // The Open/Long check is what makes the plan's fixed "longOnly" direction correct. A short
        // OnceOnStart never reaches this template.
        if (action.ActionType != TradeActionType.Open || action.Side != PositionSide.Long)
        {
            return false;
        }

        plan = new LegacyStrategyExecutionPlan
        {
            TemplateId = "AlwaysBuyOnce",
            NormalizedDirection = "longOnly",
            EntryRule = rule,
            EntryRuleIndex = 0,
            ExitRule = null,
            ExitRuleIndex = -1,
            RiskProfile = BuildRiskProfile(ast.RiskRules, new List<LegacyStrategyExecutionMappingIssue>()),
            PositionProtection = BuildPositionProtection(ast.RiskRules, issues),
        };
        return true;
    }

    // -------------------------------------------------------------
    // Generic rule rule selection + condition normalisation
    // -------------------------------------------------------------
    private static bool TrySelectEntryExitRules(
        StrategyAst ast,
        string direction,
        List<LegacyStrategyExecutionMappingIssue> issues,
        out RuleAst? entryRule,
        out int entryRuleIndex,
        out RuleAst? exitRule,
        out int exitRuleIndex)
    {
        entryRule = null;
        entryRuleIndex = -1;
        exitRule = null;
        exitRuleIndex = -1;

        // Direction must already be either longOnly or shortOnly —
        // both allows the caller to defer to this exact path too.
        var isLong = string.Equals(direction, "longOnly", StringComparison.OrdinalIgnoreCase);
        var isShort = string.Equals(direction, "shortOnly", StringComparison.OrdinalIgnoreCase);
        // This guard still matters because FiveMinMomentum can carry "both" and ResolveDirection
        // may return input casing, though only the two exact values reach here.
        if (!isLong && !isShort)
        {
            issues.Add(new LegacyStrategyExecutionMappingIssue(
                "legacy_execution_unsupported_direction",
                $"Direction '{direction}' is not supported by the legacy path.",
                "direction"));
            return false;
        }

        // Action side semantics: for a longOnly strategy, the entry
        // (Open) side is Long and the natural exit (Close) side is
        // matched on Side=Long. There is only one entry rule that
        // supports a given (direction) anyway because the DSL accepts
        // any rule shape, so the planner uses the FIRST rule it sees
        // with the matching Open/Close side. Real templates carry one
        // entry/exit per rule so this is unambiguous; multi-entry-rule
        // DSLs go through this path and only the first matching pair
        // is selected (the SupportStatusCatalog already verified the
        // direction does not conflict).
        var entryCandidates = new List<(int Index, RuleAst Rule)>();
        var exitCandidates = new List<(int Index, RuleAst Rule)>();

        for (var i = 0; i < ast.Rules.Count; i++)
        {
            var rule = ast.Rules[i];
            // Every rule is shape-checked, including rules that belong to neither the entry nor
            // the exit candidates. One malformed rule anywhere stops selection at the first
            // failure, so later rules add no issues.
            if (!CheckRuleShape(rule, $"rules[{i}]", rule.Id ?? $"rules[{i}]", issues))
            {
                return false;
            }

            foreach (var action in rule.Actions.OfType<TradeActionAst>())
            {
                // A rule on the opposite side is neither an entry nor an exit and is skipped
                // silently. On a longOnly AST, an Open/Short rule adds no issue here.
                if (action.ActionType == TradeActionType.Open && SideMatches(action.Side, isLong))
                {
                    entryCandidates.Add((i, rule));
                }
                else if (action.ActionType == TradeActionType.Close && SideMatches(action.Side, isLong))
                {
                    exitCandidates.Add((i, rule));
                }
            }
        }

        // Whatever is still unsupported is refused, not backtested: every
        // legacy-only gap is a plan-level rejection.
        if (entryCandidates.Count == 0 && exitCandidates.Count == 0)
        {
            issues.Add(new LegacyStrategyExecutionMappingIssue(
                "legacy_execution_missing_entry",
                $"Strategy direction is '{direction}' but no Open or Close action was found in the rule set.",
                "rules"));
            return false;
        }

        // More than one candidate is always rejected, even when the rules are identical. This
        // enforces the one-entry, one-exit rule that the legacy plan can hold.
        if (entryCandidates.Count > 1)
        {
            var labels = string.Join(", ", entryCandidates.Select(c => c.Rule.Id ?? $"rules[{c.Index}]"));
            issues.Add(new LegacyStrategyExecutionMappingIssue(
                "legacy_execution_multiple_entry_rules",
                $"Strategy has {entryCandidates.Count} Open rules on the {direction} side ({labels}); the legacy adapter keeps only one and drops the rest.",
                "rules"));
            return false;
        }

        if (exitCandidates.Count > 1)
        {
            var labels = string.Join(", ", exitCandidates.Select(c => c.Rule.Id ?? $"rules[{c.Index}]"));
            issues.Add(new LegacyStrategyExecutionMappingIssue(
                "legacy_execution_multiple_exit_rules",
                $"Strategy has {exitCandidates.Count} Close rules on the {direction} side ({labels}); the legacy adapter keeps only one and drops the rest.",
                "rules"));
            return false;
        }

        // default gives Index 0 and a null Rule. The null check later is what keeps an absent rule
        // from being read as rules[0].
        var entry = entryCandidates.Count > 0 ? entryCandidates[0] : default;
        var exit = exitCandidates.Count > 0 ? exitCandidates[0] : default;

        entryRule = entry.Rule;
        entryRuleIndex = entry.Index;
        exitRule = exit.Rule;
        exitRuleIndex = exit.Index;

        if (entryRule is not null)
        {
            // Condition trees are walked only for the selected rules, so an unsupported node in an
            // ignored opposite-side rule is never reported.
            if (!WalkConditionTree(entryRule.Condition, $"rules[{entryRuleIndex}]", entryRule.Id ?? $"rules[{entryRuleIndex}]", issues))
            {
                return false;
            }
        }

        if (exitRule is not null)
        {
            if (!WalkConditionTree(exitRule.Condition, $"rules[{exitRuleIndex}]", exitRule.Id ?? $"rules[{exitRuleIndex}]", issues))
            {
                return false;
            }
        }

        return true;
    }

    private static bool SideMatches(PositionSide side, bool isLong)
    {
        // Only Long and Short can match. Any other side value matches neither direction.
        return (isLong && side == PositionSide.Long)
            || (!isLong && side == PositionSide.Short);
    }

    // -------------------------------------------------------------
    // Rule shape: actions count + Quantity preservation
    // -------------------------------------------------------------
    private static bool CheckRuleShape(
        RuleAst rule,
        string rulePath,
        string ruleId,
        List<LegacyStrategyExecutionMappingIssue> issues)
    {
        // 1. Zero actions: the rule is structurally invalid.
        if (rule.Actions.Count == 0)
        {
            issues.Add(new LegacyStrategyExecutionMappingIssue(
                "legacy_execution_unknown_action_shape",
                $"Rule '{ruleId}' has no trade action.",
                rulePath,
                ruleId));
            return false;
        }

        // 2. Multiple actions: the legacy path collapses a rule to a
        //    single (direction, condition) pair. AddActionFromRule
        //    additionally hardcodes OrderQuantity for Open actions, so
        //    even the leftmost action is ignored when a Quantity is
        //    set. Either way, we treat >1 actions as an unsupported
        //    rule shape and surface it as a mapping issue.
        if (rule.Actions.Count > 1)
        {
            // This issue does not return early, so the per-action checks below still report
            // Quantity and shape problems on the same rule.
            issues.Add(new LegacyStrategyExecutionMappingIssue(
                "legacy_execution_single_rule_multiple_actions",
                $"Rule '{ruleId}' has {rule.Actions.Count} actions; the legacy path does not read rule.Actions and collapses the rule to a single (direction, condition) pair.",
                rulePath + ".actions",
                ruleId));
        }

        // 3. Per-action check: validate ActionType/Side against the enum domain,
        //    and preserve any non-null Quantity instead of silently dropping it.
        var quantityCandidates = new List<(int Index, decimal Value)>();
        for (var i = 0; i < rule.Actions.Count; i++)
        {
            if (rule.Actions[i] is not TradeActionAst action)
            {
                issues.Add(new LegacyStrategyExecutionMappingIssue(
                    "legacy_execution_unknown_action_shape",
                    $"Action at index {i} of rule '{ruleId}' is not a TradeActionAst.",
                    $"{rulePath}.actions[{i}]",
                    ruleId));
                continue;
            }

            if (action.ActionType is not (TradeActionType.Open or TradeActionType.Close)
                || action.Side is not (PositionSide.Long or PositionSide.Short))
            {
                issues.Add(new LegacyStrategyExecutionMappingIssue(
                    "legacy_execution_unknown_action_shape",
                    $"Action at index {i} of rule '{ruleId}' has an unknown ActionType / Side combination.",
                    $"{rulePath}.actions[{i}]",
                    ruleId));
            }

            // A Quantity of zero still counts, because only null is skipped.
            if (action.Quantity is { } q)
            {
                quantityCandidates.Add((i, q));
            }
        }

        // 4. Quantity preservation: any single action with a non-null
        //    Quantity is silently dropped by the current adapter (the
        //    OpenLong path overrides OrderQuantity from MoneyManagement
        //    or falls back to a hardcoded default). Surface this as a
        //    mapping issue so the caller decides: either honour the
        //    request via money management or fail backtest.
        if (quantityCandidates.Count > 0)
        {
            foreach (var (idx, qty) in quantityCandidates)
            {
                issues.Add(new LegacyStrategyExecutionMappingIssue(
                    "legacy_execution_non_null_action_quantity",
                    $"Action at index {idx} of rule '{ruleId}' carries a non-null Quantity={qty}; the legacy path does not read TradeActionAst.Quantity and the run will use OrderQuantity / MoneyManagement instead.",
                    $"{rulePath}.actions[{idx}]",
                    ruleId));
            }

            // Conflict check: non-null Quantities on the same rule must agree.
            // We cannot pick one over the other because no evaluator
            // declares a priority between them.
            if (quantityCandidates.Skip(1).Any(t => t.Value != quantityCandidates[0].Value))
            {
                var labels = string.Join(", ", quantityCandidates.Select(t => $"actions[{t.Index}]={t.Value}"));
                issues.Add(new LegacyStrategyExecutionMappingIssue(
                    "legacy_execution_conflicting_action_quantities",
                    $"Rule '{ruleId}' carries conflicting non-null Quantities ({labels}); no evaluator declares a priority between them.",
                    rulePath + ".actions",
                    ruleId));
            }
        }

        // The result recomputes the failure conditions and does not use the issue count. A single
        // action carrying a Quantity returns true while its issue is still recorded. Build then
        // fails on issues.Count.
        return !rule.Actions.OfType<TradeActionAst>().Any(t =>
            t.ActionType is not (TradeActionType.Open or TradeActionType.Close)
            || t.Side is not (PositionSide.Long or PositionSide.Short))
            && rule.Actions.Count <= 1
            && quantityCandidates.Count < 2;
    }

    // -------------------------------------------------------------
    // WalkConditionTree + WalkValue — one recursive validator for the
    // full ConditionNodeAst / ComparisonConditionAst / ValueNodeAst
    // surface. Each node type either:
    //   * maps to a known capability set,
    //   * or has a corresponding issue and halts (caller stops walking).
    // -------------------------------------------------------------
    private static bool WalkConditionTree(
        ConditionNodeAst? condition,
        string path,
        string ruleId,
        List<LegacyStrategyExecutionMappingIssue> issues)
    {
        if (condition is null)
        {
            issues.Add(new LegacyStrategyExecutionMappingIssue(
                "legacy_execution_null_condition",
                $"Rule '{ruleId}' has no condition expression; the legacy FlattenConditions path rejects a null condition.",
                path,
                ruleId));
            return false;
        }

        switch (condition)
        {
            case ComparisonConditionAst comparison:
            {
                if (!LegacyStrategyExecutionCapabilities.SupportedComparisonOperators.Contains(comparison.Operator))
                {
                    issues.Add(new LegacyStrategyExecutionMappingIssue(
                        "legacy_execution_unknown_condition_node",
                        $"Comparison operator '{comparison.Operator}' at {path} is not supported by the legacy path.",
                        path,
                        ruleId));
                    return false;
                }

                // Between requires Right as lower bound + Upper as upper bound.
                // Upper may be null on Between-without-Upper which the runtime
                // silently treats as a single-value check; only complete
                // condition expressions are accepted.
                if (comparison.Operator == ComparisonOperator.Between && comparison.Upper is null)
                {
                    issues.Add(new LegacyStrategyExecutionMappingIssue(
                        "legacy_execution_between_missing_upper",
                        $"Between comparison at {path} is missing the Upper bound; the legacy path drops the missing bound and the run becomes a single-value check.",
                        path,
                        ruleId));
                    return false;
                }

                if (comparison.Operator == ComparisonOperator.Near && comparison.Tolerance is null)
                {
                    issues.Add(new LegacyStrategyExecutionMappingIssue(
                        "legacy_execution_near_missing_tolerance",
                        $"Near comparison at {path} is missing the Tolerance; the legacy path needs an explicit Tolerance to forward.",
                        path,
                        ruleId));
                    return false;
                }

                // A zero Tolerance is allowed. Only a negative value is rejected, and it reuses
                // the missing-tolerance issue code.
                if (comparison.Operator == ComparisonOperator.Near && comparison.Tolerance is { } tol && tol < 0m)
                {
                    issues.Add(new LegacyStrategyExecutionMappingIssue(
                        "legacy_execution_near_missing_tolerance",
                        $"Near comparison at {path} has a negative Tolerance={tol}; the legacy path requires Tolerance >= 0.",
                        path,
                        ruleId));
                    return false;
                }

                // MapComparison requires Left to be a price field or an indicator, so a literal
                // Left is rejected here instead of flattening to an empty condition list.
                if (comparison.Left is LiteralValueAst)
                {
                    issues.Add(new LegacyStrategyExecutionMappingIssue(
                        "legacy_execution_unknown_condition_node",
                        $"Comparison at {path} has a literal left operand; the legacy path needs a price field or an indicator on the left.",
                        $"{path}.left",
                        ruleId));
                    return false;
                }

                if (!WalkValue(comparison.Left, $"{path}.left", ruleId, issues)) return false;
                if (!WalkValue(comparison.Right, $"{path}.right", ruleId, issues)) return false;
                if (comparison.Upper is not null && !WalkValue(comparison.Upper, $"{path}.upper", ruleId, issues)) return false;
                return true;
            }

            case CrossConditionAst cross:
                // CrossDirection.GoldenCross / DeathCross — both
                // produce a boolean signal over the crossing point.
                if (!LegacyStrategyExecutionCapabilities.SupportedCrossDirections.Contains(cross.Direction))
                {
                    issues.Add(new LegacyStrategyExecutionMappingIssue(
                        "legacy_execution_unknown_condition_node",
                        $"Cross direction '{cross.Direction}' at {path} is not supported by the legacy path.",
                        path,
                        ruleId));
                    return false;
                }

                if (!WalkValue(cross.Left, $"{path}.left", ruleId, issues)) return false;
                if (!WalkValue(cross.Right, $"{path}.right", ruleId, issues)) return false;
                return true;

            case ConditionGroupAst group:
            {
                if (group.Conditions.Count == 0)
                {
                    issues.Add(new LegacyStrategyExecutionMappingIssue(
                        "legacy_execution_empty_condition_group",
                        $"Group at {path} is empty; no condition can be evaluated.",
                        path,
                        ruleId));
                    return false;
                }

                // Only And groups flatten into the legacy list, so the walker must refuse Or
                // groups or the flattened list would be empty.
                if (group.Operator != ConditionGroupOperator.And)
                {
                    // The legacy FlattenConditions path silently drops every
                    // condition outside an And-group. Any Or/Not group routed
                    // through this branch would otherwise compile into an
                    // empty Entry-condition list and False out without a
                    // diagnostic. Surface as a typed issue.
                    issues.Add(new LegacyStrategyExecutionMappingIssue(
                        "legacy_execution_unsupported_group_operator",
                        $"Group operator '{group.Operator}' at {path} is not supported; the legacy FlattenConditions path only accepts And.",
                        path,
                        ruleId));
                    return false;
                }

                for (var i = 0; i < group.Conditions.Count; i++)
                {
                    // The walk stops at the first failing child, so later children in the same
                    // group go unreported.
                    if (!WalkConditionTree(group.Conditions[i], $"{path}.conditions[{i}]", ruleId, issues))
                    {
                        return false;
                    }
                }
                return true;
            }

            case EventConditionAst:
                // EventConditionAst is only valid as the dedicated
                // AlwaysBuyOnce template. When it shows up inline the
                // generic walker rejects it so a "real event" cannot
                // slip through and trigger OnceOnStart-only behaviour
                // on a non-AlwaysBuyOnce-shaped pipeline.
                issues.Add(new LegacyStrategyExecutionMappingIssue(
                    "legacy_execution_event_in_normal_rule",
                    $"EventConditionAst at {path} is only legal as the dedicated AlwaysBuyOnce template; a normal rule carrying an event would be dropped by the legacy FlattenConditions path.",
                    path,
                    ruleId));
                return false;

            case OccurrenceConditionAst:
                issues.Add(new LegacyStrategyExecutionMappingIssue(
                    "legacy_execution_occurrence_condition_unsupported",
                    $"OccurrenceConditionAst at {path} is not supported by the legacy path.",
                    path,
                    ruleId));
                return false;

            default:
                issues.Add(new LegacyStrategyExecutionMappingIssue(
                    "legacy_execution_unknown_condition_node",
                    $"Unknown condition node '{condition.GetType().Name}' at {path}.",
                    path,
                    ruleId));
                return false;
        }
    }

    /// <summary>
    /// Validates a single value node. Currently:
    ///   * LiteralValueAst passes — Value is decimal.
    ///   * PriceFieldAst passes — applied as a synthetic Price indicator in
    ///     <see cref="MapIndicator"/>.
    ///   * IndicatorValueAst is checked against
    ///     <see cref="LegacyStrategyExecutionCapabilities.SupportedIndicators"/>.
    /// </summary>
    private static bool WalkValue(
        ValueNodeAst? value,
        string path,
        string ruleId,
        List<LegacyStrategyExecutionMappingIssue> issues)
    {
        if (value is null)
        {
            issues.Add(new LegacyStrategyExecutionMappingIssue(
                "legacy_execution_unknown_condition_node",
                $"Value at {path} is null.",
                path,
                ruleId));
            return false;
        }

        switch (value)
        {
            // Literal and price-field values carry no capability gate, so any price field is
            // accepted as it stands.
            case LiteralValueAst:
                return true;

            case PriceFieldAst:
                return true;

            case IndicatorValueAst indicator:
                // Output is not checked against SupportedOutputs here, so any Output string
                // reaches MapIndicator.
                if (!LegacyStrategyExecutionCapabilities.SupportedIndicators.Contains(indicator.Indicator))
                {
                    issues.Add(new LegacyStrategyExecutionMappingIssue(
                        "legacy_execution_unsupported_indicator",
                        $"Indicator '{indicator.Indicator}' at {path} is not supported by the legacy path; the resolver returns null and the comparison silently evaluates to false.",
                        path,
                        ruleId));
                    return false;
                }

                return true;

            case StateValueAst:
                // StateValueAst is the BinaryAstClass.State variant —
                // a runtime state value rather than an indicator. The
                // legacy adapter has no operand kind for those, so
                // surface as unsupported rather than letting the
                // CustomOperandKind enum coerce it to something else.
                issues.Add(new LegacyStrategyExecutionMappingIssue(
                    "legacy_execution_state_value_unsupported",
                    $"StateValueAst at {path} is not supported by the legacy path; CustomOperandKind has no entry for runtime state fields.",
                    path,
                    ruleId));
                return false;

            default:
                issues.Add(new LegacyStrategyExecutionMappingIssue(
                    "legacy_execution_unknown_condition_node",
                    $"Value at {path} has an unsupported variant '{value.GetType().Name}'.",
                    path,
                    ruleId));
                return false;
        }
    }

    /// <summary>
    /// Walks a normalised condition tree and produces the flat
    /// And-list of leaves the IndicatorService expects under
    /// options["MappedEntryConditions"] / ["MappedExitConditions"].
    /// Returns <see cref="Array.Empty{T}"/> when the tree contains
    /// a leaf the legacy path cannot carry, so the caller can treat
    /// "no list" as the same as "no condition".
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<string, object>> FlattenConditions(
        ConditionNodeAst? condition)
    {
        if (condition is null)
        {
            return Array.Empty<IReadOnlyDictionary<string, object>>();
        }

        switch (condition)
        {
            case ConditionGroupAst { Operator: ConditionGroupOperator.And } group:
            {
                var list = new List<IReadOnlyDictionary<string, object>>();
                foreach (var cond in group.Conditions)
                {
                    var children = FlattenConditions(cond);
                    // One unmappable child drops the whole group, including children that mapped.
                    // An And of two leaves with one bad leaf yields an empty list, not one entry.
                    if (children.Count == 0)
                    {
                        // A child that could not be mapped collapses the
                        // whole tree to "no list": the legacy adapter
                        // then behaves the same as if no condition had
                        // been supplied (resulting in a pre-empty list
                        // and an immediate False, instead of a silent
                        // wrong direction).
                        return Array.Empty<IReadOnlyDictionary<string, object>>();
                    }
                    list.AddRange(children);
                }
                return list;
            }

            case ConditionGroupAst:
                // Or / Not group surface is not legacy-capable. The
                // procedure caller has already verified capabilities
                // through WalkConditionTree, so this only triggers
                // for a defensive double-call (same group walked
                // twice).
                return Array.Empty<IReadOnlyDictionary<string, object>>();

            case ComparisonConditionAst comparison:
            {
                var mapped = MapComparison(comparison);
                return mapped is null
                    ? Array.Empty<IReadOnlyDictionary<string, object>>()
                    : new[] { mapped };
            }

            case CrossConditionAst cross:
            {
                var mapped = MapCross(cross);
                return mapped is null
                    ? Array.Empty<IReadOnlyDictionary<string, object>>()
                    : new[] { mapped };
            }

            default:
                return Array.Empty<IReadOnlyDictionary<string, object>>();
        }
    }

    private static IReadOnlyDictionary<string, object>? MapComparison(ComparisonConditionAst comparison)
    {
        var left = MapIndicator(comparison.Left);
        var right = MapOperand(comparison.Right);
        if (left is null || right is null)
        {
            return null;
        }

        // The operator table mirrors SupportedComparisonOperators. An operator in the capability
        // set but missing here would pass the walk and then flatten to nothing.
        if (!ComparisonOperatorToLegacy.TryGetValue(comparison.Operator, out var op))
        {
            return null;
        }

        var mapped = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["left"] = left,
            ["op"] = op,
            ["right"] = right,
        };

        // Between: emit the upper bound. We are guaranteed by
        // WalkConditionTree that exactly one Upper is present
        // whenever Operator is Between.
        if (comparison.Operator == ComparisonOperator.Between && comparison.Upper is not null)
        {
            var upper = MapOperand(comparison.Upper);
            if (upper is null)
            {
                return null;
            }
            mapped["upper"] = upper;
        }

        // Near: emit Tolerance. Null is rejected earlier; this
        // assertion just documents intent.
        if (comparison.Operator == ComparisonOperator.Near)
        {
            // Without a Tolerance the fallback would be 0.5, but the walker rejects a null
            // Tolerance before flattening is reached.
            mapped["tolerance"] = comparison.Tolerance ?? 0.5m;
        }

        return mapped;
    }

    private static IReadOnlyDictionary<string, object>? MapCross(CrossConditionAst cross)
    {
        var left = MapIndicator(cross.Left);
        var right = MapOperand(cross.Right);
        if (left is null || right is null)
        {
            return null;
        }

        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["left"] = left,
            ["op"] = cross.Direction == CrossDirection.DeathCross ? "CrossUnder" : "CrossOver",
            ["right"] = right,
        };
    }

    private static IReadOnlyDictionary<string, object>? MapOperand(ValueNodeAst? value)
    {
        switch (value)
        {
            case LiteralValueAst literal:
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["kind"] = "Value",
                    ["value"] = literal.Value,
                };

            case PriceFieldAst or IndicatorValueAst:
            {
                var indicator = MapIndicator(value);
                return indicator is null
                    ? null
                    : new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["kind"] = "Indicator",
                            ["indicator"] = indicator,
                        };
            }

            default:
                return null;
        }
    }

    private static IReadOnlyDictionary<string, object>? MapIndicator(ValueNodeAst? value)
    {
        if (value is PriceFieldAst pf)
        {
            // A price-field leaf is carried as a synthetic one-bar Price indicator.
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["type"] = "Price",
                ["params"] = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["period"] = 1,
                    ["source"] = pf.Field.ToString(),
                },
            };
        }

        if (value is not IndicatorValueAst indicator)
        {
            return null;
        }

        // This table mirrors SupportedIndicators. A kind added to one but not the other passes the
        // walk and then flattens to nothing.
        if (!IndicatorKindToLegacyType.TryGetValue(indicator.Indicator, out var legacyType))
        {
            return null;
        }

        var paramsDict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["period"] = indicator.Period,
        };
        if (indicator.FastPeriod is > 0)
        {
            paramsDict["fastPeriod"] = indicator.FastPeriod.Value;
        }
        if (indicator.SlowPeriod is > 0)
        {
            paramsDict["slowPeriod"] = indicator.SlowPeriod.Value;
        }
        if (indicator.SignalPeriod is > 0)
        {
            paramsDict["signalPeriod"] = indicator.SignalPeriod.Value;
        }
        if (indicator.StdDev is > 0)
        {
            paramsDict["stdDev"] = indicator.StdDev.Value;
        }
        if (indicator.KPeriod is > 0)
        {
            paramsDict["kPeriod"] = indicator.KPeriod.Value;
        }
        if (indicator.DPeriod is > 0)
        {
            paramsDict["dPeriod"] = indicator.DPeriod.Value;
        }
        if (indicator.Slowing is > 0)
        {
            paramsDict["slowing"] = indicator.Slowing.Value;
        }
        if (!string.IsNullOrWhiteSpace(indicator.Output))
        {
            paramsDict["output"] = indicator.Output;
        }
        if (indicator.SarAcceleration is > 0)
        {
            paramsDict["sarAcceleration"] = indicator.SarAcceleration.Value;
        }
        if (indicator.SarAccelerationStep is > 0)
        {
            paramsDict["sarAccelerationStep"] = indicator.SarAccelerationStep.Value;
        }
        if (indicator.SarAccelerationMax is > 0)
        {
            paramsDict["sarAccelerationMax"] = indicator.SarAccelerationMax.Value;
        }

        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["type"] = legacyType,
            ["params"] = paramsDict,
        };
    }

    /// <summary>
    /// FiveMinMomentum is a compact template: it encodes an EMA
    /// crossover (entry) and RSI threshold checks (exit) into
    /// a fixed shape. The AST produced by
    /// <c>FiveMinMomentumStrategyAstAdapter</c> is highly structured —
    /// the entry carries a Cross on an EMA + EMA pair and the exits
    /// carry RSI comparisons against a literal — and the legacy IndicatorService
    /// already implements the underlying math, so we treat the AST as
    /// a config envelope rather than as an arbitrary condition expression.
    ///
    /// Returns true iff the AST matches the FiveMinMomentum
    /// adapter output (an Open/Long and an Open/Short rule, each an
    /// And-group carrying an EMA cross on Close, plus a Close/Long and a
    /// Close/Short rule, each an Or-group). Any deviation falls back to
    /// the generic CustomDsl path which will then surface
    /// the appropriate issue.
    /// </summary>
    private static bool TryMatchFiveMinMomentum(
        StrategyAst ast,
        List<LegacyStrategyExecutionMappingIssue> issues,
        out LegacyStrategyExecutionPlan? plan)
    {
        plan = null;

        // Locate the four canonical rules by their (side, action)
        // signature. The adapter is the single producer of this
        // shape so this match is effectively a sanity check on
        // the AST round-trip (DTO → AST), but it still
        // verifies that the underlying condition shape is what
        // the legacy IndicatorService expects.
        var entryLong = ast.Rules.FirstOrDefault(r => r.Actions.OfType<TradeActionAst>().Any(
            a => a.ActionType == TradeActionType.Open && a.Side == PositionSide.Long));
        var entryShort = ast.Rules.FirstOrDefault(r => r.Actions.OfType<TradeActionAst>().Any(
            a => a.ActionType == TradeActionType.Open && a.Side == PositionSide.Short));
        var exitLong = ast.Rules.FirstOrDefault(r => r.Actions.OfType<TradeActionAst>().Any(
            a => a.ActionType == TradeActionType.Close && a.Side == PositionSide.Long));
        var exitShort = ast.Rules.FirstOrDefault(r => r.Actions.OfType<TradeActionAst>().Any(
            a => a.ActionType == TradeActionType.Close && a.Side == PositionSide.Short));

        // FirstOrDefault takes the first matching rule, so extra rules of the same signature are
        // ignored, and one rule could fill more than one slot. The issues list is never written on
        // this path.
        if (entryLong is null || entryShort is null || exitLong is null || exitShort is null)
        {
            return false;
        }

        // FiveMinMomentum entry: an And-group carrying a cross condition.
        // Short entry is the same shape, inverted. If either side's
        // condition tree is not an And-group, bail to the generic
        // CustomDsl path.
        if (entryLong.Condition is not ConditionGroupAst longGroup
            || longGroup.Operator != ConditionGroupOperator.And)
        {
            return false;
        }
        if (entryShort.Condition is not ConditionGroupAst shortGroup
            || shortGroup.Operator != ConditionGroupOperator.And)
        {
            return false;
        }

        var longCross = longGroup.Conditions.OfType<CrossConditionAst>().FirstOrDefault();
        var shortCross = shortGroup.Conditions.OfType<CrossConditionAst>().FirstOrDefault();
        // Only the first cross in each entry group is inspected. Further crosses or other leaves
        // are ignored by the template and are not carried into the plan.
        if (longCross?.Left is not IndicatorValueAst fastInd || longCross.Right is not IndicatorValueAst slowInd)
        {
            return false;
        }

        if (shortCross?.Left is not IndicatorValueAst fastInd2 || shortCross.Right is not IndicatorValueAst slowInd2)
        {
            return false;
        }

        // Both directions must use EMA on Close — the only case
        // the legacy FiveMinMomentum strategy supports.
        if (fastInd.Indicator != IndicatorKind.ExponentialMovingAverage
            || fastInd2.Indicator != IndicatorKind.ExponentialMovingAverage
            || slowInd.Indicator != IndicatorKind.ExponentialMovingAverage
            || slowInd2.Indicator != IndicatorKind.ExponentialMovingAverage
            || fastInd.SourceField != PriceFieldKind.Close
            || fastInd2.SourceField != PriceFieldKind.Close
            || slowInd.SourceField != PriceFieldKind.Close
            || slowInd2.SourceField != PriceFieldKind.Close)
        {
            return false;
        }

        // Exit shape: an Or-group of comparison conditions on RSI.
        if (exitLong.Condition is not ConditionGroupAst exitLongGroup
            || exitLongGroup.Operator != ConditionGroupOperator.Or)
        {
            return false;
        }
        if (exitShort.Condition is not ConditionGroupAst exitShortGroup
            || exitShortGroup.Operator != ConditionGroupOperator.Or)
        {
            return false;
        }

        var exitConfig = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["fastPeriod"] = fastInd.Period,
            ["slowPeriod"] = slowInd.Period,
            ["direction"] = string.IsNullOrWhiteSpace(ast.Direction) ? "both" : ast.Direction!,
        };

        // RSI entry thresholds: pull them out of the entry And-groups
        // when present. The RSI period is only taken from the long
        // side because the legacy strategy reads both directions
        // from the same parameter.
        var longRsiCross = longGroup.Conditions.OfType<ComparisonConditionAst>()
            .FirstOrDefault(c => c.Left is IndicatorValueAst i && i.Indicator == IndicatorKind.RelativeStrengthIndex);
        if (longRsiCross?.Left is IndicatorValueAst longRsi)
        {
            exitConfig["rsiPeriod"] = longRsi.Period;
            // A non-literal threshold falls back to 50, so a comparison against another indicator
            // is silently turned into a fixed threshold.
            exitConfig["longRsiThreshold"] = (longRsiCross.Right as LiteralValueAst)?.Value ?? 50m;
        }

        var shortRsiCross = shortGroup.Conditions.OfType<ComparisonConditionAst>()
            .FirstOrDefault(c => c.Left is IndicatorValueAst i && i.Indicator == IndicatorKind.RelativeStrengthIndex);
        if (shortRsiCross?.Left is IndicatorValueAst shortRsi)
        {
            // The short RSI period is ignored. Only its threshold is read, because the long-side
            // period is shared by both directions.
            exitConfig["shortRsiThreshold"] = (shortRsiCross.Right as LiteralValueAst)?.Value ?? 50m;
        }

        // Exit thresholds: scan the direct children of the Or-exit groups.
        var exitLongRsi = exitLongGroup.Conditions
            .OfType<ComparisonConditionAst>()
            .FirstOrDefault(c => c.Left is IndicatorValueAst i
                && i.Indicator == IndicatorKind.RelativeStrengthIndex
                && c.Operator == ComparisonOperator.LessThan);
        // Only LessThan exits on the long side and GreaterThan exits on the short side are read.
        // Other exit leaves in the Or groups are accepted but not carried over, and the keys are
        // left absent.
        if (exitLongRsi?.Right is LiteralValueAst exitLit)
        {
            exitConfig["exitRsiOversold"] = exitLit.Value;
        }

        var exitShortRsi = exitShortGroup.Conditions
            .OfType<ComparisonConditionAst>()
            .FirstOrDefault(c => c.Left is IndicatorValueAst i
                && i.Indicator == IndicatorKind.RelativeStrengthIndex
                && c.Operator == ComparisonOperator.GreaterThan);
        if (exitShortRsi?.Right is LiteralValueAst exitShortLit)
        {
            exitConfig["exitRsiOverbought"] = exitShortLit.Value;
        }

        // This repeats the direction rule used for exitConfig above, so the config and the plan
        // always agree.
        var direction = string.IsNullOrWhiteSpace(ast.Direction) ? "both" : ast.Direction!;

        plan = new LegacyStrategyExecutionPlan
        {
            TemplateId = "FiveMinMomentum",
            NormalizedDirection = direction,
            EntryRule = null,
            EntryRuleIndex = -1,
            ExitRule = null,
            ExitRuleIndex = -1,
            RiskProfile = BuildRiskProfile(ast.RiskRules, new List<LegacyStrategyExecutionMappingIssue>()),
            PositionProtection = BuildPositionProtection(ast.RiskRules, issues),
            MappedEntryConditions = Array.Empty<IReadOnlyDictionary<string, object>>(),
            MappedExitConditions = Array.Empty<IReadOnlyDictionary<string, object>>(),
            FiveMinMomentumConfig = exitConfig,
        };
        return true;
    }

    // -------------------------------------------------------------
    // Risk profile / position protection mapping, reporting unknown rules
    // -------------------------------------------------------------
    private static RiskProfile? BuildRiskProfile(
        IReadOnlyList<RiskRuleAst> riskRules,
        List<LegacyStrategyExecutionMappingIssue> issues)
    {
        if (riskRules.Count == 0)
        {
            return null;
        }

        DetectUnknownRiskRuleKinds(riskRules, issues);

        // When a rule type repeats, the last enabled rule wins. With no enabled rule,
        // LastOrDefault gives 0, which the check below treats as unset.
        var maxOpenPositions = riskRules
            .OfType<MaxOpenPositionsRiskRuleAst>()
            .Where(rule => rule.Enabled)
            .Select(rule => rule.MaxOpenPositions)
            .LastOrDefault();
        var maxDailyLossPercent = riskRules
            .OfType<DailyLossLimitRiskRuleAst>()
            .Where(rule => rule.Enabled)
            .Select(rule => rule.MaxDailyLossPercent)
            .LastOrDefault();
        var maxDrawdownPercent = riskRules
            .OfType<MaxDrawdownRiskRuleAst>()
            .Where(rule => rule.Enabled)
            .Select(rule => rule.MaxDrawdownPercent)
            .LastOrDefault();
        var consecutiveLossPause = riskRules
            .OfType<ConsecutiveLossPauseRiskRuleAst>()
            .Where(rule => rule.Enabled)
            .LastOrDefault();

        // A profile is built only when at least one limit is positive or a pause rule is enabled.
        // Unset limits then take fallback values of 3 positions, 5% daily loss and 15% drawdown.
        if (maxOpenPositions <= 0
            && maxDailyLossPercent <= 0m
            && maxDrawdownPercent <= 0m
            && consecutiveLossPause == null)
        {
            return null;
        }

        // The last argument is fixed at zero. It is not taken from any AST rule.
        return new RiskProfile(
            "custom",
            null,
            maxOpenPositions > 0 ? maxOpenPositions : 3,
            maxDailyLossPercent > 0m ? maxDailyLossPercent : 5m,
            maxDrawdownPercent > 0m ? maxDrawdownPercent : 15m,
            consecutiveLossPause?.MaxConsecutiveLosses,
            consecutiveLossPause?.PauseMinutes,
            0m)
            .Normalize();
    }

    private static PositionProtectionSettings? BuildPositionProtection(
        IReadOnlyList<RiskRuleAst> riskRules,
        List<LegacyStrategyExecutionMappingIssue> issues)
    {
        if (riskRules.Count == 0)
        {
            return null;
        }

        DetectUnknownRiskRuleKinds(riskRules, issues);

        var stopLoss = riskRules.OfType<StopLossRiskRuleAst>().LastOrDefault(rule => rule.Enabled);
        var movingAverageStopLoss = riskRules.OfType<MovingAverageStopLossRiskRuleAst>().LastOrDefault(rule => rule.Enabled);
        var takeProfit = riskRules.OfType<TakeProfitRiskRuleAst>().LastOrDefault(rule => rule.Enabled);
        var riskRewardTakeProfit = riskRules.OfType<RiskRewardTakeProfitRiskRuleAst>().LastOrDefault(rule => rule.Enabled);
        var trailingStop = riskRules.OfType<TrailingStopRiskRuleAst>().LastOrDefault(rule => rule.Enabled);
        var timeStop = riskRules.OfType<TimeStopRiskRuleAst>().LastOrDefault(rule => rule.Enabled);

        // Time-stop without any thresholds is a no-op rule; surface
        // it as a mapping issue early so the caller sees the gap
        // (the DSL accepts the shape but the legacy path needs at least
        // one threshold to honour the request).
        if (timeStop is not null && !(timeStop.MaxHoldingMinutes > 0) && !(timeStop.MaxHoldingBars > 0))
        {
            issues.Add(new LegacyStrategyExecutionMappingIssue(
                "invalid_time_stop_configuration",
                "持仓超时退出至少需要设置持仓分钟数或持仓 K 线数。",
                RelatedRuleId: "riskRules"));
            return null;
        }

        if (stopLoss is null && movingAverageStopLoss is null && takeProfit is null
            && riskRewardTakeProfit is null && trailingStop is null && timeStop is null)
        {
            return null;
        }

        var useStopLoss = stopLoss is not null;
        var stopLossPercent = stopLoss?.StopLossPercent ?? 0m;
        var useAtrStopLoss = false;
        // ATR stop loss is never enabled from the AST, so the ATR period of 14 and multiplier of 2
        // are placeholders passed only to fill the constructor.
        var atrPeriod = 14;
        var atrMultiplier = 2m;
        var atrMultiplierCoinSpecified = false;
        var useTakeProfit = takeProfit is not null;
        var takeProfitPercent = takeProfit?.TakeProfitPercent ?? 0m;
        var useMaxHoldingMinutes = timeStop is not null
            && timeStop.MaxHoldingMinutes > 0;
        // When only bars are set, maxHoldingMinutes stays 0 and its flag is false. For example,
        // MaxHoldingBars=10 gives minutes 0 and bars 10.
        var maxHoldingMinutes = useMaxHoldingMinutes ? timeStop!.MaxHoldingMinutes!.Value : 0;
        var useMaxHoldingBars = timeStop is not null
            && timeStop.MaxHoldingBars > 0;
        var maxHoldingBars = useMaxHoldingBars ? (int?)timeStop!.MaxHoldingBars!.Value : null;

        return new PositionProtectionSettings(
            useStopLoss,
            stopLossPercent,
            useAtrStopLoss,
            atrPeriod,
            atrMultiplier,
            atrMultiplierCoinSpecified,
            null,
            useTakeProfit,
            takeProfitPercent,
            useMaxHoldingMinutes,
            maxHoldingMinutes,
            trailingStop is not null,
            EffectiveTrailingDrawdownPercent(trailingStop),
            trailingStop?.ActivationProfitPercent ?? 0m,
            EffectiveTrailingDrawdownPercent(trailingStop),
            false,
            0m,
            movingAverageStopLoss is not null,
            movingAverageStopLoss?.Period ?? 20,
            movingAverageStopLoss?.ConfirmationBars ?? 1,
            movingAverageStopLoss?.BufferPercent ?? 0.5m,
            riskRewardTakeProfit is not null,
            riskRewardTakeProfit?.RiskRewardRatio ?? 2m,
            maxHoldingBars).Normalize();
    }

    private static decimal EffectiveTrailingDrawdownPercent(TrailingStopRiskRuleAst? trailing)
    {
        if (trailing is null)
        {
            return 0m;
        }

        // DrawdownPercent wins when it is positive. For example, DrawdownPercent 0 with
        // TrailingStopPercent 3 yields 3.
        return trailing.DrawdownPercent > 0m
            ? trailing.DrawdownPercent
            : trailing.TrailingStopPercent;
    }

    private static void DetectUnknownRiskRuleKinds(
        IReadOnlyList<RiskRuleAst> riskRules,
        List<LegacyStrategyExecutionMappingIssue> issues)
    {
        for (var i = 0; i < riskRules.Count; i++)
        {
            var rule = riskRules[i];
            // The match is on the exact runtime type name. A subclass of a supported rule has a
            // different name and is reported, even though OfType in the builders would still read
            // it.
            var typeName = rule.GetType().Name;
            if (!LegacyStrategyExecutionCapabilities.SupportedRiskRuleTypeNames.Contains(typeName))
            {
                issues.Add(new LegacyStrategyExecutionMappingIssue(
                    "legacy_execution_unknown_risk_rule_kind",
                    $"Risk rule '{typeName}' at riskRules[{i}] is not mapped by the legacy adapter; the OfType<T>() filter would silently drop it and the run's risk envelope would change.",
                    RelatedRuleId: $"riskRules[{i}]"));
            }
        }
    }

    // -------------------------------------------------------------
    // Money management: report unknown PositionSizing extension keys
    // (fixedPercent / volatilityTarget / drawdownRiskGradient). The
    // legacy adapter does not read these.
    // -------------------------------------------------------------
    private static bool HasMoneyManagementV1Keys(
        StrategyAst ast,
        List<LegacyStrategyExecutionMappingIssue> issues)
    {
        var extensions = ast.PositionSizing?.ExtensionData;
        if (extensions is null || extensions.Count == 0)
        {
            return false;
        }

        var found = extensions.Keys
            .Where(key => LegacyStrategyExecutionCapabilities.MoneyManagementV1Keys.Contains(key))
            .ToArray();
        if (found.Length == 0)
        {
            return false;
        }

        issues.Add(new LegacyStrategyExecutionMappingIssue(
            "legacy_execution_money_management_v1_position_sizing",
            $"PositionSizing carries money-management v1 keys ({string.Join(", ", found)}); the legacy adapter does not read these and the run will fall back to a fixed-quantity order.",
            "positionSizing"));
        // Build ignores this return value. Only the issue added above affects the result.
        return true;
    }

    // -------------------------------------------------------------
    // Mapping tables — operator + indicator name conversion
    // -------------------------------------------------------------
    private static readonly IReadOnlyDictionary<ComparisonOperator, string> ComparisonOperatorToLegacy =
        new Dictionary<ComparisonOperator, string>
        {
            [ComparisonOperator.GreaterThanOrEqual] = "GreaterThanOrEqual",
            [ComparisonOperator.LessThan] = "LessThan",
            [ComparisonOperator.LessThanOrEqual] = "LessThanOrEqual",
            [ComparisonOperator.Equal] = "Equal",
            [ComparisonOperator.NotEqual] = "NotEqual",
            [ComparisonOperator.Between] = "Between",
            [ComparisonOperator.Near] = "Near",
            [ComparisonOperator.GreaterThan] = "GreaterThan",
        };

    private static readonly IReadOnlyDictionary<IndicatorKind, string> IndicatorKindToLegacyType =
        new Dictionary<IndicatorKind, string>
        {
            [IndicatorKind.ExponentialMovingAverage] = "EMA",
            [IndicatorKind.RelativeStrengthIndex] = "RSI",
            [IndicatorKind.Macd] = "MACD",
            [IndicatorKind.AverageTrueRange] = "ATR",
            [IndicatorKind.AverageTrueRangePercent] = "ATRPercent",
            [IndicatorKind.AverageDirectionalIndex] = "ADX",
            [IndicatorKind.BollingerBands] = "BOLL",
            [IndicatorKind.Kdj] = "KDJ",
            [IndicatorKind.Volume] = "Volume",
            [IndicatorKind.VolumeMovingAverage] = "VolumeMA",
            [IndicatorKind.VolumeRatio] = "VolumeRatio",
            [IndicatorKind.Highest] = "Highest",
            [IndicatorKind.Lowest] = "Lowest",
            [IndicatorKind.Change] = "Change",
            [IndicatorKind.Return] = "Return",
            [IndicatorKind.Supertrend] = "Supertrend",
            [IndicatorKind.ParabolicSar] = "ParabolicSar",
            [IndicatorKind.WeightedMovingAverage] = "WMA",
            [IndicatorKind.CommodityChannelIndex] = "CCI",
            [IndicatorKind.OnBalanceVolume] = "OBV",
            [IndicatorKind.MoneyFlowIndex] = "MFI",
            [IndicatorKind.WilliamsR] = "WilliamsR",
            [IndicatorKind.Ichimoku] = "Ichimoku",
            [IndicatorKind.StochRsi] = "StochRsi",
            [IndicatorKind.Kama] = "KAMA",
            [IndicatorKind.Vwap] = "VWAP",
            [IndicatorKind.MovingAverage] = "MA",
        };

    // -------------------------------------------------------------
    // Plan builders
    // -------------------------------------------------------------
    private static LegacyStrategyExecutionMappingResult Success(
        LegacyStrategyExecutionPlan plan,
        IReadOnlyList<LegacyStrategyExecutionMappingIssue> issues)
    {
        return new LegacyStrategyExecutionMappingResult
        {
            CanMap = true,
            Plan = plan,
            Issues = issues,
        };
    }

    private static LegacyStrategyExecutionMappingResult Failure(
        IReadOnlyList<LegacyStrategyExecutionMappingIssue> issues)
    {
        return new LegacyStrategyExecutionMappingResult
        {
            CanMap = false,
            Plan = null,
            Issues = issues,
        };
    }
}
