/*
 * Provides decimal-precision math helpers: Sqrt refines a double-based first guess by Newton
 * iteration, StandardDeviation passes Variance into Sqrt, and Pow raises a value to a non-negative
 * integer power by repeated squaring.
 */
namespace Dalnono.Domain.Trading;

public static class DecimalMath
{
    private const int SqrtMaxIterations = 50;
    private static readonly decimal SqrtTolerance = 1e-28m;

    public static decimal Sqrt(decimal value)
    {
        // Negative input yields 0 instead of throwing.
        if (value < 0m) return 0m;
        if (value == 0m) return 0m;

        // Seeding from the double root starts the guess near the answer, so only a few Newton
        // steps are needed.
        decimal guess = (decimal)Math.Sqrt((double)value);
        if (guess <= 0m) guess = value / 2m;

        for (int i = 0; i < SqrtMaxIterations; i++)
        {
            decimal next = (guess + value / guess) / 2m;
            if (Math.Abs(next - guess) < SqrtTolerance)
                return next;
            guess = next;
        }

        return guess;
    }

    public static decimal Variance(IReadOnlyList<decimal> values)
    {
        if (values.Count == 0) return 0m;

        decimal mean = values.Average();
        decimal sumSquaredDiff = 0m;
        for (int i = 0; i < values.Count; i++)
        {
            decimal diff = values[i] - mean;
            sumSquaredDiff += diff * diff;
        }

        // Divides by Count, giving population variance; for {1, 3}: mean 2, squared diffs 1 + 1,
        // result 1.
        return sumSquaredDiff / values.Count;
    }

    public static decimal StandardDeviation(IReadOnlyList<decimal> values)
    {
        return Sqrt(Variance(values));
    }

    public static decimal Pow(decimal baseValue, int exponent)
    {
        // Negative exponents yield 0, not a reciprocal.
        if (exponent < 0) return 0m;
        if (exponent == 0) return 1m;

        decimal result = 1m;
        decimal factor = baseValue;
        int exp = exponent;

        while (exp > 0)
        {
            // Exponent 5 (binary 101) multiplies in b and b^4, giving b^5.
            if ((exp & 1) == 1)
                result *= factor;
            exp >>= 1;
            // Skipping the square after the last bit avoids an unused product that could overflow
            // decimal.
            if (exp > 0)
                factor *= factor;
        }

        return result;
    }
}
