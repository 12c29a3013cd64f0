using System;

namespace Dalnono.LiveTrading.Portfolio;

/// <summary>
/// Binance USDⓈ-M / COIN-M futures margin calculator with tiered MMR tables
/// per Binance's public documentation
/// (https://www.binance.com/en/support/faq/detail/360033162192).
///
/// Design: only the lower notional brackets are modelled individually; larger notional
/// values fall into a single top rate.
///
/// Initial margin = notional / leverage; maintenance margin = notional × MMR (approximation that
/// ignores the maintenance amount deduction that Binance's exact formula applies).
/// </summary>
public sealed class BinanceMarginCalculator : IMarginCalculator
{
    // Low tiers for USDⓈ-M; these are the most common brackets per Binance tier-1 documentation.
    private static decimal LinearMaintenanceMarginRate(decimal notional) =>
        notional switch
        {
            <= 50_000m => 0.004m,       // 0.4% (50k tier cap)
            <= 250_000m => 0.005m,      // 0.5% (250k tier cap)
            <= 1_000_000m => 0.01m,     // 1.0% (1M tier cap)
            <= 5_000_000m => 0.025m,    // 2.5% (5M tier cap)
            _ => 0.05m                  // 5.0% (tier 5 and above, simplified)
        };

    // COIN-M has slightly different tiers; we use a more conservative estimate.
    private static decimal InverseMaintenanceMarginRate(decimal notional) =>
        notional switch
        {
            <= 50_000m => 0.004m,       // 0.4%
            <= 250_000m => 0.005m,      // 0.5%
            <= 1_000_000m => 0.01m,     // 1.0%
            _ => 0.025m                 // 2.5% (above 1M)
        };

    public MarginEstimate Calculate(string exchange, string marketType, string symbol,
        decimal quantity, decimal price, int leverage)
    {
        // A null or blank market type falls through to the spot branch here, unlike the default
        // calculator, which returns an all-zero estimate for it.
        var mt = (marketType ?? string.Empty).Trim().ToLowerInvariant();
        var isInverse = mt == "cm";
        // Any market type not listed here or as "cm" is treated as spot, so a new futures alias
        // must be added to one of these checks.
        var isLinear = mt == "um" || mt == "swap" || mt == "futures";

        // Spot: no margin, no liquidation price.
        if (!isLinear && !isInverse)
        {
            // Spot cost keeps the sign-free quantity but not a check on price, so a zero or
            // negative price yields a zero or negative cost that IsIndeterminate reports as
            // indeterminate.
            var spotCost = Math.Abs(quantity) * price;
            return new MarginEstimate(spotCost, 0m, null, spotCost);
        }

        // Non-positive leverage is treated as 1x so the divisions below never divide by zero.
        if (leverage <= 0) leverage = 1;
        if (price <= 0m || quantity == 0m)
            return new MarginEstimate(0m, 0m, null, 0m);

        // The MMR tier is chosen from this notional, so sizing a position across a bracket edge
        // changes the rate for the whole position, e.g. 50,000 uses 0.4% and 50,001 uses 0.5%.
        var notional = Math.Abs(quantity) * price;

        if (isLinear)
        {
            // Example: 1 BTC long at 60,000 with 10x gives MMR 0.5%, initial 6,000, maintenance
            // 300 and liquidation 60,000 × (1 − 0.1 + 0.005) = 54,300.
            var mmr = LinearMaintenanceMarginRate(notional);
            var initial = notional / leverage;
            var maintenance = notional * mmr;
            // Linear USDT-M: liquidation price = entry * (1 ∓ 1/leverage ± MMR)
            var liq = quantity > 0m
                ? price * (1m - 1m / leverage + mmr)
                : price * (1m + 1m / leverage - mmr);
            return new MarginEstimate(initial, maintenance, liq, notional);
        }

        // Inverse (COIN-M): BTCUSD_PERP — notional in USD, quantity in BTC, price in USD.
        // The liquidation price is derived from the reciprocal of the entry price.
        {
            var mmr = InverseMaintenanceMarginRate(notional);
            var initial = notional / leverage;
            var maintenance = notional * mmr;
            // Example long: price 50,000, leverage 10, notional 20,000 gives MMR 0.4% and
            // liquidation 50,000 × 10 × 1.004 / 11 ≈ 45,636. A 1x short has no liquidation price.
            var liq = quantity > 0m
                ? price * leverage * (1m + mmr) / (leverage + 1m)
                : leverage > 1
                    ? price * leverage * (1m - mmr) / (leverage - 1m)
                    : (decimal?)null;
            return new MarginEstimate(initial, maintenance, liq, notional);
        }
    }

    /// <summary>
    /// The wrappers turn a zero or negative initial margin into 0 or null so callers need not test
    /// IsIndeterminate themselves.
    /// </summary>
    public decimal CalculateInitialMargin(string exchange, string marketType, string symbol,
        decimal quantity, decimal price, int leverage)
    {
        var est = Calculate(exchange, marketType, symbol, quantity, price, leverage);
        return est.IsIndeterminate ? 0m : est.InitialMargin;
    }

    public decimal CalculateMaintenanceMargin(string exchange, string marketType, string symbol,
        decimal quantity, decimal price, int leverage)
    {
        var est = Calculate(exchange, marketType, symbol, quantity, price, leverage);
        return est.IsIndeterminate ? 0m : est.MaintenanceMargin;
    }

    public decimal? CalculateLiquidationPrice(string exchange, string marketType, string symbol,
        decimal quantity, decimal price, int leverage)
    {
        var est = Calculate(exchange, marketType, symbol, quantity, price, leverage);
        return est.IsIndeterminate ? null : est.LiquidationPrice;
    }
}
