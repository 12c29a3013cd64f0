namespace Dalnono.Domain.Backtest.Enums;

/// <summary>
/// Причина закрытия позиции
/// </summary>
public enum CloseTradeReason
{
    /// <summary>
    /// Members have no explicit values, so their numbers follow declaration order. Inserting a
    /// member shifts every persisted integer after it.
    /// </summary>
    None,

    /// <summary>
    /// 固定止损
    /// </summary>
    StopLoss,
    
    /// <summary>
    /// 止盈
    /// </summary>
    TakeProfit,
    
    /// <summary>
    /// 移动止损
    /// </summary>
    TrailingStop,
    
    /// <summary>
    /// 交易信号平仓
    /// </summary>
    CloseSignal,

    /// <summary>
    /// 手动平仓
    /// </summary>
    ManualClose,

    /// <summary>
    /// 手动撤销未触发的挂单（止盈/止损指定撤销）
    /// </summary>
    ManualCanceled,

    /// <summary>
    /// Close from time-based stop rules such as holding duration or cooldown.
    /// </summary>
    TimeStop,
    SellSignal = CloseSignal,
    ExitSignal = CloseSignal,
    TrailingStopLoss = TrailingStop,
    TimeStopLoss = TimeStop,
}
