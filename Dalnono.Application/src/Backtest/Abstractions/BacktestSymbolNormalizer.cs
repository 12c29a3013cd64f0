namespace Dalnono.Application.Backtest.Abstractions;

/// <summary>
/// Normalizes the symbol input of a backtest into a single distinct, upper-case symbol list.
/// </summary>
public static class BacktestSymbolNormalizer
{
    /// <summary>Uses the symbol list when present, otherwise the single symbol; trims, upper-cases and removes blanks and duplicates.</summary>
    public static IReadOnlyList<string> Normalize(string symbol, IReadOnlyList<string>? symbols)
    {
        // A non-empty list wins and the single symbol is ignored; for example, symbol "eth" with
        // list ["btcusdt", " BTCUSDT "] gives ["BTCUSDT"]. Blank input gives an empty list.
        var source = symbols is { Count: > 0 } ? symbols : string.IsNullOrWhiteSpace(symbol) ? Array.Empty<string>() : new[] { symbol };
        return source
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim().ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
