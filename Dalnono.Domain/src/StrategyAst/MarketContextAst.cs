namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// 市场运行时上下文。
/// spot 不支持 short 策略。
/// perpetual 必须支持 long 和 short。
/// </summary>
public sealed record MarketContextAst
{
    /// <summary>spot 或 perpetual。</summary>
    public string? MarketType { get; init; }

    /// <summary>交易对，如 "BINANCE:BTCUSDT"。</summary>
    public string? Symbol { get; init; }

    /// <summary>K 线周期，如 "1m"、"4h"、"1d"。</summary>
    public string? Timeframe { get; init; }
}
