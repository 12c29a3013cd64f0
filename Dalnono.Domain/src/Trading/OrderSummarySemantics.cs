/*
 * Normalizes order side and status text and derives cancel eligibility, open-like state and a
 * clamped fill ratio; status rules come from OrderLifecycleStatuses.
 */
namespace Dalnono.Domain.Trading;

public static class OrderSummarySemantics
{
    /// <summary>
    /// Long/short become buy/sell; other non-blank values pass through trimmed and lowercased; null
    /// or blank gives "unknown".
    /// </summary>
    public static string NormalizeSide(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "buy" or "long" => "buy",
            "sell" or "short" => "sell",
            var normalized when !string.IsNullOrWhiteSpace(normalized) => normalized,
            _ => "unknown"
        };

    public static string NormalizeStatus(string? value)
        => OrderLifecycleStatuses.Normalize(value);

    public static bool CanRequestCancel(string? status)
        => OrderLifecycleStatuses.CanRequestCancel(status);

    public static bool IsOpenLikeStatus(string? status)
        => OrderLifecycleStatuses.IsOpenLike(status);

    public static decimal CalculateFillRatio(decimal requestedQuantity, decimal filledQuantity)
    {
        if (requestedQuantity <= 0m)
            return 0m;

        // The result is clamped to 0–1, e.g. 1.5 filled of 1 requested gives 1.
        var ratio = filledQuantity / requestedQuantity;
        if (ratio < 0m)
            return 0m;
        if (ratio > 1m)
            return 1m;

        return ratio;
    }
}
