namespace Dalnono.Application.Backtest.Abstractions;

/// <summary>
/// Resolves the execution topology inferred from normalized backtest input symbols.
/// Exactly one symbol means Standard; two or more symbols mean Portfolio.
/// </summary>
public static class BacktestExecutionModeResolver
{
    /// <summary>Infers Standard or Portfolio mode from normalized input symbols.</summary>
    public static BacktestExecutionMode Resolve(IReadOnlyList<string> normalizedSymbols)
    {
        // An empty list also resolves to Standard, because the check is Count <= 1; callers must
        // reject zero symbols themselves when that matters.
        ArgumentNullException.ThrowIfNull(normalizedSymbols);
        return normalizedSymbols.Count <= 1 ? BacktestExecutionMode.Standard : BacktestExecutionMode.Portfolio;
    }
}
