using System.Runtime.CompilerServices;

namespace Dalnono.Infrastructure.MarketData.Binance;

/// <summary>
/// Named constants for Binance kline CSV column positions.
///
/// Binance CSV column order:
///
///   0  open_time                   – candle open, Unix timestamp in milliseconds
///   1  open                        – open price  (quote asset)
///   2  high                        – high price  (quote asset)
///   3  low                         – low price   (quote asset)
///   4  close                       – close price (quote asset)
///   5  volume                      – base-asset volume
///   6  close_time                  – candle close, Unix timestamp in milliseconds
///   7  quote_asset_volume          – quote-asset volume
///   8  number_of_trades            – trade count
///   9  taker_buy_base_asset_volume
///  10  taker_buy_quote_asset_volume
/// </summary>
public static class BinanceCsvSchema
{
    /// <summary>
    /// Both timestamp columns are Unix milliseconds; column 6 is the close time used for
    /// candle-close notifications.
    /// </summary>
    public const int OpenTime = 0;
    public const int Open = 1;
    public const int High = 2;
    public const int Low = 3;
    public const int Close = 4;
    /// <summary>
    /// Volume is in the base asset, whereas QuoteAssetVolume is in the quote asset.
    /// </summary>
    public const int Volume = 5;
    public const int CloseTime = 6;
    public const int QuoteAssetVolume = 7;
    public const int TradeCount = 8;
    public const int TakerBuyBaseAssetVolume = 9;
    public const int TakerBuyQuoteAssetVolume = 10;
}
