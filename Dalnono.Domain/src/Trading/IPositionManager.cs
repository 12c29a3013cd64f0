/*
 * Contract for creating position protection at entry and for checking later candles against that
 * protection.
 */
using Dalnono.Domain.Market.Entities;

namespace Dalnono.Domain.Trading;

public interface IPositionManager
{
    /// <summary>
    /// Candle history, current index, ATR and entry time are all optional inputs.
    /// </summary>
    PositionProtectionCreationResult CreateProtection(
        decimal entryPrice,
        bool isLong,
        PositionProtectionSettings settings,
        IReadOnlyList<Candle>? candles = null,
        int? currentIndex = null,
        decimal? atr = null,
        DateTimeOffset? entryTime = null);

    /// <summary>
    /// The candle list, current index and held bar count are optional.
    /// </summary>
    PositionEvaluationResult Evaluate(
        Candle candle,
        bool isLong,
        PositionProtection protection,
        IReadOnlyList<Candle>? candles = null,
        int? currentIndex = null,
        long? heldBars = null);
}
