/*
 * Two immutable records carry optional backtest settings; every parameter is nullable and defaults
 * to null, so callers set only the ones they name.
 */
namespace Dalnono.Application.Backtest;

/// <summary>
/// Values sit beside their enable flags, but nothing here checks ranges or flag consistency.
/// </summary>
public sealed record BacktestPositionProtectionOverrides(
    bool? EnableStopLoss = null,
    decimal? StopLossPercent = null,
    bool? EnableAtrStopLoss = null,
    int? AtrStopLossPeriod = null,
    decimal? AtrStopLossMultiplier = null,
    bool? EnableTakeProfit = null,
    decimal? TakeProfitPercent = null,
    bool? EnableTrailingTakeProfit = null,
    decimal? TrailingTakeProfitPercent = null,
    decimal? TrailingActivationProfitPercent = null,
    decimal? TrailingDrawdownPercent = null,
    bool? EnableTimeStop = null,
    int? TimeStopMinutes = null,
    bool? EnableMaxLossCap = null,
    decimal? MaxLossCapPercent = null);

/// <summary>
/// Nothing here requires MinAtrPercent to be below MaxAtrPercent.
/// </summary>
public sealed record BacktestTradeFilterOverrides(
    bool? Enabled = null,
    int? AtrPeriod = null,
    decimal? MinAtrPercent = null,
    decimal? MaxAtrPercent = null,
    bool? EnableAdxGuard = null,
    int? AdxPeriod = null,
    decimal? MinAdx = null);
