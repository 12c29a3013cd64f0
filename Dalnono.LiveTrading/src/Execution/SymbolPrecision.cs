using System.Globalization;

namespace Dalnono.LiveTrading.Execution;

/// <summary>
/// Per-symbol trading precision constraints obtained from an exchange.
/// </summary>
/// <param name="Symbol">Exchange symbol (e.g. "ETH-USDT" or "ETHUSDT").</param>
/// <param name="LotStepSize">Minimum quantity step. Order quantity must be a multiple of this value.</param>
/// <param name="MinQty">Minimum order quantity.</param>
/// <param name="TickSize">Minimum price step. Order price must be a multiple of this value.</param>
/// <param name="MinPrice">Minimum order price.</param>
public sealed record SymbolPrecision(
    string Symbol,
    decimal LotStepSize,
    decimal MinQty,
    decimal TickSize,
    decimal MinPrice,
    string? LotSizeString = null,
    bool IsKnown = true,
    DateTimeOffset CachedAt = default)
{
    /// <summary>Default entry for symbols whose precision is not known (IsKnown=false).</summary>
    public static readonly SymbolPrecision Default = new("", 0.00000001m, 0m, 0.00000001m, 0m, null, IsKnown: false);

    /// <summary>Number of decimal places from <see cref="LotSizeString"/> (e.g. "0.000100" → 6).</summary>
    public int LotDecimals
    {
        get
        {
            // Prefer the string representation — it preserves the exchange's formatting.
            if (!string.IsNullOrWhiteSpace(LotSizeString) && TryParseDecimalPlaces(LotSizeString, out var decimals))
            {
                return decimals;
            }
            // Safe default when nothing is known.
            if (!(LotStepSize > 0))
            {
                return 8;
            }
            // Fallback: compute from LotStepSize.
            var stepText = LotStepSize.ToString("0.############################", CultureInfo.InvariantCulture);
            return TryParseDecimalPlaces(stepText, out var stepDecimals) ? stepDecimals : 8;
        }
    }

    private static bool TryParseDecimalPlaces(string raw, out int decimals)
    {
        decimals = 0;
        // A null or blank string yields false, so the caller falls back to the numeric step.
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var trimmed = raw.Trim();
        var dotIndex = trimmed.IndexOf('.');
        if (dotIndex < 0)
        {
            decimals = 0;
            return true;
        }
        // Trailing zeros count, so "0.000100" gives 6 even though the step is 0.0001. This keeps
        // the exchange's own width.
        var fractionalPart = trimmed[(dotIndex + 1)..];
        decimals = fractionalPart.Length;
        return true;
    }

    /// <summary>
    /// Rounds the quantity down to a multiple of <see cref="LotStepSize"/>.
    /// Returns 0 when the rounded quantity falls below <see cref="MinQty"/>.
    /// </summary>
    public decimal NormalizeQuantity(decimal quantity)
    {
        // With no step there is nothing to align to. The input is returned unchanged, and MinQty
        // is not checked.
        if (LotStepSize <= 0)
        {
            return quantity;
        }
        // Truncates toward negative infinity, so a partial step is dropped and never rounded up.
        // Example: 1.23456 with step 0.001 gives 1.234. Negative input rounds away from zero.
        var normalized = Math.Floor(quantity / LotStepSize) * LotStepSize;
        // A result of 0 means the quantity is too small to order. A MinQty of zero or less
        // disables this check.
        if (MinQty > 0 && normalized < MinQty)
        {
            return 0m;
        }
        return normalized;
    }

    /// <summary>
    /// Binance and OKX take a spot buy's fee in the base asset, so the account receives the executed
    /// quantity less it. A bot books what the account holds and can sell again: that rest floored
    /// to the lot step (the part below a step stays on the account as dust, which the spot
    /// reconcile leaves out as well). The fee is all that was paid beyond the booked quantity,
    /// valued in quote, so the bot's cash still drops by the quote amount spent.
    /// </summary>
    public (decimal Held, decimal Fee) HeldAfterBaseFee(decimal executed, decimal averagePrice, decimal baseFee, decimal otherFeeInQuote)
    {
        if (baseFee <= 0m)
        {
            return (executed, otherFeeInQuote);
        }

        var held = NormalizeQuantity(executed - baseFee);
        return (held, otherFeeInQuote + (executed - held) * averagePrice);
    }

    /// <summary>
    /// Formats the quantity with <see cref="LotDecimals"/> decimal places.
    /// Throws when the formatted value deviates from the input by more than a tenth of the lot step.
    /// </summary>
    public string FormatQuantity(decimal quantity)
    {
        if (LotStepSize <= 0)
        {
            // Without a step, this uses up to 8 decimals and drops trailing zeros.
            return quantity.ToString("0.########", CultureInfo.InvariantCulture);
        }
        var formatted = quantity.ToString($"F{LotDecimals}", CultureInfo.InvariantCulture);
        if (decimal.TryParse(formatted, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            // F-format rounds half away from zero, so an input that is not on the step can drift.
            // Example: 1.23456 with 3 decimals formats as "1.235", a difference of 0.00044. That
            // exceeds 0.0001 when the step is 0.001, so it throws.
            var difference = Math.Abs(quantity - parsed);
            // LotStepSize is always positive here because of the early return above, so the
            // fallback branch never runs.
            var tolerance = LotStepSize > 0 ? LotStepSize / 10m : 0.00000001m;
            if (difference > tolerance)
            {
                throw new InvalidOperationException(
                    $"Quantity formatting mismatch: input={quantity}, formatted={formatted}, " +
                    $"parsed={parsed}, lotStepSize={LotStepSize}, lotDecimals={LotDecimals}.");
            }
        }
        return formatted;
    }
}

/// <summary>
/// Thrown when a symbol's precision could not be determined.
/// </summary>
public sealed class SymbolPrecisionUnknownException : InvalidOperationException
{
    public string Symbol { get; }

    public SymbolPrecisionUnknownException(string symbol)
        : base($"Symbol precision for '{symbol}' is unknown; order rejected.")
    {
        Symbol = symbol;
    }
}
