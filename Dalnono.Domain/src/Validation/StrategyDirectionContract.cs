/*
 * Turns a raw direction string into a `DirectionClassification` and checks that a strategy's trade
 * actions agree with it. `Validate` first normalizes the source direction and rejects missing,
 * unrecognised and long/short values. It then gathers every trade action across all signal rules,
 * requires at least one Open action, rejects mixed Long and Short sides, and finally compares the
 * remaining side with the one the direction implies. Every outcome is returned as a
 * `DirectionValidationResult`, and `ToWire` turns a classification back into its canonical text
 * for messages.
 */
using Dalnono.Domain.StrategyAst;

namespace Dalnono.Domain.Validation;

/// <summary>
/// Cross-path direction contract for strategy validation and execution.
/// Owns normalization, classification mapping, and side-vs-direction consistency.
/// </summary>
public static class StrategyDirectionContract
{
    /// <summary>
    /// Matching uses the ordinal comparer, so it is case-sensitive: only the exact camelCase and
    /// upper snake-case spellings are recognised, and "long_only" is Unsupported.
    /// </summary>
    public static readonly IReadOnlyCollection<string> LongOnlyAliases = new HashSet<string>(StringComparer.Ordinal)
    {
        "longOnly",
        "LONG_ONLY"
    };

    public static readonly IReadOnlyCollection<string> ShortOnlyAliases = new HashSet<string>(StringComparer.Ordinal)
    {
        "shortOnly",
        "SHORT_ONLY"
    };

    public static readonly IReadOnlyCollection<string> LongShortAliases = new HashSet<string>(StringComparer.Ordinal)
    {
        "longShort",
        "LONG_SHORT"
    };

    /// <summary>
    /// `IsExecutable` reads this set; LongShort is deliberately left out, so a recognised
    /// long/short direction still counts as not executable.
    /// </summary>
    public static readonly IReadOnlyCollection<DirectionClassification> ExecutableClassifications = new HashSet<DirectionClassification>
    {
        DirectionClassification.LongOnly,
        DirectionClassification.ShortOnly
    };

    /// <summary>
    /// These canonical wire strings equal the camelCase aliases above, so `ToWire` output
    /// normalizes back to the same classification.
    /// </summary>
    public const string LongOnly = "longOnly";
    public const string ShortOnly = "shortOnly";
    public const string LongShort = "longShort";

    public const DirectionClassification LongOnlyClassification = DirectionClassification.LongOnly;
    public const DirectionClassification ShortOnlyClassification = DirectionClassification.ShortOnly;
    public const DirectionClassification LongShortClassification = DirectionClassification.LongShort;

    /// <summary>
    /// Null, empty and whitespace-only input gives Missing. Otherwise surrounding whitespace is
    /// trimmed before the alias lookups, so " SHORT_ONLY " gives ShortOnly; any other text gives
    /// Unsupported.
    /// </summary>
    public static DirectionClassification Normalize(string? rawDirection)
    {
        if (string.IsNullOrWhiteSpace(rawDirection))
        {
            return DirectionClassification.Missing;
        }

        var trimmed = rawDirection.Trim();

        if (LongOnlyAliases.Contains(trimmed))
        {
            return DirectionClassification.LongOnly;
        }

        if (ShortOnlyAliases.Contains(trimmed))
        {
            return DirectionClassification.ShortOnly;
        }

        if (LongShortAliases.Contains(trimmed))
        {
            return DirectionClassification.LongShort;
        }

        return DirectionClassification.Unsupported;
    }

    public static bool IsExecutable(DirectionClassification classification) =>
        ExecutableClassifications.Contains(classification);

    /// <summary>
    /// Flattens actions in rule order, then action order within each rule. It keeps only
    /// `TradeActionAst` instances and returns a fresh list on each call.
    /// </summary>
    public static IReadOnlyList<TradeActionAst> EnumerateTradeActions(StrategyPipelineDefinition strategy)
    {
        ArgumentNullException.ThrowIfNull(strategy);

        var actions = new List<TradeActionAst>();
        foreach (var rule in strategy.Signal.Rules)
        {
            foreach (var action in rule.Actions)
            {
                if (action is TradeActionAst trade)
                {
                    actions.Add(trade);
                }
            }
        }

        return actions;
    }

