using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Dalnono.Domain.Trading;

/// <summary>
/// Single source of truth for order sizing unit semantics across strategy, execution, risk, analysis, and UI.
/// <para>
/// Canonical fields: <c>capitalMode</c> (+ <c>sizingValue</c>/<c>fixedAmount</c>) and <c>allocatedCapital</c>.
/// Fallback mapping: <see cref="CapitalMode.QuoteAmount"/>, <see cref="CapitalMode.BaseQuantity"/>, <see cref="CapitalMode.EquityPercent"/>.
/// </para>
/// </summary>
public static class OrderSizingUnit
{
    /// <summary>
    /// Multiplier on initial static equity for derivatives when no runtime equity snapshot exists. Must be small enough
    /// to catch millions-USDT spam while still tolerating fee drift and leverage buffer.
    /// </summary>
    public const decimal PositionNotionalSafetyMultiplier = 5m;

    /// <summary>
    /// Validates and resolves order intent into a normalized base quantity.
    /// </summary>
    /// <param name="mode">Declared capital mode.</param>
    /// <param name="sizingValue">Raw sizing input (USDT, base units, or 0–100 percent depending on mode).</param>
    /// <param name="equity">Current account or allocated equity in USDT (for percent and safety checks).</param>
    /// <param name="referencePrice">Mark or last price in USDT per base unit; required for USDT and percent modes.</param>
    public static OrderSizingValidation Resolve(
        CapitalMode mode,
        decimal sizingValue,
        decimal equity,
        decimal referencePrice)
    {
        // Each mode rejects a non-positive sizing value first, then missing equity or price, so
        // the error code names the first bad input.
        switch (mode)
        {
            case CapitalMode.QuoteAmount:
                if (sizingValue <= 0m)
                {
                    return OrderSizingValidation.Invalid(
                        "quantity_unit_fixed_amount_invalid",
                        "Order sizing value must be greater than zero when using USDT notional mode.",
                        "USDT");
                }

                // A zero price would divide by zero below; a negative price would yield a negative
                // quantity.
                if (referencePrice <= 0m)
                {
                    return OrderSizingValidation.Invalid(
                        "quantity_unit_reference_price_missing",
                        "Cannot resolve USDT notional without a reference price.",
                        "USDT");
                }

                // Example: 100 USDT at a price of 25 gives 4 base units.
                var baseFromNotional = sizingValue / referencePrice;
                return OrderSizingValidation.Valid(baseFromNotional, sizingValue, "USDT");

            case CapitalMode.BaseQuantity:
                if (sizingValue <= 0m)
                {
                    return OrderSizingValidation.Invalid(
                        "quantity_unit_base_quantity_invalid",
                        "Order sizing value must be greater than zero when using base-quantity mode.",
                        "BASE");
                }

                // The quantity needs no conversion, but the price is still required to report the
                // expected notional.
                if (referencePrice <= 0m)
                {
                    return OrderSizingValidation.Invalid(
                        "quantity_unit_reference_price_missing",
                        "Cannot resolve base quantity without a reference price.",
                        "BASE");
                }

                // Example: 2 base units at a price of 30 give a notional of 60 USDT.
                return OrderSizingValidation.Valid(sizingValue, sizingValue * referencePrice, "BASE");

            case CapitalMode.EquityPercent:
                // Zero is rejected and 100 is accepted, so the whole equity may be used but never
                // more.
                if (sizingValue <= 0m || sizingValue > 100m)
                {
                    return OrderSizingValidation.Invalid(
                        "quantity_unit_percent_out_of_range",
                        "Equity percent must be between 0% and 100% (exclusive of 0).",
                        "%");
                }

                if (equity <= 0m)
                {
                    return OrderSizingValidation.Invalid(
                        "quantity_unit_equity_unknown",
                        "Cannot resolve equity percent without a known equity value.",
                        "%");
                }

                if (referencePrice <= 0m)
                {
                    return OrderSizingValidation.Invalid(
                        "quantity_unit_reference_price_missing",
                        "Cannot resolve equity percent without a reference price.",
                        "%");
                }

                // Example: 1,000 USDT equity at 10 percent is 100 USDT; at a price of 25 that is 4
                // base units.
                var notionalFromPercent = equity * (sizingValue / 100m);
                var baseFromPercent = notionalFromPercent / referencePrice;
                return OrderSizingValidation.Valid(baseFromPercent, notionalFromPercent, "%");

            // An undeclared mode is never treated as a default mode; launch is refused instead.
            case CapitalMode.Unknown:
            default:
                return OrderSizingValidation.Invalid(
                    "quantity_unit_required",
                    "Order quantity unit is not declared. Choose USDT notional, base quantity, or equity percent before launching this bot.",
                    "?");
        }
    }

    /// <summary>Validates only the configuration fields (no price/equity math).</summary>
    public static IReadOnlyList<string> ValidateConfig(
        CapitalMode mode,
        decimal sizingValue,
        decimal initialCash,
        decimal allocatedCapital)
    {
        var errors = new List<string>();

        // With no mode the other checks would produce misleading codes, so only this one is
        // returned.
        if (mode == CapitalMode.Unknown)
        {
            errors.Add("quantity_unit_required");
            return errors;
        }

        if (sizingValue <= 0m)
        {
            errors.Add(mode switch
            {
                CapitalMode.QuoteAmount => "quantity_unit_fixed_amount_invalid",
                CapitalMode.BaseQuantity => "quantity_unit_base_quantity_invalid",
                CapitalMode.EquityPercent => "quantity_unit_percent_out_of_range",
                _ => "quantity_unit_invalid"
            });
        }

        // A percent above 100 gets its own code here, unlike the single out-of-range code in
        // Resolve.
        if (mode == CapitalMode.EquityPercent && sizingValue > 100m)
            errors.Add("quantity_unit_percent_exceeds_100");

        return errors;
    }

