/*
 * Holds the state of one open position: its id, entry rate, fee and amount, the entry candle and
 * info texts, the direction, optional protection and an optional index of the entry candle.
 * EntryCandle and EntryInfos start as empty instances rather than null.
 */
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Backtest.Enums;
using Dalnono.Domain.Trading;

namespace Dalnono.Domain.Backtest;

/// <summary>
/// Открыть持仓信息（используется для внутренних ограничений и白箱 логирования）
/// </summary>
public sealed class OpenPosition
{
    public Ulid Id { get; set; }
    public decimal EntryRate { get; set; }
    public decimal EntryFee { get; set; }
    public decimal EntryAmount { get; set; }
    public Candle EntryCandle { get; set; } = new();
    public List<string> EntryInfos { get; set; } = new();
    public TradeDirection Direction { get; set; }
    public PositionProtection? Protection { get; set; }
    public int? EntryCandleIndex { get; set; }
}
