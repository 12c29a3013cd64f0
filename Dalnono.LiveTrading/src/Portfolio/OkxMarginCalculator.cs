/*
 * Estimates initial margin, maintenance margin, liquidation price and exposure for a derivatives
 * position from quantity, price and leverage, with maintenance rates chosen by notional tier.
 * Calculate does all the work; the three single-value methods call it and turn an indeterminate
 * estimate into zero or null.
 */
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading.Portfolio;

public sealed class OkxMarginCalculator : IMarginCalculator
{
    /// <summary>
    /// Each tier bound is inclusive: a notional of exactly 50,000 takes the first rate (0.020 -
    /// 0.016 = 0.004), and anything above 5,000,000 takes the last.
    /// </summary>
    private static decimal LinearMaintenanceMarginRate(decimal notional)
    {
        if (notional <= 50_000m) return 0.020m - 0.016m;
        if (notional <= 250_000m) return 0.025m - 0.020m;
        if (notional <= 1_000_000m) return 0.050m - 0.040m;
        if (notional <= 5_000_000m) return 0.125m - 0.100m;
        return 0.250m - 0.200m;
    }

    /// <summary>
    /// Same bounds as the linear table but with four tiers, so every notional above 1,000,000 gets
    /// the fourth rate.
    /// </summary>
    private static decimal InverseMaintenanceMarginRate(decimal notional)
    {
        if (notional <= 50_000m) return 0.020m - 0.016m;
        if (notional <= 250_000m) return 0.025m - 0.020m;
        if (notional <= 1_000_000m) return 0.050m - 0.040m;
        return 0.125m - 0.100m;
    }

    public MarginEstimate Calculate(
        string exchange,
        string marketType,
        string symbol,
        decimal quantity,
        decimal price,
        int leverage)
    {
        // A null market type becomes empty and falls to the non-derivative branch below.
        var market = (marketType ?? string.Empty).Trim().ToLowerInvariant();
        var inverse = market is "cm";
        var linear = market is "um" or "swap" or "futures";
        if (!linear && !inverse)
        {
            // Unknown markets are treated as unleveraged: the full notional is both initial margin
            // and exposure, with no maintenance and no liquidation price.
            var notional = Math.Abs(quantity) * price;
            return new MarginEstimate(notional, 0m, null, notional);
        }

        // Zero or negative leverage is treated as 1x, which also keeps the divisions below from
        // dividing by zero.
        if (leverage <= 0) leverage = 1;
        if (price <= 0 || quantity == 0)
            return new MarginEstimate(0m, 0m, null, 0m);

        var exposure = Math.Abs(quantity) * price;
        if (linear)
        {
            var mmr = LinearMaintenanceMarginRate(exposure);
            var initial = exposure / leverage;
            var maintenance = exposure * mmr;
            // Long 1 at 100 with 10x leverage: exposure 100, rate 0.004, liquidation 100 × (1 -
            // 0.1 + 0.004) = 90.4; the same short gives 109.6.
            var liquidation = quantity > 0
                ? price * (1m - 1m / leverage + mmr)
                : price * (1m + 1m / leverage - mmr);
            return new MarginEstimate(initial, maintenance, liquidation, exposure);
        }

        var inverseMmr = InverseMaintenanceMarginRate(exposure);
        var inverseInitial = exposure / leverage;
        var inverseMaintenance = exposure * inverseMmr;
        // Same example on the inverse formulas: long gives 1 / (11/1000 - 0.00004) ≈ 91.24, short
        // gives 1 / (0.00004 + 9/1000) ≈ 110.62.
        var inverseLiquidation = quantity > 0
            ? 1m / ((leverage + 1m) / (price * leverage) - inverseMmr / price)
            : 1m / (inverseMmr / price + (leverage - 1m) / (price * leverage));
        return new MarginEstimate(inverseInitial, inverseMaintenance, inverseLiquidation, exposure);
    }

    public decimal CalculateInitialMargin(
        string exchange,
        string marketType,
        string symbol,
        decimal quantity,
        decimal price,
        int leverage)
    {
        var estimate = Calculate(exchange, marketType, symbol, quantity, price, leverage);
        return estimate.IsIndeterminate ? 0m : estimate.InitialMargin;
    }

    public decimal CalculateMaintenanceMargin(
        string exchange,
        string marketType,
        string symbol,
        decimal quantity,
        decimal price,
        int leverage)
    {
        var estimate = Calculate(exchange, marketType, symbol, quantity, price, leverage);
        return estimate.IsIndeterminate ? 0m : estimate.MaintenanceMargin;
    }

    public decimal? CalculateLiquidationPrice(
        string exchange,
        string marketType,
        string symbol,
        decimal quantity,
        decimal price,
        int leverage)
    {
        var estimate = Calculate(exchange, marketType, symbol, quantity, price, leverage);
        return estimate.IsIndeterminate ? null : estimate.LiquidationPrice;
    }
}
