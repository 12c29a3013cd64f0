namespace Dalnono.Domain.Trading;

/// <summary>
/// An order a backtest engine hands to its execution model; the fill copies its id, side,
/// quantity and reason.
/// </summary>
public sealed class Order
{
    /// <summary>
    /// A fresh id by default, so every fill can name the order it came from.
    /// </summary>
    public string Id { get; init; } = Ulid.NewUlid().ToString();

    public string Market { get; init; } = string.Empty;

    public string Symbol { get; init; } = string.Empty;

    public OrderSide Side { get; init; }

    public OrderType Type { get; init; }

    public decimal Quantity { get; init; }

    /// <summary>
    /// The signal bar's close time, not the fill time.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// The signal's reason, carried through to the fill.
    /// </summary>
    public string? Reason { get; init; }
}
