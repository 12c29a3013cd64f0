// Stand-in for the Skender.Stock.Indicators NuGet package (see Quote.cs).
namespace Skender.Stock.Indicators;

public static class Indicator
{
    /// <summary>Simple moving average of the close over <paramref name="lookbackPeriods"/> bars, one result a quote.</summary>
    public static IEnumerable<SmaResult> GetSma(this IEnumerable<Quote> quotes, int lookbackPeriods)
    {
        if (lookbackPeriods <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(lookbackPeriods), "Lookback periods must be greater than 0.");
        }

        var list = quotes.ToList();
        decimal sum = 0;
        for (var i = 0; i < list.Count; i++)
        {
            sum += list[i].Close;
            if (i >= lookbackPeriods)
            {
                sum -= list[i - lookbackPeriods].Close;
            }

            yield return new SmaResult(list[i].Date, i + 1 >= lookbackPeriods ? (double)(sum / lookbackPeriods) : null);
        }
    }
}
