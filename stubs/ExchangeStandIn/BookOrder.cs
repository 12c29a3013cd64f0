// Stand-in for an order on Binance spot, Binance USD-M or OKX, as the exchange keeps it.
namespace ExchangeStandIn;

/// <summary>
/// One order of any venue. Status uses Binance words (NEW, FILLED, CANCELED, EXPIRED); OKX routes map
/// them to live/filled/canceled. Quantity is as the client sent it: base units on Binance (or a quote
/// amount when <see cref="QuoteSized"/>), OKX sz (contracts for swaps, quote for spot market buys).
/// </summary>
internal sealed class BookOrder
{
    public required string Venue { get; init; }          // spot | usdm | okx
    public required string ApiKey { get; init; }
    public required SymbolSpec Spec { get; init; }
    public required string Symbol { get; init; }          // as the venue names it
    public required string Side { get; init; }            // BUY | SELL
    public required string Type { get; init; }            // MARKET LIMIT LIMIT_MAKER STOP_MARKET TAKE_PROFIT_MARKET (OKX: market limit post_only ioc fok)
    public decimal Quantity { get; set; }
    public decimal Price { get; init; }
    public decimal StopPrice { get; init; }
    public string TimeInForce { get; init; } = "GTC";
    public bool QuoteSized { get; init; }
    public bool ReduceOnly { get; init; }
    public bool ClosePosition { get; init; }
    public bool IsSwap { get; init; }                     // OKX SWAP instrument
    public string PosSide { get; init; } = "net";         // OKX net|long|short; Binance BOTH
    public string TdMode { get; init; } = "cash";
    public string ClientId { get; set; } = "";
    public long Id { get; set; }
    public string Status { get; set; } = "NEW";
    /// <summary>What the last change was, for user-data events: NEW, TRADE, CANCELED, EXPIRED.</summary>
    public string ExecType { get; set; } = "NEW";
    public decimal ExecutedBase { get; set; }
    public decimal ExecutedQuote { get; set; }
    public decimal AvgPrice { get; set; }
    public decimal Fee { get; set; }
    public string FeeAsset { get; set; } = "";
    public decimal LockedAmount { get; set; }
    public string LockedAsset { get; set; } = "";
    public long TradeId { get; set; }
    public decimal RealizedPnl { get; set; }
    public long Created { get; set; }
    public long Updated { get; set; }

    public bool IsOpen => Status is "NEW" or "PARTIALLY_FILLED";
}
