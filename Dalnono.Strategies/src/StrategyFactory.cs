/*
 * Builds an IStrategy from a template id and an optional loosely typed config dictionary, or
 * directly from a typed pipeline. Create normalizes the id and dispatches to a concrete strategy,
 * reading numeric settings through GetInt and, for the AST template, pulling and type-checking the
 * pipeline through RequireAstPipeline before handing it to CreateAstStrategy. Unknown ids throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using Dalnono.Domain.StrategyAst;
using Dalnono.Strategies.Abstractions;
using Dalnono.Strategies.BuiltIn;

namespace Dalnono.Strategies;

public static class StrategyFactory
{
    public static IStrategy Create(
        string strategyTemplateId,
        IReadOnlyDictionary<string, object>? config)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(strategyTemplateId);

        // Ids are trimmed and lower-cased, so " SmaCross " selects smacross; two spellings map to
        // the momentum strategy, and SMA periods default to 20 and 50 when absent or unreadable.
        return strategyTemplateId.Trim().ToLowerInvariant() switch
        {
            "alwaysbuyonce" => new AlwaysBuyOnceStrategy(),
            "smacross" => new SmaCrossStrategy(GetInt(config, "fastPeriod", 20), GetInt(config, "slowPeriod", 50)),
            "customdsl" => new CustomDslStrategy(config),
            "fiveminmomentum" => new FiveMinMomentumStrategy(config),
            "fiveminutemomentum" => new FiveMinMomentumStrategy(config),
            // The 'ast' arm reads the typed pipeline from the
            // `strategyDefinition` key inside the config dictionary.
            "ast" => CreateAstStrategy(RequireAstPipeline(config)),
            _ => throw new NotSupportedException(
                $"Unsupported strategy template '{strategyTemplateId}'.")
        };
    }

    /// <summary>
    /// Typed overload: constructs the AST pipeline runner directly from a
    /// caller-supplied <see cref="StrategyPipelineDefinition"/> without going
    /// through the <c>(id, IReadOnlyDictionary)</c> shape.
    /// </summary>
    public static IStrategy CreateAstStrategy(StrategyPipelineDefinition pipeline)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        return new AstStrategy(pipeline);
    }

    /// <summary>
    /// Local guard used only by the <c>"ast"</c> dictionary arm. Failure messages
    /// name the typed opt-in path so a developer who tried to look up a strategy
    /// by <c>strategyTemplateId</c> alone gets pointed at the right API.
    /// </summary>
    private static StrategyPipelineDefinition RequireAstPipeline(
        IReadOnlyDictionary<string, object>? config)
    {
        // Each guard throws InvalidOperationException instead of returning null, so a bad config
        // stops construction.
        if (config is null)
        {
            throw new InvalidOperationException(
                "The 'ast' strategyTemplateId requires a config dictionary with a "
                + "'strategyDefinition' value of type StrategyPipelineDefinition. Use "
                + "StrategyFactory.CreateAstStrategy(pipeline) for a typed opt-in path, or "
                + "pass a config dictionary like { [\"strategyDefinition\"] = pipeline }.");
        }

        if (!config.TryGetValue("strategyDefinition", out var rawValue))
        {
            throw new InvalidOperationException(
                "The 'ast' strategyTemplateId config dictionary is missing the "
                + "'strategyDefinition' key. Pass { [\"strategyDefinition\"] = pipeline } "
                + "or use StrategyFactory.CreateAstStrategy(pipeline) for a typed opt-in path.");
        }

        // An explicit null stored under the key also fails here and is reported as "null".
        if (rawValue is not StrategyPipelineDefinition typed)
        {
            throw new InvalidOperationException(
                "The 'ast' strategyTemplateId config 'strategyDefinition' value must be of "
                + "type StrategyPipelineDefinition, got "
                + $"{rawValue?.GetType().FullName ?? "null"}. Use "
                + "StrategyFactory.CreateAstStrategy(pipeline) for a typed opt-in path.");
        }

        return typed;
    }

    private static int GetInt(
        IReadOnlyDictionary<string, object>? config,
        string key,
        int fallback)
    {
        if (config is null)
        {
            return fallback;
        }

        // Keys are matched ignoring case by a linear scan, so "FASTPERIOD" finds fastPeriod; the
        // first matching key in enumeration order decides, and an unusable value returns the
        // fallback without checking later keys.
        foreach (var pair in config)
        {
            if (!string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Fractional numbers are truncated toward zero, so 20.9 becomes 20 and -3.7 becomes
            // -3; a string must parse as a whole integer, so "20.5" falls back.
            return pair.Value switch
            {
                int value => value,
                long value => (int)value,
                short value => value,
                byte value => value,
                double value => (int)value,
                float value => (int)value,
                decimal value => (int)value,
                string value when int.TryParse(value, out var parsed) => parsed,
                _ => fallback
            };
        }

        // A missing key yields the caller's default, as a null config does.
        return fallback;
    }
}