    public static DirectionValidationResult Validate(StrategyPipelineDefinition strategy)
    {
        ArgumentNullException.ThrowIfNull(strategy);

        // A null `SourceAst` yields a null direction, which normalizes to Missing.
        var classification = Normalize(strategy.SourceAst?.Direction);

        switch (classification)
        {
            case DirectionClassification.Missing:
                return DirectionValidationResult.Fail(
                    "unsupported_strategy_direction",
                    "Strategy direction is missing.",
                    "Set the strategy direction to 'longOnly' or 'shortOnly' before running.",
                    classification);
            case DirectionClassification.Unsupported:
                return DirectionValidationResult.Fail(
                    "unsupported_strategy_direction",
                    $"Strategy direction '{strategy.SourceAst?.Direction}' is not supported.",
                    "Set the strategy direction to 'longOnly' or 'shortOnly' before running.",
                    classification);
            case DirectionClassification.LongShort:
                return DirectionValidationResult.Fail(
                    "unsupported_long_short_direction",
                    "Long/short strategy direction is not executable yet.",
                    "Configure separate long and short entry/exit conditions before running a long/short strategy.",
                    classification);
        }

        // Only the Open count is checked against the filtered list. The side checks below look at
        // every trade action, including non-Open ones.
        var tradeActions = EnumerateTradeActions(strategy);
        var openActions = tradeActions.Where(action => action.ActionType == TradeActionType.Open).ToList();
        if (openActions.Count == 0)
        {
            return DirectionValidationResult.Fail(
                "strategy_direction_missing_open_action",
                $"Strategy direction is '{classification.ToWire()}' but the strategy has no Open trade action.",
                "Add at least one rule with an Open trade action before running.",
                classification);
        }

        var hasLongAction = tradeActions.Any(action => action.Side == PositionSide.Long);
        var hasShortAction = tradeActions.Any(action => action.Side == PositionSide.Short);
        // Only the Long and Short sides are counted, so one Long Open plus one Short Close is
        // enough to fail here.
        if (hasLongAction && hasShortAction)
        {
            return DirectionValidationResult.Fail(
                "mixed_trade_action_sides",
                "Strategy mixes Long and Short trade actions but the direction is not longShort.",
                "Use a single side (longOnly or shortOnly) and remove the mismatched trade actions.",
                classification);
        }

        // Only ShortOnly expects Short; any other classification that reaches this point expects
        // Long.
        var expectedSide = classification == DirectionClassification.ShortOnly
            ? PositionSide.Short
            : PositionSide.Long;

        // Because the mixed case has already returned, the presence of a Long action decides the
        // side. For example, "shortOnly" with Open Long and Close Long gives actualSide Long and
        // expectedSide Short, so validation fails with the mismatch code.
        var actualSide = hasLongAction ? PositionSide.Long : PositionSide.Short;
        if (actualSide != expectedSide)
        {
            return DirectionValidationResult.Fail(
                "strategy_direction_action_mismatch",
                $"Strategy direction is '{classification.ToWire()}' but all trade actions are {actualSide}.",
                "Save the strategy again so entry and exit actions match the selected direction.",
                classification);
        }

        return DirectionValidationResult.Pass(classification);
    }

    /// <summary>
    /// Both factories carry the classification, so callers can read it whether validation passed or
    /// failed. `Pass` sets all three failure fields to null.
    /// </summary>
    public readonly record struct DirectionValidationResult(
        bool IsValid,
        string? FailureCode,
        string? FailureMessage,
        string? FailureSuggestion,
        DirectionClassification Classification)
    {
        public static DirectionValidationResult Pass(DirectionClassification classification) =>
            new(IsValid: true, FailureCode: null, FailureMessage: null, FailureSuggestion: null, classification);

        public static DirectionValidationResult Fail(
            string code,
            string message,
            string suggestion,
            DirectionClassification classification) =>
            new(IsValid: false, FailureCode: code, FailureMessage: message, FailureSuggestion: suggestion, classification);
    }
}

internal static class DirectionClassificationExtensions
{
    /// <summary>
    /// Missing, Unsupported and any other value map to an empty string. In `Validate` this is only
    /// reached after those cases have already returned.
    /// </summary>
    public static string ToWire(this DirectionClassification classification) => classification switch
    {
        DirectionClassification.LongOnly => StrategyDirectionContract.LongOnly,
        DirectionClassification.ShortOnly => StrategyDirectionContract.ShortOnly,
        DirectionClassification.LongShort => StrategyDirectionContract.LongShort,
        _ => string.Empty
    };
}
