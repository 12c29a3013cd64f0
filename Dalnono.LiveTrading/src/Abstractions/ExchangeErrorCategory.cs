namespace Dalnono.LiveTrading.Abstractions;

public enum ExchangeErrorCategory
{
    /// <summary>
    /// Success is the zero value and therefore the default of an unset category.
    /// </summary>
    Success,
    TransientRetryable,     // e.g. network timeout, 429 limit, internal error
    NeedsStatusQuery,       // unknown state, must check status
    NeedsCancelFirst,       // e.g OTOCO SL not cancelled before TP fills
    Terminal,               // e.g invalid parameters, insufficient margin
    OrderNotFound           // specific to cancel/query
}
