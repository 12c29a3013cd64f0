/*
 * Records one trade event at a price and time together with its candle and an optional reason.
 * Profit and ProfitPercentage are nullable, so an event without an outcome leaves them null.
 * EventType starts at 0, and no TradeEventType member has that value.
 */
using Dalnono.Domain.Backtest.Enums;
using Dalnono.Domain.Market.Entities;

namespace Dalnono.Domain.Backtest;

/// <summary>
/// 交易事件记录，用于信号叠加圆点和详细分析 
/// </summary>
public sealed class TradeEvent
{
    public Ulid Id { get; set; }
    public string Symbol { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public DateTimeOffset Time { get; set; }
    public TradeEventType EventType { get; set; }
    public TradeDirection Direction { get; set; }
    public Candle Candle { get; set; } = new();
    public decimal? Profit { get; set; }
    public decimal? ProfitPercentage { get; set; }
    public string? Reason { get; set; }
}
