namespace Dalnono.Host.Controllers;

/// <summary>
/// A TradingView "List of trades" CSV export, sent as text.
/// </summary>
public sealed record TradingViewCsvImportRequest(string CsvText);
