/*
 * Describes one order to send live as an immutable record, covering bot, credential, venue,
 * symbol, side, size, reference price, paper-realism settings, UmLeverage, UmReduceOnly and a
 * reason.
 */
using Dalnono.Domain.Market;
using Dalnono.Domain.Trading;

namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// If callers omit the trailing parameters, the order is a market order with no extra prices,
/// bracket, order book or original id, and Intent is Unknown.
/// </summary>
public sealed record LiveOrderRequest(
    string BotId,
    string CredentialId,
    string ClientOrderId,
    string Exchange,
    string MarketType,
    string Symbol,
    string Timeframe,
    OrderSide Side,
    decimal Quantity,
    decimal ReferencePrice,
    DateTimeOffset RequestedAt,
    bool PaperRealismEnabled,
    decimal PaperFeeRatePercent,
    decimal PaperSlippageBps,
    int UmLeverage,
    bool UmReduceOnly,
    string Reason,
    OrderType OrderType = OrderType.Market,
    decimal? LimitPrice = null,
    decimal? StopPrice = null,
    decimal? TakeProfitPrice = null,
    BracketOrderRequest? Bracket = null,
    OrderBookSnapshot? OrderBook = null,
    string? OriginalClientOrderId = null,
    LiveOrderIntent Intent = LiveOrderIntent.Unknown);
