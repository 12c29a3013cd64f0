namespace Dalnono.Domain.Trading;

/// <summary>
/// A filled order.
/// </summary>
public sealed class Fill
{
    /// <summary>
    /// Defaults to empty rather than null, so readers need no null check.
    /// </summary>
    public string OrderId { get; init; } = string.Empty;

    public string Market { get; init; } = string.Empty;

    public string Symbol { get; init; } = string.Empty;

    public OrderSide Side { get; init; }

    public decimal Quantity { get; init; }

    /// <summary>
    /// Fill price.
    /// </summary>
    public decimal Price { get; init; }

    /// <summary>
    /// Fee charged on this fill.
    /// </summary>
    public decimal Fee { get; init; }

    /// <summary>
    /// Human-readable reason for the fill.
    /// </summary>
    public string? Reason { get; init; }

    /// <summary>
    /// Defaults to DateTimeOffset.MinValue when not set at initialisation.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; }
}
