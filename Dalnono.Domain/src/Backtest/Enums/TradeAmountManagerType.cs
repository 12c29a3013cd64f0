namespace Dalnono.Domain.Backtest.Enums;

/// <summary>Capital management types</summary>
public enum TradeAmountManagerType
{
    /// <summary>Fixed amount for every trade.</summary>
    FixedAmount = 0,
    /// <summary>Percentage of capital per trade.</summary>
    Percentage = 1,
    /// <summary>Kelly criterion based sizing.</summary>
    Kelly = 2,
    /// <summary>Volatility-based sizing.</summary>
    VolatilityBased = 3,
    /// <summary>Risk-per-trade sizing.</summary>
    RiskPerTrade = 4,
    Fixed = FixedAmount,
    FIXED = FixedAmount,
}
