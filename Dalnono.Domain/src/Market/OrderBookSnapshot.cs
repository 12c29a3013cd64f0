/*
 * Immutable order book snapshot holding bid and ask lists of price-quantity levels.
 */
namespace Dalnono.Domain.Market;

public sealed record OrderBookLevel(decimal Price, decimal Quantity);

public sealed record OrderBookSnapshot(
    IReadOnlyList<OrderBookLevel> Bids,
    IReadOnlyList<OrderBookLevel> Asks);
