/*
 * Holds one sizing outcome: an error code and message on failure, or a base quantity and USDT
 * notional on success, with a display unit in both cases.
 */
namespace Dalnono.Domain.Trading;

/// <summary>
/// Result of pre-launch order sizing validation.
/// </summary>
public readonly record struct OrderSizingValidation(
    bool IsValid,
    string? ErrorCode,
    string? ErrorMessage,
    decimal? ResolvedBaseQuantity,
    decimal? ExpectedNotionalUsdt,
    string? DisplayUnit
)
{
    /// <summary>
    /// Quantity and notional stay null here.
    /// </summary>
    public static OrderSizingValidation Invalid(string code, string message, string? displayUnit = null)
        => new(false, code, message, null, null, displayUnit);

    public static OrderSizingValidation Valid(decimal baseQuantity, decimal expectedNotionalUsdt, string displayUnit)
        => new(true, null, null, baseQuantity, expectedNotionalUsdt, displayUnit);
}
