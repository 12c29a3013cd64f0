// Stand-in for one Binance kline / OKX candle as the exchanges serve it (REST, WebSocket, archive).
namespace ExchangeStandIn;

/// <summary>
/// One candle of the stand-in price model. Prices and volumes are doubles here and are rounded to the
/// symbol's tick and step only when written out, so every route formats the same candle the same way.
/// </summary>
internal sealed record KlineCandle(
    long OpenTime, long CloseTime, double Open, double High, double Low, double Close,
    double Volume, double QuoteVolume, long Trades, double TakerBuyVolume, double TakerBuyQuoteVolume, bool IsClosed);
