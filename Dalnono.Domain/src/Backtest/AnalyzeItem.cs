/*
 * Holds one analysis outcome: open and close info texts, a trade advice that starts as Hold, and
 * long and short permission flags that start false.
 */
using Dalnono.Domain.Backtest.Enums;

namespace Dalnono.Domain.Backtest;

public sealed class AnalyzeItem
{
    public List<string> OpenInfos { get; set; } = new();
    public List<string> CloseInfos { get; set; } = new();
    public TradeAdvice TradeAdvice { get; set; } = TradeAdvice.Hold;
    public bool CanLong { get; set; } = false;
    public bool CanShort { get; set; } = false;
}
