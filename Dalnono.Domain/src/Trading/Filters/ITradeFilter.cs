/*
 * Contract for a filter that judges a trade context under given options.
 */
namespace Dalnono.Domain.Trading.Filters;

public interface ITradeFilter
{
    TradeFilterDecision Evaluate(TradeFilterContext context, TradeFilterOptions options);
}
