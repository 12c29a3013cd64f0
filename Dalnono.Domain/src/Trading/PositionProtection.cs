/*
 * Holds, as one immutable value, a trading position's entry data together with the settings and
 * current levels of the exit rules it can carry.
 */
namespace Dalnono.Domain.Trading;

/// <summary>
/// As a positional record, its properties are init-only and equal field values compare equal, so
/// levels such as BestPrice or TrailingStopPrice change only through a copy made with a
/// with-expression. Parameters from TrailingActivationProfitPercent onward default to null, false
/// or zero, so callers may omit them.
/// </summary>
public sealed record PositionProtection(
    decimal EntryPrice,
    DateTimeOffset? EntryTime,
    decimal? StopLossPrice,
    bool IsAtrStopLoss,
    int? AtrStopLossPeriod,
    decimal? AtrStopLossMultiplier,
    bool IsStructureStopLoss,
    bool IsTrailingStructureStopLoss,
    int? StructureLeftBars,
    int? StructureRightBars,
    StructureStopLossBufferType? StructureBufferType,
    decimal? StructureBufferPercent,
    decimal? StructureReferencePrice,
    decimal? TakeProfitPrice,
    int? TimeStopMinutes,
    decimal? TrailingStopPrice,
    decimal BestPrice,
    decimal? TrailingTakeProfitPercent,
    bool IsMaxLossCap,
    decimal? MaxLossCapPercent,
    decimal? TrailingActivationProfitPercent = null,
    decimal? TrailingDrawdownPercent = null,
    bool IsMovingAverageStopLoss = false,
    int? MovingAverageStopLossPeriod = null,
    int? MovingAverageStopLossConfirmationBars = null,
    decimal? MovingAverageStopLossBufferPercent = null,
    decimal? MovingAverageStopLossPrice = null,
    int MovingAverageStopLossBreachBars = 0,
    int? MaxHoldingBars = null
);
