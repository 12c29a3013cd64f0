/*
 * Reads a comma-separated trade list, from a file or from text, and turns each data row into an
 * ExternalTradeRecord tagged with the source "TradingView". ImportText splits the text into
 * non-blank lines and parses the first line as headers. It maps header names to column indexes
 * through normalized aliases, then parses every other line with the shared number, time and
 * direction helpers. Malformed input throws InvalidDataException naming the row and field, so one
 * bad row rejects the whole import rather than being skipped.
 */
using System.Globalization;
using System.Text;

namespace Dalnono.Backtest.ExternalValidation;

/// <summary>
/// One parsed trade; Direction is "Long", "Short" or the trimmed raw cell, and both times are
/// converted to UTC by ParseTime.
/// </summary>
public sealed record ExternalTradeRecord(
    string Source,
    int TradeNo,
    string? Symbol,
    string Direction,
    DateTimeOffset EntryTime,
    DateTimeOffset ExitTime,
    decimal EntryPrice,
    decimal ExitPrice,
    decimal Quantity,
    decimal Profit);

public sealed class TradingViewTradeCsvImporter
{
    private const string SourceName = "TradingView";

    public IReadOnlyList<ExternalTradeRecord> Import(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("TradingView trade CSV was not found.", path);
        }

        // The whole file is read as UTF-8 and handed to ImportText, so file and text imports share
        // one parsing path.
        return ImportText(File.ReadAllText(path, Encoding.UTF8));
    }

    public IReadOnlyList<ExternalTradeRecord> ImportText(string csvText)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(csvText);
        // CRLF is replaced before lone CR, and blank lines are dropped anywhere in the text.
        // Because the text is split on line breaks first, each record must sit on one physical
        // line. Row numbers in error messages count non-blank lines, with the header as row 1.
        var lines = csvText
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToArray();
        // A header line alone is rejected as well, so at least one data row is required.
        if (lines.Length < 2)
        {
            throw new InvalidDataException("TradingView Strategy Tester List of Trades CSV is empty or missing data rows.");
        }

        var headers = ParseCsvLine(lines[0]);
        var columns = BuildColumnMap(headers);
        var records = new List<ExternalTradeRecord>(lines.Length - 1);
        for (var rowIndex = 1; rowIndex < lines.Length; rowIndex++)
        {
            var values = ParseCsvLine(lines[rowIndex]);
            // Requiring exactly the header's field count also keeps every column index from
            // BuildColumnMap in range for Get.
            if (values.Count != headers.Count)
            {
                throw new InvalidDataException($"TradingView Strategy Tester List of Trades CSV row {rowIndex + 1} has {values.Count} fields but header has {headers.Count}.");
            }

            records.Add(new ExternalTradeRecord(
                SourceName,
                ParseInt(Get(values, columns.TradeNo), "trade number", rowIndex + 1),
                columns.Symbol is null ? null : NullIfEmpty(Get(values, columns.Symbol.Value)),
                NormalizeDirection(Get(values, columns.Direction)),
                ParseTime(Get(values, columns.EntryTime), "entry time", rowIndex + 1),
                ParseTime(Get(values, columns.ExitTime), "exit time", rowIndex + 1),
                ParseDecimal(Get(values, columns.EntryPrice), "entry price", rowIndex + 1),
                ParseDecimal(Get(values, columns.ExitPrice), "exit price", rowIndex + 1),
                ParseDecimal(Get(values, columns.Quantity), "quantity/contracts", rowIndex + 1),
                ParseDecimal(Get(values, columns.Profit), "profit/PnL", rowIndex + 1)));
        }

        return records;
    }

    private static TradingViewTradeColumns BuildColumnMap(IReadOnlyList<string> headers)
    {
        // If two headers normalize to the same key, the first column's index is kept; for example,
        // "Entry Price" and "entry-price" both become "entryprice".
        var normalized = headers
            .Select((header, index) => new { Header = NormalizeHeader(header), Index = index })
            .GroupBy(item => item.Header, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Index, StringComparer.OrdinalIgnoreCase);

        // Within each field, aliases are tried in the listed order and the first present header
        // wins. For example, with both "Entry Time" and "Entry Date" present, "entrytime" is
        // chosen.
        return new TradingViewTradeColumns(
            Required(normalized, "trade number", "tradeno", "trade", "number", "id", "#"),
            Required(normalized, "type/direction", "type", "direction", "side", "order"),
            Required(normalized, "entry time", "entrytime", "entrydatetime", "entrydate", "entrydatetimeutc"),
            Required(normalized, "exit time", "exittime", "exitdatetime", "exitdate", "exitdatetimeutc"),
            Required(normalized, "entry price", "entryprice", "entry", "entrypriceusdt"),
            Required(normalized, "exit price", "exitprice", "exit", "exitpriceusdt"),
            Required(normalized, "quantity/contracts", "quantity", "qty", "contracts", "contract", "size"),
            Required(normalized, "profit/PnL", "profit", "pnl", "netprofit", "netpnl"),
            Optional(normalized, "symbol", "ticker", "instrument"));
    }

    /// <summary>
    /// Returns the index of the first alias found; fieldName is used only in the exception message.
    /// </summary>
    private static int Required(
        IReadOnlyDictionary<string, int> columns,
        string fieldName,
        params string[] aliases)
    {
        foreach (var alias in aliases)
        {
            if (columns.TryGetValue(alias, out var index))
            {
                return index;
            }
        }

        throw new InvalidDataException(
            $"TradingView Strategy Tester List of Trades CSV is missing required field '{fieldName}'. " +
            "Check that the CSV was exported from Strategy Tester List of Trades.");
    }

    /// <summary>
    /// Same lookup as Required, but a missing column yields null instead of throwing.
    /// </summary>
    private static int? Optional(
        IReadOnlyDictionary<string, int> columns,
        params string[] aliases)
    {
        foreach (var alias in aliases)
        {
            if (columns.TryGetValue(alias, out var index))
            {
                return index;
            }
        }

        return null;
    }

    /// <summary>
    /// Lowercases with the invariant culture and keeps only letters and digits, so "Qty." becomes
    /// "qty" and "Entry Time (UTC)" becomes "entrytimeutc".
    /// </summary>
    private static string NormalizeHeader(string header)
    {
        var builder = new StringBuilder(header.Length);
        var lower = header.Trim().ToLowerInvariant();
        foreach (var character in lower)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Splits on commas outside quotes. Quote characters themselves are never kept, and each field
    /// is trimmed, including spaces that were inside quotes. For example, "1,234.5",x yields
    /// 1,234.5 and x, and a trailing comma yields an empty last field.
    /// </summary>
    private static IReadOnlyList<string> ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                // A doubled quote counts as a literal quote only inside a quoted section; outside
                // one, "" just opens and closes, adding nothing.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                    continue;
                }

                inQuotes = !inQuotes;
                continue;
            }

            if (ch == ',' && !inQuotes)
            {
                fields.Add(current.ToString().Trim());
                current.Clear();
                continue;
            }

            current.Append(ch);
        }

        // An odd number of unescaped quotes leaves inQuotes set at the end of the line.
        if (inQuotes)
        {
            throw new InvalidDataException("TradingView Strategy Tester List of Trades CSV contains an unterminated quoted field.");
        }

        fields.Add(current.ToString().Trim());
        return fields;
    }

    private static string Get(IReadOnlyList<string> values, int index) => values[index];

    private static string? NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Uses substring matching, so "Entry Long" gives Long and "Exit Sell" gives Short. Long and
    /// buy are checked first, so text containing both "buy" and "short" becomes Long.
    /// </summary>
    private static string NormalizeDirection(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized.Contains("long", StringComparison.Ordinal) || normalized.Contains("buy", StringComparison.Ordinal))
        {
            return "Long";
        }

        if (normalized.Contains("short", StringComparison.Ordinal) || normalized.Contains("sell", StringComparison.Ordinal))
        {
            return "Short";
        }

        return value.Trim();
    }

    private static int ParseInt(string value, string fieldName, int rowNumber)
    {
        // Integer style allows only a sign and digits, so a cleaned "3.0" fails and throws.
        if (int.TryParse(CleanNumeric(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }

        throw new InvalidDataException($"TradingView trade CSV row {rowNumber} has invalid {fieldName}: '{value}'.");
    }

    private static decimal ParseDecimal(string value, string fieldName, int rowNumber)
    {
        // Number style accepts a leading sign and a decimal point on the cleaned text.
        if (decimal.TryParse(CleanNumeric(value), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }

        throw new InvalidDataException($"TradingView trade CSV row {rowNumber} has invalid {fieldName}: '{value}'.");
    }

    /// <summary>
    /// Wrapping parentheses mark a negative amount. Then every character other than digits, '.',
    /// '-', '+' and ',' is dropped, and commas are removed as thousands separators. For example,
    /// "(1,234.50 USDT)" becomes "1,234.50 USDT", then "1,234.50", then "-1234.50".
    /// </summary>
    private static string CleanNumeric(string value)
    {
        var trimmed = value.Trim();
        var negative = trimmed.StartsWith('(') && trimmed.EndsWith(')');
        if (negative)
        {
            trimmed = trimmed[1..^1];
        }

        var builder = new StringBuilder(trimmed.Length);
        foreach (var character in trimmed)
        {
            if (char.IsDigit(character) || character is '.' or '-' or '+' or ',')
            {
                builder.Append(character);
            }
        }

        var cleaned = builder.ToString().Replace(",", string.Empty, StringComparison.Ordinal);
        return negative ? "-" + cleaned : cleaned;
    }

    private static DateTimeOffset ParseTime(string value, string fieldName, int rowNumber)
    {
        // A time without an offset is taken as UTC, and one with an offset is shifted to UTC, so
        // 10:00+02:00 becomes 08:00 with a zero offset.
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
        {
            return parsed.ToUniversalTime();
        }

        throw new InvalidDataException($"TradingView trade CSV row {rowNumber} has invalid {fieldName}: '{value}'.");
    }

    /// <summary>
    /// Column positions resolved once from the header and reused for every row; Symbol is null when
    /// no symbol column was found.
    /// </summary>
    private sealed record TradingViewTradeColumns(
        int TradeNo,
        int Direction,
        int EntryTime,
        int ExitTime,
        int EntryPrice,
        int ExitPrice,
        int Quantity,
        int Profit,
        int? Symbol);
}
