/*
 * Keeps one market and symbol's net signed holding, where positive is long and negative is short,
 * and folds each fill into it by returning a new record. Adding in the same direction reprices at
 * the weighted average; a partial reduction keeps the price; closing to zero resets it; flipping
 * sides takes the fill price.
 */
namespace Dalnono.Domain.Trading;

public sealed record Position(
    string Market,
    string Symbol,
    decimal Quantity = 0m,
    decimal AveragePrice = 0m)
{
    public bool IsFlat => Quantity == 0m;
    public bool IsLong => Quantity > 0m;
    public bool IsShort => Quantity < 0m;

    public Position ApplyFill(Fill fill)
    {
        if (!string.Equals(fill.Market, this.Market, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(fill.Symbol, this.Symbol, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Fill does not belong to this position.");
        }

        // Sells subtract from the quantity and buys add to it.
        var signedDelta = fill.Side == OrderSide.Buy ? fill.Quantity : -fill.Quantity;

        if (Quantity == 0m)
        {
            return this with { Quantity = signedDelta, AveragePrice = fill.Price };
        }

        var previousQuantity = Quantity;
        var nextQuantity = previousQuantity + signedDelta;
        var sameDirection = Math.Sign((double)previousQuantity) == Math.Sign((double)signedDelta);
        if (sameDirection)
        {
            // For example, long 10 at 100 plus a buy of 5 at 106 gives (1000 + 530) / 15 = 102.
            var totalCost = previousQuantity * AveragePrice + signedDelta * fill.Price;
            return this with
            {
                Quantity = nextQuantity,
                AveragePrice = nextQuantity == 0m ? 0m : totalCost / nextQuantity,
            };
        }

        // For example, long 10 and a sell of 4 leaves long 6 at the unchanged average price.
        if (nextQuantity != 0m && Math.Sign((double)nextQuantity) == Math.Sign((double)previousQuantity))
        {
            return this with { Quantity = nextQuantity };
        }

        if (nextQuantity == 0m)
        {
            return this with { Quantity = 0m, AveragePrice = 0m };
        }

        // For example, long 10 and a sell of 15 becomes short 5 at the fill's price.
        return this with { Quantity = nextQuantity, AveragePrice = fill.Price };
    }
}
