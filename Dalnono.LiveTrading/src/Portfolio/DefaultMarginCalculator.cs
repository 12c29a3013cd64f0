using System;

namespace Dalnono.LiveTrading.Portfolio;

/// <summary>
/// Provides simple futures margin estimates.
/// 
/// The initial margin is notional × (1/leverage), the maintenance margin is half of the
/// initial margin, and the liquidation price is placed 90% of the way from entry to the
/// bankruptcy price (below entry for longs, above for shorts).
///
/// This is a per-symbol static approach. It does NOT match Binance's exact per-tier
/// maintenance margin ratios, which vary by position size.
/// </summary>
public sealed class DefaultMarginCalculator : IMarginCalculator
{
    /// <summary>
    /// Fraction of the initial margin used as the maintenance margin.
    /// </summary>
    private const decimal MaintenanceMarginBuffer = 0.5m;

    /// <summary>
    /// Simple fixed-ratio estimate used where no tiered table applies; every futures type, linear
    /// or inverse, shares the same formula.
    /// </summary>
    public MarginEstimate Calculate(
        string exchange, string marketType, string symbol,
        decimal quantity, decimal price, int leverage)
    {
        // Null or blank market type returns an all-zero estimate, which IsIndeterminate reports as
        // indeterminate rather than spot.
        if (string.IsNullOrWhiteSpace(marketType))
            return new MarginEstimate(0m, 0m, null, 0m);

        var mt = marketType.Trim().ToLowerInvariant();
        var isFutures = mt == "um" || mt == "cm" || mt == "swap" || mt == "futures";
        // Only the four listed futures names get margin; anything else, including typos, is priced
        // as spot.
        if (!isFutures)
        {
            // Spot: no margin, no liquidation
            var spotCost = Math.Abs(quantity) * price;
            return new MarginEstimate(spotCost, 0m, null, spotCost);
        }

        // Leverage of zero or below is treated as 1x so the division cannot fail.
        if (leverage <= 0)
            leverage = 1;

        if (price <= 0m || quantity == 0m)
            return new MarginEstimate(0m, 0m, null, 0m);

        var notional = Math.Abs(quantity) * price;

        // Example: 2 units at 100 with 5x gives notional 200, initial 40 and maintenance 20.
        var initialMargin = notional / leverage;

        // Maintenance margin is taken as a fixed fraction of the initial margin.
        var maintenanceMargin = initialMargin * MaintenanceMarginBuffer;

        // We approximate the liquidation price as price × (1 − 1/leverage × 0.9) for longs
        // and price × (1 + 1/leverage × 0.9) for shorts. This is a rough approximation — exact
        // liquidation prices depend on the maintenance margin tier.
        decimal? liquidationPrice = quantity > 0m
            ? price * (1m - (1m / leverage) * 0.9m)
            : price * (1m + (1m / leverage) * 0.9m);

        // Continuing the example, a long liquidates at 100 × (1 − 0.2 × 0.9) = 82 and a short at
        // 118; at 1x a long sits at 10% of entry.
        return new MarginEstimate(initialMargin, maintenanceMargin, liquidationPrice, notional);
    }

    public decimal CalculateInitialMargin(
        string exchange, string marketType, string symbol,
        decimal quantity, decimal price, int leverage)
    {
        var estimate = Calculate(exchange, marketType, symbol, quantity, price, leverage);
        return estimate.IsIndeterminate ? 0m : estimate.InitialMargin;
    }

    public decimal CalculateMaintenanceMargin(
        string exchange, string marketType, string symbol,
        decimal quantity, decimal price, int leverage)
    {
        var estimate = Calculate(exchange, marketType, symbol, quantity, price, leverage);
        return estimate.IsIndeterminate ? 0m : estimate.MaintenanceMargin;
    }

    public decimal? CalculateLiquidationPrice(
        string exchange, string marketType, string symbol,
        decimal quantity, decimal price, int leverage)
    {
        var estimate = Calculate(exchange, marketType, symbol, quantity, price, leverage);
        return estimate.IsIndeterminate ? null : estimate.LiquidationPrice;
    }
}
