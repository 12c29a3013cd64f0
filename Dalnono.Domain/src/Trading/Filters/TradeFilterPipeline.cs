/*
 * Runs the registered filters in order against one normalized set of options and stops at the
 * first decision that does not allow the signal.
 */
namespace Dalnono.Domain.Trading.Filters;

public sealed class TradeFilterPipeline
{
    private readonly IReadOnlyList<ITradeFilter> _filters;

    public TradeFilterPipeline(IEnumerable<ITradeFilter> filters)
    {
        ArgumentNullException.ThrowIfNull(filters);
        // Copying into a list fixes the filter set and its order at construction.
        _filters = filters.ToList();
    }

    public TradeFilterDecision Evaluate(TradeFilterContext context, TradeFilterOptions options)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Null options fall back to Default, and normalization happens once for all filters.
        var resolved = (options ?? TradeFilterOptions.Default).Normalize();

        if (!resolved.Enabled || _filters.Count == 0)
        {
            return TradeFilterDecision.Allow("过滤层已禁用。");
        }

        var latestDecision = TradeFilterDecision.Allow("过滤层放行：波动率正常。");

        foreach (var filter in _filters)
        {
            var decision = filter.Evaluate(context, resolved);
            latestDecision = decision;

            // Either a non-Allow state or a false flag stops the run, so a hand-built inconsistent
            // decision still blocks.
            if (decision.State != FilterState.Allow || !decision.IsAllowed)
            {
                return decision;
            }
        }

        // When every filter allows, the last filter's decision and its reason are returned.
        return latestDecision;
    }
}
