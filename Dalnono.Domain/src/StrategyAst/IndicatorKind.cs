/*
 * Indicator kinds numbered explicitly from 0 to 26 and written as strings by
 * JsonStringEnumConverter. The names that follow the numbered entries are aliases that share a
 * member's value; for example, RSI equals RelativeStrengthIndex (1), so the two compare equal.
 * Because every number is explicit, a new kind added with the next number leaves all existing
 * values and aliases unchanged.
 */
using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// 指标Тип.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum IndicatorKind
{
    MovingAverage = 0,
    RelativeStrengthIndex = 1,
    ExponentialMovingAverage = 2,
    Macd = 3,
    AverageTrueRange = 4,
    BollingerBands = 5,
    Kdj = 6,
    Volume = 7,
    VolumeMovingAverage = 8,
    Highest = 9,
    Lowest = 10,
    Change = 11,
    Return = 12,
    
    // Additional indicators
    AverageDirectionalIndex = 13,
    AverageTrueRangePercent = 14,
    VolumeRatio = 15,
    Supertrend = 16,
    ParabolicSar = 17,
    WeightedMovingAverage = 18,
    CommodityChannelIndex = 19,
    OnBalanceVolume = 20,
    MoneyFlowIndex = 21,
    WilliamsR = 22,
    Ichimoku = 23,
    StochRsi = 24,
    Kama = 25,
    Vwap = 26,
    Ma = MovingAverage,
    MA = MovingAverage,
    Ema = ExponentialMovingAverage,
    EMA = ExponentialMovingAverage,
    Rsi = RelativeStrengthIndex,
    RSI = RelativeStrengthIndex,
    Boll = BollingerBands,
    BOLL = BollingerBands,
    ATR = AverageTrueRange,
    ATRPercent = AverageTrueRangePercent,
    ADX = AverageDirectionalIndex,
    MACD = Macd,
    KDJ = Kdj,
    VolumeMA = VolumeMovingAverage,
    WMA = WeightedMovingAverage,
    CCI = CommodityChannelIndex,
    OBV = OnBalanceVolume,
    MFI = MoneyFlowIndex,
    Williams = WilliamsR,
    StochRSI = StochRsi,
    KAMA = Kama,
    VWAP = Vwap,
    /// <summary>
    /// ROC maps to Return (12), not to Change (11).
    /// </summary>
    ROC = Return,
    SuperTrend = Supertrend,
}
