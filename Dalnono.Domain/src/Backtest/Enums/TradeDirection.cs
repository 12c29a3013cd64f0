namespace Dalnono.Domain.Backtest.Enums;

/// <summary>
/// 交易方向（多头/空头），统一系统，兼容 Trading 命名空间枚举
/// </summary>
public enum TradeDirection
{
    /// <summary>
    /// The signs are +1 and -1, so a value can be multiplied by a price move to give signed PnL.
    /// </summary>
    Long = 1,
    Short = -1,
    Buy = Long,
    LONG = Long,
    Sell = Short,
}
