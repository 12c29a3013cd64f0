// Stand-in for the Skender.Stock.Indicators NuGet package (see Quote.cs).
namespace Skender.Stock.Indicators;

/// <summary>The simple moving average at one bar; null while fewer bars than the period exist.</summary>
public sealed record SmaResult(DateTime Date, double? Sma);
