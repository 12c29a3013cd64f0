/*
 * Six stop-loss kinds, numbered explicitly from 0 to 5.
 */
namespace Dalnono.Domain.Backtest.Enums;

/// <summary>
/// Типы止损
/// </summary>
public enum StopLossType
{
    Percentage = 0, 
    Atr = 1,
    IndicatorSma = 2,
    IndicatorEma = 3,
    Barrier = 4,
    Structure = 5,
}
