/*
 * Signal values run from 0 to 8, and most names are aliases; for example, Long, Short, SellShort
 * and OpenShort map to existing values, with Short, SellShort and OpenShort all equal to Sell (2).
 */
namespace Dalnono.Domain.Signals;

public enum SignalType
{
    None = 0,
    Buy = 1,
    Sell = 2,
    CloseLong = 3,
    CloseShort = 4,
    Hold = None,
    NoAction = None,
    OpenLong = Buy,
    OpenShort = Sell,
    Long = Buy,
    Short = Sell,
    SellShort = Sell,
    ExitLong = CloseLong,
    ExitShort = CloseShort,
    BuyToCover = CloseShort,
    Cover = CloseShort,
    Open = 5,
    Add = 6,
    Close = 7,
    CancelAll = 8,
}
