using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;

namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// Node-based strategy pipeline slices (Data → Filter (+ sizing) → Signal → Risk).
///
/// <para>
/// <see cref="SourceAst"/> is retained so edit paths can round-trip the original AST.
/// </para>
/// </summary>
public sealed record StrategyPipelineDefinition
{
    public string? Id { get; init; }

    public string? Name { get; init; }

    public DataNodeConfig Data { get; init; } = new();

    public FilterNodeConfig Filter { get; init; } = new();

    public SignalNodeConfig Signal { get; init; } = new();

    public RiskNodeConfig Risk { get; init; } = new();

    public PositionSizingNodeConfig PositionSizing { get; init; } = new();

    /// <summary>
    /// When set, ResolveExecutableStartupAst returns this as-is instead of rebuilding from the
    /// slices.
    /// </summary>
    public StrategyAst? SourceAst { get; init; }
}

/// <summary>
/// Defaults match the fallbacks FromAst applies to blank market context values.
/// </summary>
public sealed record DataNodeConfig
{
    public string MarketType { get; init; } = "spot";

    public string Symbol { get; init; } = "BTCUSDT";

    public string Timeframe { get; init; } = "1h";

    public PriceFieldKind PriceSource { get; init; } = PriceFieldKind.Close;
}

/// <summary>
/// Condition comes from the editor graph filter gate; MarketFilter holds the normalized trade
/// filter options.
/// </summary>
public sealed record FilterNodeConfig
{
    public bool Enabled { get; init; }

    public ConditionNodeAst? Condition { get; init; }

    public TradeFilterOptions? MarketFilter { get; init; }
}
