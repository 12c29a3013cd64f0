/*
 * Decides whether an indicator value satisfies a comparison against a threshold, with decimal and
 * double overloads that apply the same operator rules. A missing input never throws; it makes the
 * comparison false, and in the double overload so does NaN or infinity. Equal and NotEqual use the
 * fixed Epsilon tolerance, Between accepts its two bounds in either order, and Near needs a
 * non-negative tolerance. EvaluateCross compares two consecutive samples of a value against a
 * moving target to detect a crossing.
 */
namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// Evaluates AST comparison operators for indicator thresholds and range-aware indicators.
/// </summary>
public static class ComparisonOperatorEvaluator
{
    /// <summary>
    /// Absolute tolerance for Equal and NotEqual, also cast to double in the double overload; for
    /// example 1.000000005 against 1 differs by 0.000000005, which is within Epsilon, so Equal is
    /// true.
    /// </summary>
    public const decimal Epsilon = 0.00000001m;

    public static bool Evaluate(
        ComparisonOperator @operator,
        decimal? currentValue,
        decimal? targetValue,
        decimal? upperValue = null,
        decimal? tolerance = null)
    {
        // A null operand makes every operator false, NotEqual included, so "not equal" is not the
        // negation of "equal" when data is missing.
        if (currentValue is null || targetValue is null)
        {
            return false;
        }

        // Unrecognised enum values fall through to false.
        return @operator switch
        {
            ComparisonOperator.GreaterThan => currentValue > targetValue,
            ComparisonOperator.GreaterThanOrEqual => currentValue >= targetValue,
            ComparisonOperator.LessThan => currentValue < targetValue,
            ComparisonOperator.LessThanOrEqual => currentValue <= targetValue,
            ComparisonOperator.Equal => Math.Abs(currentValue.Value - targetValue.Value) <= Epsilon,
            ComparisonOperator.NotEqual => Math.Abs(currentValue.Value - targetValue.Value) > Epsilon,
            ComparisonOperator.Between => EvaluateBetween(currentValue.Value, targetValue.Value, upperValue),
            ComparisonOperator.Near => EvaluateNear(currentValue.Value, targetValue.Value, tolerance),
            _ => false,
        };
    }

    public static bool Evaluate(
        ComparisonOperator @operator,
        double? currentValue,
        double? targetValue,
        double? upperValue = null,
        double? tolerance = null)
    {
        // Null, NaN and infinity are all rejected up front.
        if (!IsFinite(currentValue) || !IsFinite(targetValue))
        {
            return false;
        }

        // Between and Near are checked inline here because their extra operand must also be
        // present and finite; a negative tolerance makes Near false.
        return @operator switch
        {
            ComparisonOperator.GreaterThan => currentValue > targetValue,
            ComparisonOperator.GreaterThanOrEqual => currentValue >= targetValue,
            ComparisonOperator.LessThan => currentValue < targetValue,
            ComparisonOperator.LessThanOrEqual => currentValue <= targetValue,
            ComparisonOperator.Equal => Math.Abs(currentValue.Value - targetValue.Value) <= (double)Epsilon,
            ComparisonOperator.NotEqual => Math.Abs(currentValue.Value - targetValue.Value) > (double)Epsilon,
            ComparisonOperator.Between => upperValue is { } finiteUpper && IsFinite(upperValue) && EvaluateBetween(currentValue.Value, targetValue.Value, finiteUpper),
            ComparisonOperator.Near => tolerance is { } finiteTolerance && IsFinite(tolerance) && finiteTolerance >= 0 && Math.Abs(currentValue.Value - targetValue.Value) <= finiteTolerance,
            _ => false,
        };
    }

    public static bool EvaluateCross(
        CrossDirection direction,
        decimal? previousValue,
        decimal? currentValue,
        decimal? previousTargetValue,
        decimal? currentTargetValue)
    {
        if (previousValue is null || currentValue is null || previousTargetValue is null || currentTargetValue is null)
        {
            return false;
        }

        // DeathCross needs the value at or above the target before and strictly below it now;
        // every other direction is treated as an upward cross. Example: previous 10 vs 10, current
        // 9 vs 9.5 gives a death cross.
        return direction == CrossDirection.DeathCross
            ? previousValue >= previousTargetValue && currentValue < currentTargetValue
            : previousValue <= previousTargetValue && currentValue > currentTargetValue;
    }

    /// <summary>
    /// Without an upper bound the range is undefined, so Between is false.
    /// </summary>
    private static bool EvaluateBetween(decimal value, decimal minValue, decimal? maxValue)
    {
        if (maxValue is null)
        {
            return false;
        }

        // Bounds are ordered first and both ends are inclusive: min 5 and max 2 give the range 2
        // to 5, so 3 passes.
        var allowedMinimum = Math.Min(minValue, maxValue.Value);
        var allowedMaximum = Math.Max(minValue, maxValue.Value);
        return value >= allowedMinimum && value <= allowedMaximum;
    }

    private static bool EvaluateNear(decimal value, decimal targetValue, decimal? tolerance)
    {
        // A zero tolerance still matches an exact hit.
        if (tolerance is null || tolerance.Value < 0)
        {
            return false;
        }

        return Math.Abs(value - targetValue) <= tolerance.Value;
    }

    private static bool EvaluateBetween(double value, double minValue, double maxValue)
    {
        var allowedMinimum = Math.Min(minValue, maxValue);
        var allowedMaximum = Math.Max(minValue, maxValue);
        return value >= allowedMinimum && value <= allowedMaximum;
    }

    private static bool IsFinite(double? value)
    {
        return value is { } finiteValue && !double.IsNaN(finiteValue) && !double.IsInfinity(finiteValue);
    }
}
