// Stand-in for the Skender.Stock.Indicators NuGet package, which the package registry here does not
// serve. It holds only the members SmaCrossStrategy calls: Quote, GetSma and the result's Sma.
namespace Skender.Stock.Indicators;

/// <summary>One price bar, as the strategy fills it from a candle.</summary>
public class Quote
{
    public DateTime Date { get; set; }
    public decimal Open { get; set; }
    public decimal High { get; set; }
    public decimal Low { get; set; }
    public decimal Close { get; set; }
    public decimal Volume { get; set; }
}
