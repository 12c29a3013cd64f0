// Stand-in for the symbol rules of Binance exchangeInfo and OKX public/instruments: which symbols
// exist, their base/quote assets, tick size and lot step.
using System.Globalization;
using System.Text.RegularExpressions;

namespace ExchangeStandIn;

/// <summary>
/// A symbol the stand-in trades. Every venue shares one price series per base/quote pair (key "BTCUSDT"),
/// so Binance BTCUSDT, USD-M BTCUSDT, COIN-M BTCUSD_PERP, OKX BTC-USDT and BTC-USDT-SWAP move together.
/// </summary>
internal sealed record SymbolSpec(string Key, string Base, string Quote, double BasePrice, int PriceDecimals, int QtyDecimals)
{
    private static readonly string[] Quotes = ["FDUSD", "USDT", "USDC", "BUSD", "TUSD", "USD", "BTC", "ETH", "BNB", "EUR", "TRY"];
    private static readonly Dictionary<string, double> UsdPrices = new()
    {
        ["BTC"] = 60000, ["ETH"] = 3000, ["BNB"] = 600, ["SOL"] = 150, ["XRP"] = 0.6, ["DOGE"] = 0.15, ["ADA"] = 0.45,
        ["LTC"] = 80, ["TRX"] = 0.12, ["DOT"] = 7, ["LINK"] = 15, ["AVAX"] = 35, ["EUR"] = 1.08, ["TRY"] = 0.03,
        ["USDT"] = 1, ["USDC"] = 1, ["FDUSD"] = 1, ["BUSD"] = 1, ["TUSD"] = 1, ["USD"] = 1,
    };

    /// <summary>Symbols listed by exchangeInfo / instruments when no symbol is asked for.</summary>
    public static readonly string[] Listed = ["BTCUSDT", "ETHUSDT", "BNBUSDT", "SOLUSDT", "XRPUSDT", "DOGEUSDT", "ADAUSDT", "LTCUSDT", "ETHBTC", "BTCUSDC"];

    /// <summary>Hash of the pair that phases its price series.</summary>
    public ulong Seed { get; } = PriceModel.Seed(Key);

    public string PriceFormat => "F" + PriceDecimals;
    public decimal Tick => Pow10(-PriceDecimals);
    public decimal Step => Pow10(-QtyDecimals);
    /// <summary>USD-M lot step: two decimals coarser than spot (BTCUSDT 0.001).</summary>
    public int FuturesQtyDecimals => Math.Max(0, QtyDecimals - 2);

    /// <summary>
    /// Parses a Binance symbol (BTCUSDT, BTCUSD_PERP) or OKX instId (BTC-USDT, BTC-USDT-SWAP) into the
    /// shared spec, or null when it names no pair the stand-in knows how to split.
    /// </summary>
    public static SymbolSpec? Find(string? symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol)) return null;
        string b, q;
        if (symbol.Contains('-'))
        {
            var m = Regex.Match(symbol, "^([A-Z0-9]{2,10})-([A-Z]{3,5})(-SWAP)?$");
            if (!m.Success || !Quotes.Contains(m.Groups[2].Value)) return null;
            (b, q) = (m.Groups[1].Value, m.Groups[2].Value);
        }
        else
        {
            var s = symbol.EndsWith("_PERP", StringComparison.Ordinal) ? symbol[..^5] : symbol;
            if (!Regex.IsMatch(s, "^[A-Z0-9]{4,20}$")) return null;
            q = Quotes.FirstOrDefault(x => s.EndsWith(x, StringComparison.Ordinal) && s.Length - x.Length >= 2) ?? "";
            if (q.Length == 0) return null;
            b = s[..^q.Length];
        }
        if (q == "USD") q = "USDT"; // inverse and USD-quoted pairs follow the USDT series
        var price = UsdPrice(b) / UsdPrice(q);
        var mag = (int)Math.Floor(Math.Log10(price));
        var baseMag = (int)Math.Floor(Math.Log10(UsdPrice(b)));
        return new SymbolSpec(b + q, b, q, price, Math.Clamp(5 - mag, 2, 8), Math.Clamp(baseMag + 1, 0, 8));
    }

    /// <summary>OKX spot instId of this pair.</summary>
    public string OkxSpot => Base + "-" + Quote;
    /// <summary>OKX linear swap instId of this pair.</summary>
    public string OkxSwap => Base + "-" + Quote + "-SWAP";
    /// <summary>OKX swap contract value in base currency: 0.01 BTC, 0.1 ETH, else about 10-100 quote per contract.</summary>
    public decimal ContractValue => Base switch
    {
        "BTC" => 0.01m,
        "ETH" => 0.1m,
        _ => Pow10((int)Math.Floor(Math.Log10(100 / UsdPrice(Base))))
    };

    public string Px(double v) => Math.Round(v, PriceDecimals).ToString(PriceFormat, CultureInfo.InvariantCulture);
    public string Qty(double v) => Math.Round(v, 8).ToString("F8", CultureInfo.InvariantCulture);
    public decimal RoundPx(double v) => Math.Round((decimal)v, PriceDecimals);

    private static double UsdPrice(string asset)
    {
        if (UsdPrices.TryGetValue(asset, out var p)) return p;
        var u = PriceModel.Unit(PriceModel.Seed(asset), 0, 99);
        return Math.Round(Math.Pow(10, -2 + 5 * u), 4); // 0.01 .. 1000
    }

    private static decimal Pow10(int e)
    {
        var r = 1m;
        for (var i = 0; i < Math.Abs(e); i++) r = e > 0 ? r * 10 : r / 10;
        return r;
    }
}
