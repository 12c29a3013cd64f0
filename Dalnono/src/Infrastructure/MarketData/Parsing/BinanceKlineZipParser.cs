/*
 * Streams candles from the first .csv entry of a kline zip archive, one candle per text line. An
 * archive without a csv entry yields nothing. A line is skipped without any report if it is blank,
 * has fewer than eleven columns, has any field that fails to parse, or throws while its candle is
 * built. Both time columns go through TryParseUnixTimestamp, which uses NormalizeUnixMilliseconds
 * to turn seconds, milliseconds or finer-grained stamps into milliseconds.
 */
using System.Globalization;
using System.IO.Compression;
using Dalnono.Application.MarketData.Abstractions;
using Dalnono.Domain.Market.Entities;


namespace Dalnono.Infrastructure.MarketData.Parsing;

public sealed class BinanceKlineZipParser : IKlineZipParser
{
    /// <summary>
    /// Together with the next constant, bounds the millisecond range that
    /// DateTimeOffset.FromUnixTimeMilliseconds accepts; values outside it make that call throw.
    /// </summary>
    private const long MinUnixMilliseconds = -62135596800000;
    private const long MaxUnixMilliseconds = 253402300799999;

    public async IAsyncEnumerable<Candle> ParseAsync(
        string zipFilePath,
        string marketType,
        string symbol,
        string interval,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var archive = ZipFile.OpenRead(zipFilePath);

        // The match is case-insensitive, and any later csv entries are ignored.
        var csvEntry = archive.Entries.FirstOrDefault(e =>
            e.FullName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase));

        if (csvEntry is null)
            yield break;

        await using var stream = csvEntry.Open();

        using var reader = new StreamReader(stream);

        // A header row such as one starting with a column name fails the long parse of column 0
        // and is skipped like any bad line.
        while (!reader.EndOfStream)
        {
            cancellationToken.ThrowIfCancellationRequested();

            Candle? candle = null;

            var line = await reader.ReadLineAsync();

            if (string.IsNullOrWhiteSpace(line))
                continue;

            try
            {
                var cols = line.Split(',');

                // Columns used are open time (0), open, high, low, close, volume (1–5), close time
                // (6), quote volume (7), trade count (8) and taker buy base and quote volumes (9,
                // 10); any columns past the eleventh are ignored.
                if (cols.Length < 11)
                    continue;

                if (!TryParseUnixTimestamp(cols[0], out var openTime))
                    continue;

                if (!TryParseUnixTimestamp(cols[6], out var closeTime))
                    continue;

                // The number fields use invariant culture, so '.' is the decimal separator
                // whatever the machine's locale.
                if (!decimal.TryParse(
                        cols[1],
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out var open))
                    continue;

                if (!decimal.TryParse(
                        cols[2],
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out var high))
                    continue;

                if (!decimal.TryParse(
                        cols[3],
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out var low))
                    continue;

                if (!decimal.TryParse(
                        cols[4],
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out var close))
                    continue;

                if (!decimal.TryParse(
                        cols[5],
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out var volume))
                    continue;

                if (!decimal.TryParse(
                        cols[7],
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out var quoteAssetVolume))
                    continue;

                if (!long.TryParse(
                        cols[8],
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out var tradeCount))
                    continue;

                if (!decimal.TryParse(
                        cols[9],
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out var takerBuyBaseAssetVolume))
                    continue;

                if (!decimal.TryParse(
                        cols[10],
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out var takerBuyQuoteAssetVolume))
                    continue;

                candle = new Candle
                {
                    Market = marketType,
                    Symbol = symbol,
                    Interval = interval,

                    OpenTime = openTime.UtcDateTime,
                    Open = open,
                    High = high,
                    Low = low,
                    Close = close,
                    Volume = volume,
                    CloseTime = closeTime.UtcDateTime,

                    QuoteAssetVolume = quoteAssetVolume,
                    TradeCount = tradeCount,
                    TakerBuyBaseAssetVolume = takerBuyBaseAssetVolume,
                    TakerBuyQuoteAssetVolume = takerBuyQuoteAssetVolume
                };
            }
            catch
            {
                // Swallows anything thrown while the candle is built, so one bad row never ends
                // the whole stream.
                continue;
            }

            if (candle is null)
                continue;

            yield return candle;
        }
    }
    /// <summary>
    /// Parses the raw text as a long, normalizes it to milliseconds and range-checks it; value is
    /// left at default whenever this returns false.
    /// </summary>
    private static bool TryParseUnixTimestamp(
    string raw,
    out DateTimeOffset value)
    {
        value = default;

        if (!long.TryParse(
                raw,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var parsed))
        {
            return false;
        }

        var normalized = NormalizeUnixMilliseconds(parsed);

        if (normalized < MinUnixMilliseconds ||
            normalized > MaxUnixMilliseconds)
        {
            return false;
        }

        // The result has a zero offset, so its UtcDateTime is the same instant.
        value = DateTimeOffset.FromUnixTimeMilliseconds(normalized);

        return true;
    }

    /// <summary>
    /// Divides by 1000 until the value fits the accepted range, then treats any magnitude below
    /// 100,000,000,000 as seconds. Example: the microsecond stamp 1,700,000,000,000,000 exceeds the
    /// maximum, so one division gives 1,700,000,000,000, which is kept as milliseconds. The seconds
    /// stamp 1,700,000,000 skips the loop and becomes 1,700,000,000,000.
    /// </summary>
    private static long NormalizeUnixMilliseconds(long timestamp)
    {
        var value = timestamp;

        while (value > MaxUnixMilliseconds || value < MinUnixMilliseconds)
        {
            // Integer division truncates toward zero, so the loop always ends.
            value /= 1000;
        }

        if (Math.Abs(value) < 100_000_000_000L)
        {
            value *= 1000;
        }

        return value;
    }
}
