/*
 * Records a funding cost for one symbol at a timestamp, with an optional rate.
 */
namespace Dalnono.LiveTrading.Abstractions;

public sealed record LiveFundingUpdate(
    string Exchange,
    string MarketType,
    string Symbol,
    decimal Cost,
    DateTimeOffset Timestamp,
    decimal? Rate = null);
