/*
 * Holds a fixed, in-memory catalog of the backtest strategy templates a caller can pick from. Each
 * entry has an id, display text and the configuration fields it accepts, with their value types
 * and defaults. The list is built once, when the class is first used, and the class never changes
 * it. GetAll hands out the whole list, and FindById looks up one entry by id. Nothing is read from
 * storage or configuration.
 */
using System.Collections.Generic;
using System.Linq;
using Dalnono.Application.Backtest.Abstractions;

namespace Dalnono.Application.Backtest;

public static class BacktestStrategyTemplateCatalog
{
    /// <summary>
    /// Four templates in a fixed order: SmaCross, AlwaysBuyOnce, CustomDsl and FiveMinMomentum.
    /// Templates that take no parameters use an empty field array rather than null, so callers can
    /// enumerate SupportedConfigFields without a null check. Ids should stay unique ignoring case,
    /// because FindById returns only the first match.
    /// </summary>
    private static readonly IReadOnlyList<StrategyTemplateDescriptor> Templates =
        new List<StrategyTemplateDescriptor>
        {
            new(
                Id: "SmaCross",
                DisplayName: "SMA Cross",
                Description: "Uses two simple moving averages and trades on crossover signals.",
                SupportedConfigFields: new List<StrategyConfigFieldDescriptor>
                {
                    new(Key: "fastPeriod", DisplayName: "Fast period", ValueType: "int", true, DefaultValue: 20, Description: "Shorter moving average window."),
                    new(Key: "slowPeriod", DisplayName: "Slow period", ValueType: "int", true, DefaultValue: 50, Description: "Longer moving average window.")
                }),
            new(
                Id: "AlwaysBuyOnce",
                DisplayName: "Always Buy Once",
                Description: "Opens a long position at the beginning and closes it on the final candle.",
                SupportedConfigFields: Array.Empty<StrategyConfigFieldDescriptor>()),
            new(
                Id: "CustomDsl",
                DisplayName: "Custom Strategy Lab",
                Description: "Executes a visual custom strategy built from MA and RSI conditions.",
                SupportedConfigFields: Array.Empty<StrategyConfigFieldDescriptor>()),
            new(
                Id: "FiveMinMomentum",
                DisplayName: "5-Min Momentum",
                Description: "EMA crossover on 5-min candles with RSI and volume confirmation. Supports long and short.",
                SupportedConfigFields: new List<StrategyConfigFieldDescriptor>
                {
                    new(Key: "fastPeriod", DisplayName: "Fast EMA period", ValueType: "int", true, DefaultValue: 9, Description: "Shorter EMA window for trend detection."),
                    new(Key: "slowPeriod", DisplayName: "Slow EMA period", ValueType: "int", true, DefaultValue: 21, Description: "Longer EMA window for trend baseline."),
                    new(Key: "rsiPeriod", DisplayName: "RSI period", ValueType: "int", true, DefaultValue: 14, Description: "RSI lookback for momentum filtering."),
                    new(Key: "volPeriod", DisplayName: "Volume SMA period", ValueType: "int", true, DefaultValue: 20, Description: "Volume moving average period."),
                    new(Key: "volMultiplier", DisplayName: "Volume multiplier", ValueType: "decimal", true, DefaultValue: 1.0, Description: "Entry requires volume > VolSMA * multiplier."),
                    new(Key: "longRsiThreshold", DisplayName: "Long RSI threshold", ValueType: "decimal", true, DefaultValue: 50, Description: "RSI must be above this to open long."),
                    new(Key: "shortRsiThreshold", DisplayName: "Short RSI threshold", ValueType: "decimal", true, DefaultValue: 50, Description: "RSI must be below this to open short."),
                    new(Key: "exitRsiOversold", DisplayName: "Exit oversold RSI", ValueType: "decimal", true, DefaultValue: 35, Description: "Close long when RSI falls below this."),
                    new(Key: "exitRsiOverbought", DisplayName: "Exit overbought RSI", ValueType: "decimal", true, DefaultValue: 65, Description: "Close short when RSI rises above this."),
                    new(Key: "direction", DisplayName: "Trading direction", ValueType: "string", true, DefaultValue: "both", Description: "'both', 'longOnly', or 'shortOnly'.")
                })
        };

    /// <summary>
    /// Returns the same list instance on every call, in declaration order.
    /// </summary>
    public static IReadOnlyList<StrategyTemplateDescriptor> GetAll() => Templates;

    /// <summary>
    /// Null, empty or whitespace ids return null without searching. Otherwise the first template
    /// whose Id matches ignoring case is returned, or null when none does. For example,
    /// "fivemINmomentum" finds the 5-Min Momentum entry. "SmaCross " with a trailing space finds
    /// nothing, because the id is not trimmed.
    /// </summary>
    public static StrategyTemplateDescriptor? FindById(string? id) =>
        string.IsNullOrWhiteSpace(id)
            ? null
            : Templates.FirstOrDefault(x => string.Equals(x.Id, id, System.StringComparison.OrdinalIgnoreCase));
}