    /// <summary>
    /// Maximum plausible expected notional for this instance at submission time (USDT),
    /// computed from static allocation × leverage × safety.
    /// </summary>
    public static decimal? ComputeNotionalCeiling(
        decimal initialCash,
        decimal? allocatedCapital,
        int umLeverage,
        bool isDerivative,
        decimal safetyMultiplier = PositionNotionalSafetyMultiplier)
    {
        // The larger of the two figures is used, so a missing or smaller allocation does not
        // shrink the ceiling.
        var staticEquity = Math.Max(initialCash, allocatedCapital ?? 0m);
        if (staticEquity <= 0m)
            return null;

        // Spot always counts as leverage 1; a derivative leverage below 1 is raised to 1.
        var leverage = isDerivative ? Math.Max(1, umLeverage) : 1;
        // Example: 1,000 USDT at 10x leverage with the default multiplier of 5 gives a ceiling of
        // 50,000 USDT.
        return staticEquity * leverage * safetyMultiplier;
    }

    /// <summary>
    /// Estimates intended USDT notional before quantity resolution, for platform fuses and audit.
    /// </summary>
    public static decimal? EstimateExpectedNotional(
        CapitalMode mode,
        decimal sizingValue,
        decimal initialCash,
        decimal allocatedCapital,
        decimal? referencePrice = null)
    {
        switch (mode)
        {
            case CapitalMode.QuoteAmount:
                return sizingValue > 0m ? sizingValue : null;

            // Without a positive price there is no notional, so null is returned rather than a
            // guess.
            case CapitalMode.BaseQuantity:
                if (sizingValue <= 0m) return null;
                if (referencePrice is > 0m)
                    return sizingValue * referencePrice.Value;
                return null;

            case CapitalMode.EquityPercent:
                if (sizingValue <= 0m || sizingValue > 100m) return null;
                // Uses static configured equity, not live equity, because this runs before any
                // runtime snapshot.
                var equity = Math.Max(initialCash, allocatedCapital);
                if (equity <= 0m) return null;
                return equity * (sizingValue / 100m);

            case CapitalMode.Unknown:
            default:
                return null;
        }
    }

    /// <summary>Resolves the intended <see cref="CapitalMode"/> from a Strategy Studio <c>risk.capital</c> dictionary.</summary>
    public static CapitalMode FromCapitalConfig(IReadOnlyDictionary<string, object?>? capitalConfig)
    {
        // Keys are tried in priority order; a present but unrecognised value falls through to the
        // next key.
        if (capitalConfig == null)
            return CapitalMode.Unknown;

        // Canonical:
        //   capitalMode: FixedAmount | BalancePercent
        if (capitalConfig.TryGetValue("capitalMode", out var capRaw))
        {
            var parsed = NormalizeModeToken(capRaw);
            if (parsed != CapitalMode.Unknown)
                return parsed;
        }

        if (capitalConfig.TryGetValue("quantityUnit", out var unitRaw))
        {
            var parsed = NormalizeModeToken(unitRaw);
            if (parsed != CapitalMode.Unknown)
                return parsed;
        }

        // Compatibility for rows capturing legacy paper/live payloads.
        if (capitalConfig.TryGetValue("orderSizingMode", out var legacyOrderSizingMode))
            return NormalizeModeToken(legacyOrderSizingMode);

        return CapitalMode.Unknown;
    }

    private static CapitalMode NormalizeModeToken(object? raw)
    {
        if (raw is null)
            return CapitalMode.Unknown;

        // JSON strings and numbers are reduced to text; other JSON kinds such as objects or arrays
        // yield no token.
        var token = raw switch
        {
            string s => s.Trim(),
            JsonElement { ValueKind: JsonValueKind.String } je => je.GetString()?.Trim(),
            JsonElement { ValueKind: JsonValueKind.Number } je when je.TryGetInt32(out var number) => number.ToString(),
            JsonElement { ValueKind: JsonValueKind.Number } je => je.GetRawText(),
            JsonElement => null,
            _ => raw.ToString()?.Trim()
        };

        if (string.IsNullOrWhiteSpace(token))
            return CapitalMode.Unknown;

        // Enum names and numeric values are both accepted, so a digit string maps by enum value.
        if (Enum.TryParse<CapitalMode>(token, ignoreCase: true, out var parsedEnum))
            return parsedEnum == CapitalMode.Unknown ? parsedEnum : parsedEnum;

        // Aliases cover the spellings used by the canonical, unit and legacy keys.
        switch (token.ToLowerInvariant())
        {
            case "fixedamount":
            case "quoteamount":
            case "notional":
            case "usdt":
                return CapitalMode.QuoteAmount;
            case "quantity":
            case "base":
            case "coin":
            case "basequantity":
                return CapitalMode.BaseQuantity;
            case "balancepercent":
            case "equitypercent":
            case "percent":
            case "percentage":
                return CapitalMode.EquityPercent;
            default:
                return CapitalMode.Unknown;
        }
    }
}
