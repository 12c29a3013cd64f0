/*
 * Mutable tracking state for one order. It holds the local id, the broker id, the exchange status,
 * the fill quantity, fee, average price and cumulative cost applied so far, a version number and
 * timestamps. Strings default to empty, and BrokerOrderId defaults to null.
 */
namespace Dalnono.LiveTrading.Abstractions;

using System;
using System.Text.Json;

/// <summary>
/// 單個局部/交易所訂單的當前追蹤狀態
/// </summary>
public sealed class OrderIdempotencyState
{
    public string LocalOrderId { get; set; } = string.Empty;
    public string? BrokerOrderId { get; set; }
    public string ExchangeStatus { get; set; } = string.Empty;
    
    // 核心累積金額與數量
    public decimal AppliedFillQuantity { get; set; }
    public decimal AppliedFee { get; set; }
    public decimal AppliedAveragePrice { get; set; } // 由交易所給出的確定均價
    public decimal AppliedCumulativeCost { get; set; } // Sum(qty * price)，供其他無均價交易所推算
    
    // 版本號：用於處理亂序推送的樂觀鎖
    public int Version { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
