// Stand-in for Binance's public kline archive (data.binance.vision): monthly and daily zip files of
// kline CSVs for spot, USD-M (futures/um) and COIN-M (futures/cm), plus their .CHECKSUM files.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace ExchangeStandIn;

/// <summary>
/// GET /data/{spot|futures/um|futures/cm}/{monthly|daily}/klines/{SYM}/{iv}/{SYM}-{iv}-{yyyy-MM|yyyy-MM-dd}.zip
/// gives a zip holding one header-less CSV of the period's candles: open_time(ms), open, high, low, close,
/// volume, close_time, quote_volume, trades, taker_buy_base, taker_buy_quote, ignore. A period that has
/// not fully ended (UTC), or starts before 2017, is 404 like a file not published yet.
/// </summary>
internal static class ArchiveRoutes
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/data/spot/{period}/klines/{symbol}/{interval}/{file}", (string period, string symbol, string interval, string file) =>
            Serve("spot", period, symbol, interval, file));
        app.MapGet("/data/futures/{market}/{period}/klines/{symbol}/{interval}/{file}", (string market, string period, string symbol, string interval, string file) =>
            market is "um" or "cm" ? Serve(market, period, symbol, interval, file) : NotFound());
    }

    private static IResult Serve(string market, string period, string symbol, string interval, string file)
    {
        var checksum = file.EndsWith(".CHECKSUM", StringComparison.Ordinal);
        var zipName = checksum ? file[..^".CHECKSUM".Length] : file;
        var prefix = $"{symbol}-{interval}-";
        if (!zipName.StartsWith(prefix, StringComparison.Ordinal) || !zipName.EndsWith(".zip", StringComparison.Ordinal)) return NotFound();
        var stamp = zipName[prefix.Length..^4];
        var venue = market == "spot" ? "spot" : market == "um" ? "usdm" : "coinm";
        var spec = BinanceRoutes.SpecOf(symbol, venue);
        var iv = KlineInterval.ParseBinance(interval);
        if (spec is null || iv is null || (iv.Ms == 1000 && market != "spot")) return NotFound();

        DateTime start, end;
        if (period == "monthly" && DateTime.TryParseExact(stamp, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out start))
            end = start.AddMonths(1);
        else if (period == "daily" && DateTime.TryParseExact(stamp, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out start))
            end = start.AddDays(1);
        else
            return NotFound();
        if (start.Year < 2017 || end > DateTime.UtcNow) return NotFound();

        var zip = BuildZip(spec, iv, new DateTimeOffset(start, TimeSpan.Zero).ToUnixTimeMilliseconds(),
            new DateTimeOffset(end, TimeSpan.Zero).ToUnixTimeMilliseconds(), zipName[..^4] + ".csv");
        if (checksum)
            return Results.Text($"{Convert.ToHexStringLower(SHA256.HashData(zip))}  {zipName}\n", "text/plain");
        return Results.File(zip, "application/zip", zipName);
    }

    /// <summary>Candles whose open time falls in [from, to); a 1w/1M candle belongs to the file its open time is in.</summary>
    private static byte[] BuildZip(SymbolSpec spec, KlineInterval iv, long from, long to, string csvName)
    {
        var sb = new StringBuilder();
        var now = PriceModel.Now;
        var first = iv.Floor(from) < from ? iv.Next(iv.Floor(from)) : iv.Floor(from);
        for (var open = first; open < to; open = iv.Next(open))
        {
            var k = PriceModel.Candle(spec, iv, open, now);
            if (!k.IsClosed) break;
            sb.Append(k.OpenTime).Append(',').Append(spec.Px(k.Open)).Append(',').Append(spec.Px(k.High)).Append(',').Append(spec.Px(k.Low)).Append(',')
              .Append(spec.Px(k.Close)).Append(',').Append(spec.Qty(k.Volume)).Append(',').Append(k.CloseTime).Append(',').Append(spec.Qty(k.QuoteVolume)).Append(',')
              .Append(k.Trades).Append(',').Append(spec.Qty(k.TakerBuyVolume)).Append(',').Append(spec.Qty(k.TakerBuyQuoteVolume)).Append(",0\n");
        }
        using var ms = new MemoryStream();
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            var entry = archive.CreateEntry(csvName, CompressionLevel.Fastest);
            using var w = new StreamWriter(entry.Open(), new UTF8Encoding(false));
            w.Write(sb.ToString());
        }
        return ms.ToArray();
    }

    private static IResult NotFound() => Results.Text("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Error><Code>NoSuchKey</Code><Message>The specified key does not exist.</Message></Error>", "application/xml", statusCode: 404);
}
