namespace Dalnono.Application.Backtest.Abstractions;

/// <summary>
/// One effective live-type interval after coverage-aware range decomposition.
/// Stored as immutable time boundaries only.
/// </summary>
public sealed record BacktestActiveInterval(
    DateTimeOffset Start,
    DateTimeOffset End);
