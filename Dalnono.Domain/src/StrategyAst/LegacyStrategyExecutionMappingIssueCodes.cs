/*
 * Issue code strings, one constant for each problem found while mapping a strategy to legacy
 * execution. The constants are grouped by what is being mapped: rule direction and shape, actions,
 * condition trees, operands, operator parameters, and risk and position sizing. Every value uses
 * the legacy_execution_ prefix in snake case. A constant name does not always match its string, so
 * EventConditionInNormalRule holds legacy_execution_event_in_normal_rule.
 */
namespace Dalnono.Domain.StrategyAst;

public static class LegacyStrategyExecutionMappingIssueCodes
{
    // Rule direction and single-entry/exit shape
    public const string UnsupportedDirection = "legacy_execution_unsupported_direction";
    public const string MissingEntry = "legacy_execution_missing_entry";
    public const string MissingExit = "legacy_execution_missing_exit";
    public const string MultipleEntryRules = "legacy_execution_multiple_entry_rules";
    public const string MultipleExitRules = "legacy_execution_multiple_exit_rules";
    public const string SingleRuleMultipleActions = "legacy_execution_single_rule_multiple_actions";

    // Action mapping
    public const string UnknownActionShape = "legacy_execution_unknown_action_shape";
    public const string NonNullActionQuantity = "legacy_execution_non_null_action_quantity";
    public const string ConflictingActionQuantities = "legacy_execution_conflicting_action_quantities";
    public const string NullCondition = "legacy_execution_null_condition";

    // Condition tree mapping
    public const string EmptyConditionGroup = "legacy_execution_empty_condition_group";
    public const string UnsupportedGroupOperator = "legacy_execution_unsupported_group_operator";
    public const string UnknownConditionNode = "legacy_execution_unknown_condition_node";
    public const string EventConditionInNormalRule = "legacy_execution_event_in_normal_rule";
    public const string OccurrenceConditionUnsupported = "legacy_execution_occurrence_condition_unsupported";
    public const string StateValueUnsupported = "legacy_execution_state_value_unsupported";

    // Operand mapping
    public const string UnsupportedIndicator = "legacy_execution_unsupported_indicator";
    public const string UnsupportedIndicatorOutput = "legacy_execution_unsupported_indicator_output";

    // Operator parameter mapping
    public const string BetweenMissingUpper = "legacy_execution_between_missing_upper";
    /// <summary>
    /// Raised when a Near comparison has no tolerance.
    /// </summary>
    public const string NearMissingTolerance = "legacy_execution_near_missing_tolerance";

    // Risk and position sizing mapping
    public const string UnknownRiskRuleKind = "legacy_execution_unknown_risk_rule_kind";
    public const string MoneyManagementV1PositionSizing = "legacy_execution_money_management_v1_position_sizing";
}
