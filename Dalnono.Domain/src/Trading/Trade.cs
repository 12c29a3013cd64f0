/*
 * Plain record of one completed trade: entry side, prices, quantity, per-leg fees, times and
 * realized profit. All values are set once at creation through init accessors, and the string
 * fields default to empty rather than null.
 */
namespace Dalnono.Domain.Trading;

public sealed class Trade
{
    public string Market { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public OrderSide EntrySide { get; init; }
    public decimal EntryPrice { get; init; }
    public decimal ExitPrice { get; init; }
    public decimal Quantity { get; init; }
    public decimal EntryFee { get; init; }
    public decimal ExitFee { get; init; }
    public DateTimeOffset EntryTime { get; init; }
    public DateTimeOffset ExitTime { get; init; }
    public decimal RealizedPnl { get; init; }
}
