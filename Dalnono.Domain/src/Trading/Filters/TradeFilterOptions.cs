/*
 * Filter settings with built-in defaults; Normalize replaces out-of-range entries with those
 * defaults before the filters use them.
 */
namespace Dalnono.Domain.Trading.Filters;

public sealed record TradeFilterOptions(
    bool Enabled,
    int AtrPeriod,
    decimal MinAtrPercent,
    decimal MaxAtrPercent,
    bool EnableAdxGuard,
    int AdxPeriod,
    decimal MinAdx)
{
    public static TradeFilterOptions Default => new(
        Enabled: true,
        AtrPeriod: 14,
        MinAtrPercent: 0.2m,
        MaxAtrPercent: 6m,
        EnableAdxGuard: false,
        AdxPeriod: 14,
        MinAdx: 18m);

    public TradeFilterOptions Normalize()
    {
        var defaults = Default;
        // A zero minimum is kept, which effectively disables the lower bound, but a zero maximum
        // falls back to the default of 6.
        var minAtr = MinAtrPercent >= 0m ? MinAtrPercent : defaults.MinAtrPercent;
        var maxAtr = MaxAtrPercent > 0m ? MaxAtrPercent : defaults.MaxAtrPercent;

        // An inverted band collapses onto the minimum; for example, min 5 and max 3 become 5 and
        // 5.
        if (maxAtr < minAtr)
        {
            maxAtr = minAtr;
        }

        // Enabled and EnableAdxGuard are copied unchanged; periods below 1 become 14 and a
        // non-positive MinAdx becomes 18.
        return this with
        {
            AtrPeriod = AtrPeriod >= 1 ? AtrPeriod : defaults.AtrPeriod,
            MinAtrPercent = minAtr,
            MaxAtrPercent = maxAtr,
            AdxPeriod = AdxPeriod >= 1 ? AdxPeriod : defaults.AdxPeriod,
            MinAdx = MinAdx > 0m ? MinAdx : defaults.MinAdx
        };
    }
}
