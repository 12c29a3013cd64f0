using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// State value domain semantic declaration.
/// The readable JSON contract uses this lookup contract instead of exposing a virtual field.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum StateFieldKind
{
    /// <summary>
    /// Bars since current entry fill.
    /// </summary>
    BarsSinceEntry = 0,

    /// <summary>
    /// Bars since current exit fill.
    /// </summary>
    BarsSinceExit = 1,

    /// <summary>
    /// Number of consecutive losing closed position outcomes.
    /// </summary>
    ConsecutiveLosses = 2,

    /// <summary>
    /// Current drawdown percentage from peak.
    /// </summary>
    CurrentDrawdownPercent = 3,

    /// <summary>
    /// Number of currently open positions (does not include pending entries).
    /// </summary>
    OpenPositionCount = 4,
}
