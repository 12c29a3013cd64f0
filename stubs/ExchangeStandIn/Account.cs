// Stand-in for one exchange account per API key (Binance spot, Binance USD-M, OKX unified account),
// held in memory from its first use.
namespace ExchangeStandIn;

/// <summary>
/// Cash balances and, for margin venues, positions keyed by symbol (Binance one-way mode) or by
/// instId + "|" + posSide (OKX). A position's amount is signed and in base units.
/// </summary>
internal sealed class Account
{
    public sealed class Balance
    {
        public decimal Free;
        public decimal Locked;
    }

    public sealed class Position
    {
        public decimal Amount;
        public decimal Entry;
        public long Updated;
    }

    /// <summary>Starts with 10000 USDT, as a fresh test account.</summary>
    public Dictionary<string, Balance> Balances { get; } = new() { ["USDT"] = new Balance { Free = 10000m } };

    public Dictionary<string, Position> Positions { get; } = new();

    public Dictionary<string, int> Leverage { get; } = new();

    /// <summary>OKX position mode: net_mode or long_short_mode.</summary>
    public string PositionMode { get; set; } = "net_mode";

    public long Updated { get; set; } = PriceModel.Now;

    public Balance Bal(string asset) => Balances.TryGetValue(asset, out var b) ? b : Balances[asset] = new Balance();

    public Position Pos(string key) => Positions.TryGetValue(key, out var p) ? p : Positions[key] = new Position();

    public int LeverageOf(string symbol) => Leverage.TryGetValue(symbol, out var l) ? l : 20;
}
