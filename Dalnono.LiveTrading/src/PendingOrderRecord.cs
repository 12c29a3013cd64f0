using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading;

/// <summary>
/// One order submitted under an idempotency key. Mutable and JSON-serialised by
/// <see cref="PendingOrderStore"/>, so a restart can find orders whose outcome was never seen.
/// </summary>
public sealed class PendingOrderRecord
{
    public string Key { get; set; } = string.Empty;
    public string BotId { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    /// <summary>OrderSide name ("Buy"/"Sell"), kept as text so the file stays readable.</summary>
    public string Side { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public LiveOrderIntent Intent { get; set; }
    public string Status { get; set; } = "pending";
    public DateTimeOffset CreatedAtUtc { get; set; }
    public decimal FilledQuantity { get; set; }
    public decimal AveragePrice { get; set; }
    /// <summary>Set once the order reached a known outcome; unset means still pending.</summary>
    public DateTimeOffset? ResolvedAtUtc { get; set; }
    /// <summary>The submit failed in a way that leaves the exchange state unknown; reconciliation resolves it.</summary>
    public bool IsUncertain { get; set; }
    public DateTimeOffset? UpdatedAtUtc { get; set; }
}
