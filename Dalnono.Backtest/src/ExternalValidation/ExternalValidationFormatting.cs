/*
 * Formats decimals and timestamps as text that does not depend on the current culture.
 */
using System.Globalization;

namespace Dalnono.Backtest.ExternalValidation;

internal static class ExternalValidationFormatting
{
    /// <summary>
    /// Keeps up to ten decimal places and drops trailing zeros, so 1.50m becomes "1.5".
    /// </summary>
    public static string Decimal(decimal value) => value.ToString("0.##########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts to UTC first, so the round-trip "O" output always carries a +00:00 offset.
    /// </summary>
    public static string Time(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
}
