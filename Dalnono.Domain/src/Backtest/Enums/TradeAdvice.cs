/*
 * Advice values: Short is -1, and None and LongAndShort are aliases of Hold and Double.
 */
namespace Dalnono.Domain.Backtest.Enums;

/// <summary>
/// 交易建议Тип.
/// </summary>
public enum TradeAdvice
{
    Hold = 0,

    Long = 1,
    
    Short = -1,
    
    Double = 2,
    None = Hold,
    LongAndShort = Double,
}
