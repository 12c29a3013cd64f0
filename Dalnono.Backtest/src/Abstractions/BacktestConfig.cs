namespace Dalnono.Backtest.Abstractions;

/// <summary>
/// What a single-symbol run of the next-bar engine trades and with how much cash; every bar must
/// match its market, symbol and interval.
/// </summary>
public sealed class BacktestConfig
{
    public string Market { get; init; } = string.Empty;

    public string Symbol { get; init; } = string.Empty;

    public string Interval { get; init; } = string.Empty;

    public decimal InitialCash { get; init; }
}
