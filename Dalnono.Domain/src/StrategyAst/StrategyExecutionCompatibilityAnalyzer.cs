/*
 * Decides whether a stored strategy document can run under a chosen evaluator and execution
 * environment, and returns a report of the issues without enforcing it. Analyze normalises the
 * evaluator mode and picks one of two paths. The legacy path runs the mapping planner and renames
 * each planner code into this analyzer's public code set. The Ast path runs its own checks over
 * direction, trade-action buckets, quantities, position sizing, state-value operands and event
 * types. Both paths append Error issues to one shared list, which RollUp reduces to a level; the
 * exception type below wraps an incompatible report for callers that enforce it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalnono.Domain.Validation;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// Stateless: every call builds its own issue list, so concurrent calls share nothing except the
/// read-only code map and constants.
/// </summary>
public static class StrategyExecutionCompatibilityAnalyzer
{
    /// <summary>
    /// Codes for the legacy custom-DSL path; the planner's own codes are translated onto this set
    /// through PlannerToAnalyzerCode.
    /// </summary>
    public const string CodeCustomDslUnsupportedDirection = "execution_mode_customdsl_unsupported_direction";
    public const string CodeCustomDslUnsupportedAction = "execution_mode_customdsl_unsupported_action";
    public const string CodeCustomDslUnsupportedCondition = "execution_mode_customdsl_unsupported_condition";
    public const string CodeCustomDslUnsupportedLogicalOperator = "execution_mode_customdsl_unsupported_logical_operator";
    public const string CodeCustomDslUnsupportedValue = "execution_mode_customdsl_unsupported_value";
    public const string CodeCustomDslUnsupportedIndicator = "execution_mode_customdsl_unsupported_indicator";
    public const string CodeCustomDslUnsupportedIndicatorOutput = "execution_mode_customdsl_unsupported_indicator_output";
    public const string CodeCustomDslUnsupportedRuleShape = "execution_mode_customdsl_unsupported_rule_shape";
    public const string CodeCustomDslMultipleOpenOrCloseRules = "execution_mode_customdsl_multiple_open_or_close_rules";

    /// <summary>
    /// Codes raised only by the Ast path, for event types the Ast evaluator does not run and for
    /// state values that the environment cannot supply.
    /// </summary>
    public const string CodeAstUnknownEventType = "execution_mode_ast_unknown_event_type";
    public const string CodeAstStateContextUnavailable = "execution_mode_ast_state_context_unavailable";

    public const string CodeAstUnsupportedIndicator = "execution_mode_ast_unsupported_indicator";
    public const string CodeAstUnsupportedRuleShape = "execution_mode_ast_unsupported_rule_shape";

    /// <summary>
    /// Quantity codes are shared: the Ast path raises them directly, and the legacy path reaches
    /// them through translated planner codes.
    /// </summary>
    public const string CodeActionQuantityNotExecutable = "execution_mode_action_quantity_not_executable";
    public const string CodeActionQuantityConflict = "execution_mode_action_quantity_conflict";

    /// <summary>
    /// Adapter codes mark strategies that would run, but with risk, sizing or operand meaning
    /// dropped, so the trades would differ from what was authored.
    /// </summary>
    public const string CodeAdapterWouldLoseRiskSemantics = "execution_mode_adapter_would_lose_risk_semantics";
    public const string CodeAdapterWouldLosePositionSizingSemantics = "execution_mode_adapter_would_lose_position_sizing_semantics";
    public const string CodeAdapterWouldLoseSemantics = "execution_mode_adapter_would_lose_semantics";

    /// <summary>
    /// Translation is many-to-one and uses ordinal matching, so keys must match the planner's codes
    /// exactly, including case. For example, missing entry, missing exit and single rule multiple
    /// actions all become CodeCustomDslUnsupportedRuleShape.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PlannerToAnalyzerCode =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["legacy_execution_unsupported_direction"] = CodeCustomDslUnsupportedDirection,
            ["legacy_execution_missing_entry"] = CodeCustomDslUnsupportedRuleShape,
            ["legacy_execution_missing_exit"] = CodeCustomDslUnsupportedRuleShape,
            ["legacy_execution_multiple_entry_rules"] = CodeCustomDslMultipleOpenOrCloseRules,
            ["legacy_execution_multiple_exit_rules"] = CodeCustomDslMultipleOpenOrCloseRules,
            ["legacy_execution_single_rule_multiple_actions"] = CodeCustomDslUnsupportedRuleShape,
            ["legacy_execution_unknown_action_shape"] = CodeCustomDslUnsupportedAction,
            ["legacy_execution_non_null_action_quantity"] = CodeActionQuantityNotExecutable,
            ["legacy_execution_conflicting_action_quantities"] = CodeActionQuantityConflict,
            ["legacy_execution_null_condition"] = CodeCustomDslUnsupportedCondition,
            ["legacy_execution_empty_condition_group"] = CodeCustomDslUnsupportedCondition,
            ["legacy_execution_unsupported_group_operator"] = CodeCustomDslUnsupportedLogicalOperator,
            ["legacy_execution_unknown_condition_node"] = CodeCustomDslUnsupportedCondition,
            ["legacy_execution_event_in_normal_rule"] = CodeCustomDslUnsupportedCondition,
            ["legacy_execution_occurrence_condition_unsupported"] = CodeCustomDslUnsupportedCondition,
            ["legacy_execution_state_value_unsupported"] = CodeCustomDslUnsupportedValue,
            ["legacy_execution_unsupported_indicator"] = CodeCustomDslUnsupportedIndicator,
            ["legacy_execution_unsupported_indicator_output"] = CodeCustomDslUnsupportedIndicatorOutput,
            ["legacy_execution_between_missing_upper"] = CodeAdapterWouldLoseSemantics,
            ["legacy_execution_near_missing_tolerance"] = CodeAdapterWouldLoseSemantics,

            // Unknown risk rule kinds map onto the dedicated adapter-risk code.
            ["legacy_execution_unknown_risk_rule_kind"] = CodeAdapterWouldLoseRiskSemantics,

            // Money-management v1 keys map onto the position-sizing code; the analyzer
            // reports every planner issue as an Error.
            ["legacy_execution_money_management_v1_position_sizing"] = CodeAdapterWouldLosePositionSizingSemantics,
        };

    /// <summary>
    /// Produces a <see cref="StrategyExecutionCompatibilityReport"/> for the supplied
    /// document and evaluator mode. Does <b>not</b> enforce the report.
    /// </summary>
    /// <param name="ast">Stored strategy document. Required.</param>
    /// <param name="evaluatorMode">Which evaluator the caller intends to run. For
    /// <see cref="StrategyEvaluatorMode.LegacyCustomDslV1"/> the analyzer routes through
    /// <see cref="LegacyStrategyExecutionMappingPlanner"/>. For
    /// <see cref="StrategyEvaluatorMode.Ast"/> the analyzer runs an Ast-native check set
    /// and does not consult the planner. Any other value is treated as
    /// <see cref="StrategyEvaluatorMode.LegacyCustomDslV1"/>.</param>
    /// <param name="environment">The target execution environment. It decides which
    /// planner issues are suppressed and whether position-sizing keys and state-value
    /// expressions are reported as errors.</param>
    public static StrategyExecutionCompatibilityReport Analyze(
        StrategyAst ast,
        StrategyEvaluatorMode evaluatorMode,
        StrategyExecutionEnvironment environment)
    {
        // The checks below read ast.Rules and other members directly, so a null document is
        // rejected here rather than failing midway.
        ArgumentNullException.ThrowIfNull(ast);
        var issues = new List<StrategyExecutionCompatibilityIssue>();
        // An enum value outside the two known modes, such as an undefined value cast to the enum,
        // falls back to LegacyCustomDslV1. The report records this normalised mode, not the value
        // that was passed in.
        var mode = evaluatorMode is StrategyEvaluatorMode.LegacyCustomDslV1 or StrategyEvaluatorMode.Ast
            ? evaluatorMode
            : StrategyEvaluatorMode.LegacyCustomDslV1;

        // No default branch is needed, because mode can only be one of these two values after
        // normalisation.
        switch (mode)
        {
            case StrategyEvaluatorMode.LegacyCustomDslV1:
                AppendPlannerIssues(ast, environment, issues);
                break;
            case StrategyEvaluatorMode.Ast:
                CheckAstPath(ast, environment, issues);
                break;
        }

        // The level is derived from the same list that is handed to the report. Every issue this
        // class adds is an Error, so any issue at all makes the report Incompatible.
        return new StrategyExecutionCompatibilityReport(RollUp(issues), issues, mode, environment);
    }

    /// <summary>
    /// Converts each planner issue one by one. The message and the related node and rule ids are
    /// carried over unchanged; only the code is replaced, and the severity is forced to Error.
    /// </summary>
    private static void AppendPlannerIssues(
        StrategyAst ast,
        StrategyExecutionEnvironment environment,
        List<StrategyExecutionCompatibilityIssue> issues)
    {
        // Only the plan's Issues are read here; the rest of the plan plays no part in
        // compatibility.
        var plan = LegacyStrategyExecutionMappingPlanner.Build(ast);
        foreach (var issue in plan.Issues)
        {
            // Suppress planner MoneyManagement v1 issues for preview/backtest
            // environments. Every other environment reports them as errors.
            if (environment is StrategyExecutionEnvironment.Preview
                or StrategyExecutionEnvironment.BacktestIsolated
                && issue.Code == "legacy_execution_money_management_v1_position_sizing")
            {
                // The pattern binds the environment test first, so this skips only the
                // money-management sizing code, and only in Preview or BacktestIsolated. That
                // matches CheckAstPositionSizing, which also lets v1 keys pass in those two
                // environments.
                continue;
            }

            // A planner code missing from the map still yields an Error, as unsupported condition.
            // For example, "legacy_execution_missing_exit" becomes the rule-shape code, while an
            // unmapped code falls back to CodeCustomDslUnsupportedCondition.
            var translatedCode = PlannerToAnalyzerCode.TryGetValue(issue.Code, out var mapped)
                ? mapped
                : CodeCustomDslUnsupportedCondition; // Defensive fallback: never silently passes.

            issues.Add(new StrategyExecutionCompatibilityIssue(
                translatedCode,
                StrategyExecutionCompatibilitySeverity.Error,
                issue.Message,
                issue.RelatedNodeId,
                issue.RelatedRuleId));
        }
    }

    /// <summary>
    /// AST-native compatibility checks. These do NOT consult
    /// <see cref="LegacyStrategyExecutionMappingPlanner"/>; they check direction, multiple
    /// actions per bucket, action quantities, position sizing, state context and event types.
    /// </summary>
    private static void CheckAstPath(
        StrategyAst ast,
        StrategyExecutionEnvironment environment,
        List<StrategyExecutionCompatibilityIssue> issues)
    {
        // The checks run in a fixed order, so issues appear in this order: direction, buckets,
        // quantities, sizing, state context, then per-rule event types.
        CheckAstDirection(ast, issues);
        CheckAstMultiActionBuckets(ast, issues);
        CheckAstQuantity(ast, issues);
        CheckAstPositionSizing(ast, environment, issues);
        CheckAstStateContext(ast, environment, issues);
        // Each rule's id falls back to its path, so messages name rules without ids as "rules[2]".
        for (var ruleIndex = 0; ruleIndex < ast.Rules.Count; ruleIndex++)
        {
            var rule = ast.Rules[ruleIndex];
            var rulePath = $"rules[{ruleIndex}]";
            var ruleId = rule.Id ?? rulePath;
            CheckAstRule(rule, rulePath, ruleId, issues);
        }
    }

    private static void CheckAstDirection(
        StrategyAst ast,
        List<StrategyExecutionCompatibilityIssue> issues)
    {
        // A pipeline definition is built around the document and its rules only so that the shared
        // direction contract can validate it. A failure gives one strategy-wide issue with no rule
        // id.
        var validation = StrategyDirectionContract.Validate(
            new StrategyPipelineDefinition
            {
                Id = ast.StrategyId,
                SourceAst = ast,
                Signal = new SignalNodeConfig { Rules = ast.Rules },
            });

        if (validation.IsValid)
        {
            return;
        }

        // The fixed fallback text is used when the validator gives no failure message, so the
        // issue is never left without a message.
        issues.Add(new StrategyExecutionCompatibilityIssue(
            CodeCustomDslUnsupportedDirection,
            StrategyExecutionCompatibilitySeverity.Error,
            validation.FailureMessage ?? "The direction is not executable in the Ast path.",
            "direction"));
    }

    /// <summary>
    /// Flags rules whose trade actions collide in one dispatch bucket. Only TradeActionAst entries
    /// are counted; any other kind of action is ignored.
    /// </summary>
    private static void CheckAstMultiActionBuckets(
        StrategyAst ast,
        List<StrategyExecutionCompatibilityIssue> issues)
    {
        for (var ruleIndex = 0; ruleIndex < ast.Rules.Count; ruleIndex++)
        {
            var rule = ast.Rules[ruleIndex];
            var ruleId = rule.Id ?? $"rules[{ruleIndex}]";

            // Bucket trade actions; any count >= 2 in a single bucket would be reduced to
            // its first action at dispatch, so it is not certified as compatible.
            var tradeActions = new List<TradeActionAst>();
            foreach (var action in rule.Actions)
            {
                if (action is TradeActionAst trade)
                {
                    tradeActions.Add(trade);
                }
            }

            // A rule with zero or one trade action cannot have a collision, so the dictionary is
            // built only when two or more exist.
            if (tradeActions.Count <= 1)
            {
                continue;
            }

            var buckets = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var trade in tradeActions)
            {
                // Open actions share a single bucket whatever their Side, while Close actions
                // split by side. For example, Open Long plus Open Short counts as Open=2 and is
                // flagged, but Close Long plus Close Short is not. Any other pairing, including a
                // Close whose side is neither Long nor Short, gets a key of the form "ActionType
                // Side".
                var bucketKey = trade.ActionType switch
                {
                    TradeActionType.Open => "Open",
                    TradeActionType.Close when trade.Side == PositionSide.Long => "Close Long",
                    TradeActionType.Close when trade.Side == PositionSide.Short => "Close Short",
                    _ => $"{trade.ActionType} {trade.Side}",
                };

                buckets[bucketKey] = buckets.TryGetValue(bucketKey, out var existing) ? existing + 1 : 1;
            }

            // Example: actions Open, Open and Close Long give buckets Open=2 and Close Long=1.
            // Only Open is a duplicate, so the summary reads "Openx2" and the message reports 3
            // actions.
            var duplicates = buckets.Where(kv => kv.Value > 1).ToArray();
            if (duplicates.Length == 0)
            {
                continue;
            }

            var dupSummary = string.Join(", ", duplicates.Select(d => $"{d.Key}x{d.Value}"));
            issues.Add(new StrategyExecutionCompatibilityIssue(
                CodeAstUnsupportedRuleShape,
                StrategyExecutionCompatibilitySeverity.Error,
                $"Rule '{ruleId}' has {tradeActions.Count} actions; the AstStrategy dispatch keeps the first action in each bucket and drops the rest ({dupSummary}).",
                $"rules[{ruleIndex}].actions",
                ruleId));
        }
    }

    /// <summary>
    /// Reports each trade action that carries a Quantity, and then adds one conflict issue per rule
    /// when those quantities disagree.
    /// </summary>
    private static void CheckAstQuantity(
        StrategyAst ast,
        List<StrategyExecutionCompatibilityIssue> issues)
    {
        for (var ruleIndex = 0; ruleIndex < ast.Rules.Count; ruleIndex++)
        {
            var rule = ast.Rules[ruleIndex];
            var ruleId = rule.Id ?? $"rules[{ruleIndex}]";

            // The action's index within rule.Actions is kept, so the reported paths point at the
            // real action even when non-trade actions sit between trade actions.
            var nonNullQuantityActions = new List<(int Index, decimal Quantity)>();
            for (var actionIndex = 0; actionIndex < rule.Actions.Count; actionIndex++)
            {
                if (rule.Actions[actionIndex] is TradeActionAst trade && trade.Quantity is { } quantity)
                {
                    nonNullQuantityActions.Add((actionIndex, quantity));
                }
            }

            foreach (var (index, quantity) in nonNullQuantityActions)
            {
                // Always error when a TradeActionAst carries Quantity, even if only one such
                // action exists in the rule: the Ast path does not read it.
                issues.Add(new StrategyExecutionCompatibilityIssue(
                    CodeActionQuantityNotExecutable,
                    StrategyExecutionCompatibilitySeverity.Error,
                    $"Action at index {index} of rule '{ruleId}' carries a non-null Quantity={quantity}; the Ast path does not read TradeActionAst.Quantity and the run will use OrderQuantity / MoneyManagement instead.",
                    $"rules[{ruleIndex}].actions[{index}]",
                    ruleId));
            }

            // The conflict check needs at least two quantities; a single one has already been
            // reported above.
            if (nonNullQuantityActions.Count < 2)
            {
                continue;
            }

            // Differing quantities within one rule are reported as a conflict.
            var first = nonNullQuantityActions[0].Quantity;
            // Decimal equality is by value, so 1.0 and 1.00 do not conflict. Example: actions[0]=1
            // and actions[2]=2 produce two not-executable issues plus one conflict with the
            // summary "actions[0]=1, actions[2]=2". Quantities 1 and 1 produce only the two
            // not-executable issues.
            if (nonNullQuantityActions.Skip(1).Any(kv => kv.Quantity != first))
            {
                var summary = string.Join(", ", nonNullQuantityActions.Select(kv => $"actions[{kv.Index}]={kv.Quantity}"));
                issues.Add(new StrategyExecutionCompatibilityIssue(
                    CodeActionQuantityConflict,
                    StrategyExecutionCompatibilitySeverity.Error,
                    $"Rule '{ruleId}' carries conflicting non-null Quantities ({summary}); no evaluator declares a priority between them.",
                    $"rules[{ruleIndex}].actions",
                    ruleId));
            }
        }
    }

    /// <summary>
    /// Reports at most one issue, which lists every matching v1 key together under the
    /// "positionSizing" node.
    /// </summary>
    private static void CheckAstPositionSizing(
        StrategyAst ast,
        StrategyExecutionEnvironment environment,
        List<StrategyExecutionCompatibilityIssue> issues)
    {
        // Preview/Backtest Isolated: honour v1 keys, no issue.
        // Every other environment reports v1 keys as an error.
        if (environment is StrategyExecutionEnvironment.Preview
            or StrategyExecutionEnvironment.BacktestIsolated)
        {
            return;
        }

        // A missing PositionSizing, a null extension bag or an empty one all mean there are no v1
        // keys to lose.
        var extension = ast.PositionSizing?.ExtensionData;
        if (extension is null || extension.Count == 0)
        {
            return;
        }

        // Only keys found in the shared v1 key set count; other extension keys pass without an
        // issue.
        var v1Keys = extension.Keys
            .Where(key => LegacyStrategyExecutionCapabilities.MoneyManagementV1Keys.Contains(key))
            .ToArray();

        if (v1Keys.Length == 0)
        {
            return;
        }

        issues.Add(new StrategyExecutionCompatibilityIssue(
            CodeAdapterWouldLosePositionSizingSemantics,
            StrategyExecutionCompatibilitySeverity.Error,
            "Canonical money-management v1 keys ("
                + string.Join(", ", v1Keys)
                + ") are not honoured by the Ast path either; live and backtest sizing use OrderQuantity / MoneyManagementConfig instead. The trade envelope will differ from the authored strategy.",
            "positionSizing"));
    }

    /// <summary>
    /// Runs only in the three listed environments, and adds one issue for each state-value operand
    /// found, so a rule that uses state in both its left and right operands yields two issues.
    /// </summary>
    private static void CheckAstStateContext(
        StrategyAst ast,
        StrategyExecutionEnvironment environment,
        List<StrategyExecutionCompatibilityIssue> issues)
    {
        // State-value expressions are flagged for Preview, BacktestIsolated and
        // HostExecutionBrowser; other environments are left unflagged.
        if (environment is not (StrategyExecutionEnvironment.Preview
            or StrategyExecutionEnvironment.BacktestIsolated
            or StrategyExecutionEnvironment.HostExecutionBrowser))
        {
            return;
        }

        // The enumeration is lazy and is walked only once, here, as each path is added to the
        // list.
        foreach (var (path, kind) in EnumerateStateValueFields(ast))
        {
            issues.Add(new StrategyExecutionCompatibilityIssue(
                CodeAstStateContextUnavailable,
                StrategyExecutionCompatibilitySeverity.Error,
                $"Environment {environment} does not provide a StrategyEvaluationState; the canonical Ast evaluator throws InvalidOperationException on the first evaluation of state field '{kind}'.",
                path));
        }
    }

    /// <summary>
    /// Yields the path and field of each StateValueAst operand, rule by rule; each rule's path
    /// starts at "rules[i]".
    /// </summary>
    private static IEnumerable<(string Path, StateFieldKind Kind)> EnumerateStateValueFields(StrategyAst ast)
    {
        for (var ruleIndex = 0; ruleIndex < ast.Rules.Count; ruleIndex++)
        {
            var rule = ast.Rules[ruleIndex];
            foreach (var hit in EnumerateStateValueFieldsInCondition(rule.Condition, $"rules[{ruleIndex}]"))
            {
                yield return hit;
            }
        }
    }

    /// <summary>
    /// A walk over the condition tree that builds paths such as "rules[0].conditions[1].left" as it
    /// goes down. Only direct operands are inspected; a state value nested deeper inside an operand
    /// expression is not found here.
    /// </summary>
    private static IEnumerable<(string Path, StateFieldKind Kind)> EnumerateStateValueFieldsInCondition(
        ConditionNodeAst? condition,
        string path)
    {
        // A rule with no condition adds nothing, and the legacy path handles null conditions on
        // its own.
        if (condition is null)
        {
            yield break;
        }

        switch (condition)
        {
            case ComparisonConditionAst comparison:
                if (comparison.Left is StateValueAst leftState)
                {
                    yield return ($"{path}.left", leftState.Field);
                }

                if (comparison.Right is StateValueAst rightState)
                {
                    yield return ($"{path}.right", rightState.Field);
                }

                // Upper is checked as well, so the upper bound of a range comparison is also
                // covered.
                if (comparison.Upper is StateValueAst upperState)
                {
                    yield return ($"{path}.upper", upperState.Field);
                }

                break;

            case CrossConditionAst cross:
                if (cross.Left is StateValueAst crossLeft)
                {
                    yield return ($"{path}.left", crossLeft.Field);
                }

                if (cross.Right is StateValueAst crossRight)
                {
                    yield return ($"{path}.right", crossRight.Field);
                }

                break;

            // Each child gets its index in the path, so two state operands in sibling conditions
            // stay distinguishable.
            case ConditionGroupAst group:
                for (var index = 0; index < group.Conditions.Count; index++)
                {
                    foreach (var hit in EnumerateStateValueFieldsInCondition(group.Conditions[index], $"{path}.conditions[{index}]"))
                    {
                        yield return hit;
                    }
                }

                break;

            // Occurrence wrappers add a ".condition" segment and then recurse into the wrapped
            // condition.
            case OccurrenceConditionAst occurrence:
                foreach (var hit in EnumerateStateValueFieldsInCondition(occurrence.Condition, $"{path}.condition"))
                {
                    yield return hit;
                }

                break;

            // Event conditions have no operands. Any condition type not listed here falls out of
            // the switch and yields nothing.
            case EventConditionAst:
                break;
        }
    }

    /// <summary>
    /// Looks only at the rule's top-level condition; an event condition nested inside a group or an
    /// occurrence is not checked here.
    /// </summary>
    private static void CheckAstRule(
        RuleAst rule,
        string rulePath,
        string ruleId,
        List<StrategyExecutionCompatibilityIssue> issues)
    {
        // The event type is matched case-insensitively, so "onceonstart" passes while any other
        // name, empty included, is flagged.
        if (rule.Condition is EventConditionAst eventCondition
            && !string.Equals(eventCondition.EventType, "OnceOnStart", StringComparison.OrdinalIgnoreCase))
        {
            issues.Add(new StrategyExecutionCompatibilityIssue(
                CodeAstUnknownEventType,
                StrategyExecutionCompatibilitySeverity.Error,
                $"Canonical Ast evaluator only executes event type 'OnceOnStart'; event type '{eventCondition.EventType}' at {rulePath} would always return false.",
                rulePath,
                ruleId));
        }
    }

    /// <summary>
    /// Reduces the list to one level, where Error outranks Warning. An empty list yields
    /// Compatible; other severity values affect neither flag.
    /// </summary>
    private static StrategyExecutionCompatibilityLevel RollUp(
        IReadOnlyList<StrategyExecutionCompatibilityIssue> issues)
    {
        var hasError = false;
        var hasWarning = false;
        foreach (var issue in issues)
        {
            switch (issue.Severity)
            {
                case StrategyExecutionCompatibilitySeverity.Error:
                    hasError = true;
                    break;
                case StrategyExecutionCompatibilitySeverity.Warning:
                    hasWarning = true;
                    break;
            }
        }

        if (hasError)
        {
            return StrategyExecutionCompatibilityLevel.Incompatible;
        }

        if (hasWarning)
        {
            return StrategyExecutionCompatibilityLevel.CompatibleWithWarnings;
        }

        return StrategyExecutionCompatibilityLevel.Compatible;
    }
}

/// <summary>
/// Exception for a report whose level is
/// <see cref="StrategyExecutionCompatibilityLevel.Incompatible"/>. Carries the full report so the
/// caller can log or surface every blocking issue rather than only the first.
/// </summary>
public sealed class StrategyExecutionCompatibilityException : Exception
{
    /// <summary>
    /// The message is built in the base constructor call, from the same report, mode and
    /// environment values that the properties expose.
    /// </summary>
    public StrategyExecutionCompatibilityException(
        StrategyExecutionCompatibilityReport report,
        StrategyEvaluatorMode evaluatorMode,
        StrategyExecutionEnvironment environment)
        : base(BuildMessage(report, evaluatorMode, environment))
    {
        // Mode and environment are stored on the exception apart from the report, so handlers can
        // read them without parsing the message.
        Report = report ?? throw new ArgumentNullException(nameof(report));
        EvaluatorMode = evaluatorMode;
        Environment = environment;
    }

    public StrategyExecutionCompatibilityReport Report { get; }

    public StrategyEvaluatorMode EvaluatorMode { get; }

    public StrategyExecutionEnvironment Environment { get; }

    private static string BuildMessage(
        StrategyExecutionCompatibilityReport report,
        StrategyEvaluatorMode evaluatorMode,
        StrategyExecutionEnvironment environment)
    {
        // Every issue is joined into the message instead of only the first. For example, two
        // issues read "[codeA] msgA; [codeB] msgB", and a report with no issues gets the fixed "no
        // specific issues reported" text.
        var issueCount = report.Issues.Count;
        var summary = issueCount == 0
            ? "no specific issues reported"
            : string.Join("; ", report.Issues.Select(i => $"[{i.Code}] {i.Message}"));

        // The level is read from the report itself and is not checked against Incompatible, so
        // whatever level the report holds is shown as is.
        return $"Strategy execution is incompatible with "
             + $"evaluator={evaluatorMode}, "
             + $"environment={environment}, "
             + $"level={report.Level}. "
             + $"Issues: {summary}";
    }
}
