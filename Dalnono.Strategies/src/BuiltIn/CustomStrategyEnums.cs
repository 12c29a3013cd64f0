/*
 * Named choices for user-defined rules: comparison operators, whether an operand is an indicator
 * or a fixed value, indicator kinds, which output line of an indicator to read, and which candle
 * price field to use.
 */
namespace Dalnono.Strategies.BuiltIn;

internal enum CustomStrategyOperator
{
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    Equal,
    NotEqual,
    Between,
    Near,
    CrossOver,
    CrossUnder
}

internal enum CustomOperandKind
{
    Indicator,
    Value
}

internal enum CustomIndicatorType
{
    MA,
    EMA,
    RSI,
    MACD,
    ATR,
    ATRPercent,
    ADX,
    BollingerBands,
    KDJ,
    Volume,
    VolumeMA,
    VolumeRatio,
    Price,
    Highest,
    Lowest,
    Change,
    Return,
    WMA,
    CCI,
    OBV,
    MFI,
    WilliamsR
}

internal enum CustomIndicatorOutput
{
    Value,
    Macd,
    Signal,
    Histogram,
    Upper,
    Middle,
    Lower,
    K,
    D,
    J,
    Adx,
    PlusDi,
    MinusDi
}

internal enum CustomPriceSource
{
    Open,
    High,
    Low,
    Close
}
