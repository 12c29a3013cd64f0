/*
 * Event kinds start at 1, so a default value of 0 matches no named member. The last five names are
 * aliases that share existing values.
 */
namespace Dalnono.Domain.Backtest.Enums;

public enum TradeEventType
{
    OpenLong = 1,
    OpenShort = 2,
    CloseBySignal = 3,
    CloseByStopLoss = 4,
    CloseByTakeProfit = 5,
    CloseByTrailingStop = 6,
    FilterBlocked = 7,
    Rejected = FilterBlocked,
    Loss = CloseByStopLoss,
    Win = CloseByTakeProfit,
    TrailingStopLoss = CloseByTrailingStop,
    Close = CloseBySignal,
}
