/*
 * Converts between strategy ASTs (or legacy template configurations) and the node-based pipeline
 * definition, and from pipelines back to executable ASTs and legacy execution mappings. FromLegacy
 * turns a legacy template into an AST and passes it to FromAst. FromAst fills each pipeline slice,
 * uses defaults where the market context has gaps, and keeps the AST as SourceAst. The filter
 * condition is read from an editor graph in the AST's extension data, where the text of a
 * filter-gate node is parsed into comparison, BETWEEN or NEAR conditions over literals, the close
 * price or indicator calls. All members are static and keep no state between calls.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;

namespace Dalnono.Domain.StrategyAst;

public static class StrategyPipelineAdapter
{
    /// <summary>
    /// The legacy converter receives only the template, risk and protection inputs; tradeFilter and
    /// moneyManagement skip that step and go straight to FromAst.
    /// </summary>
    public static StrategyPipelineDefinition FromLegacy(
        string strategyTemplateId,
        IReadOnlyDictionary<string, object> strategyConfig,
        global::Dalnono.Domain.Risk.RiskProfile? riskProfile = null,
        PositionProtectionSettings? positionProtection = null,
        TradeFilterOptions? tradeFilter = null,
        MoneyManagementConfig? moneyManagement = null,
        string? name = null,
        MarketContextAst? marketContext = null)
    {
        var ast = LegacyStrategyToAstAdapter.Convert(
            strategyTemplateId,
            strategyConfig,
            riskProfile,
            positionProtection,
            name,
            marketContext);

        return FromAst(ast, tradeFilter, moneyManagement);
    }

    public static StrategyPipelineDefinition FromAst(
        StrategyAst ast,
        TradeFilterOptions? tradeFilter = null,
        MoneyManagementConfig? moneyManagement = null)
    {
        ArgumentNullException.ThrowIfNull(ast);

        var context = ast.MarketContext;
        var graphFilterCondition = ExtractCanvasFilterCondition(ast);

        // Each market field falls back on its own, so a context that sets only Symbol still gets
        // "spot" and "1h". A filter condition found in the graph forces Filter.Enabled to true
        // even when tradeFilter is disabled. An explicit moneyManagement always wins over one
        // derived from the AST's sizing.
        return new StrategyPipelineDefinition
        {
            Id = ast.StrategyId,
            Name = ast.Name,
            Data = new DataNodeConfig
            {
                MarketType = string.IsNullOrWhiteSpace(context?.MarketType) ? "spot" : context.MarketType,
                Symbol = string.IsNullOrWhiteSpace(context?.Symbol) ? "BTCUSDT" : context.Symbol,
                Timeframe = string.IsNullOrWhiteSpace(context?.Timeframe) ? "1h" : context.Timeframe,
                PriceSource = PriceFieldKind.Close
            },
            Filter = new FilterNodeConfig
            {
                Enabled = graphFilterCondition is not null || (tradeFilter?.Enabled ?? TradeFilterOptions.Default.Enabled),
                Condition = graphFilterCondition,
                MarketFilter = tradeFilter?.Normalize() ?? TradeFilterOptions.Default
            },
            Signal = new SignalNodeConfig
            {
                Rules = ast.Rules
            },
            Risk = new RiskNodeConfig
            {
                Rules = ast.RiskRules
            },
            PositionSizing = new PositionSizingNodeConfig
            {
                PositionSizing = ast.PositionSizing,
                MoneyManagement = moneyManagement ?? DeriveMoneyManagement(ast.PositionSizing)
            },
            SourceAst = ast
        };
    }

    /// <summary>
    /// Returns null in three cases: there is no sizing, parsing throws InvalidDataException, or the
    /// parsed mode is BaseQuantity. Only other modes produce a config. Exceptions of any other type
    /// propagate to the caller.
    /// </summary>
    private static MoneyManagementConfig? DeriveMoneyManagement(PositionSizingAst? sizing)
    {
        if (sizing is null)
        {
            return null;
        }

        MoneyManagementConfig settings;
        try
        {
            settings = StrategyMoneyManagementAstAdapter.Parse(sizing);
        }
        catch (InvalidDataException)
        {
            return null;
        }

        return settings.BaseSizingMode == MoneyManagementBaseSizingMode.BaseQuantity ? null : settings;
    }

    /// <summary>
    /// The pipeline slices take priority over SourceAst for id, name and market context. SourceAst
    /// only supplies SchemaVersion (default 2), description, direction and fallbacks. The Filter
    /// slice and the AST's extension data are not carried into the result.
    /// </summary>
    public static StrategyAst ToExecutableSignalAst(StrategyPipelineDefinition pipeline)
    {
        ArgumentNullException.ThrowIfNull(pipeline);

        return new StrategyAst
        {
            SchemaVersion = pipeline.SourceAst?.SchemaVersion ?? 2,
            StrategyId = pipeline.Id ?? pipeline.SourceAst?.StrategyId,
            Name = pipeline.Name ?? pipeline.SourceAst?.Name ?? "Pipeline Strategy",
            Description = pipeline.SourceAst?.Description,
            Direction = pipeline.SourceAst?.Direction,
            MarketContext = new MarketContextAst
            {
                MarketType = pipeline.Data.MarketType,
                Symbol = pipeline.Data.Symbol,
                Timeframe = pipeline.Data.Timeframe
            },
            PositionSizing = pipeline.PositionSizing.PositionSizing,
            Rules = pipeline.Signal.Rules,
            RiskRules = pipeline.Risk.Rules
        };
    }

    /// <summary>
    /// Prefer <see cref="StrategyPipelineDefinition.SourceAst"/> when present (round-trip persistence).
    /// Otherwise synthesize from <see cref="StrategyPipelineDefinition.Signal"/> / Data slices.
    /// </summary>
    public static StrategyAst? ResolveExecutableStartupAst(StrategyPipelineDefinition? definition)
    {
        if (definition is null)
        {
            return null;
        }

        if (definition.SourceAst is not null)
        {
            return definition.SourceAst;
        }

        // With no SourceAst and no signal rules there is nothing to execute, so an empty pipeline
        // yields null rather than a rule-less AST.
        if (definition.Signal.Rules is not { Count: > 0 })
        {
            return null;
        }

        return ToExecutableSignalAst(definition);
    }

    /// <summary>
    /// Always rebuilds the AST from the slices, even when SourceAst is present, and always passes
    /// false for moneyManagementResolvedExternally.
    /// </summary>
    public static LegacyExecutionMappingResult ToLegacyExecution(StrategyPipelineDefinition pipeline)
        => StrategyAstToLegacyExecutionAdapter.Convert(ToExecutableSignalAst(pipeline), false);

    public static LegacyExecutionMappingResult ToLegacyExecution(
        StrategyAst ast,
        bool moneyManagementResolvedExternally = false)
    {
        ArgumentNullException.ThrowIfNull(ast);
        return StrategyAstToLegacyExecutionAdapter.Convert(ast, moneyManagementResolvedExternally);
    }

    /// <summary>
    /// Only the first node whose type is FilterGate or whose id is filter-gate counts; both checks
    /// ignore case. The method returns on that node even when its expression is empty or parses to
    /// nothing. Clauses are split on "||", and clauses that fail to parse are dropped without
    /// notice. For example, "close &gt; EMA(20) || RSI(14) &lt; 30" becomes an OR group of two
    /// comparisons, while a single surviving clause is returned without a group.
    /// </summary>
    private static ConditionNodeAst? ExtractCanvasFilterCondition(StrategyAst ast)
    {
        var graph = ExtractEditorGraph(ast);
        if (graph.ValueKind != JsonValueKind.Object
            || !graph.TryGetProperty("nodes", out var nodes)
            || nodes.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var node in nodes.EnumerateArray())
        {
            if (node.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var type = ReadString(node, "type");
            var id = ReadString(node, "id");
            if (!string.Equals(type, "FilterGate", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(id, "filter-gate", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var expression = ReadNodeParameter(node, "conditions");
            if (string.IsNullOrWhiteSpace(expression))
            {
                return null;
            }

            var clauses = expression.Split("||", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(ParseFilterExpression)
                .Where(condition => condition is not null)
                .Cast<ConditionNodeAst>()
                .ToList();

            return clauses.Count switch
            {
                0 => null,
                1 => clauses[0],
                _ => new ConditionGroupAst
                {
                    Operator = ConditionGroupOperator.Or,
                    Conditions = clauses
                }
            };
        }

        return null;
    }

    /// <summary>
    /// Looks in strategyDefinition.graph first, then in canvasGraph. When neither exists it returns
    /// a default JsonElement, whose Undefined kind fails the caller's Object check.
    /// </summary>
    private static JsonElement ExtractEditorGraph(StrategyAst ast)
    {
        if (ast.ExtensionData is null)
        {
            return default;
        }

        if (ast.ExtensionData.TryGetValue("strategyDefinition", out var definition)
            && definition.ValueKind == JsonValueKind.Object
            && definition.TryGetProperty("graph", out var graph))
        {
            return graph;
        }

        return ast.ExtensionData.TryGetValue("canvasGraph", out var canvasGraph) ? canvasGraph : default;
    }

    /// <summary>
    /// Expects parameters as an array of key/value objects and matches the key without regard to
    /// case; the first match wins. Non-string values come back as raw JSON text, so a numeric 30
    /// becomes "30".
    /// </summary>
    private static string? ReadNodeParameter(JsonElement node, string key)
    {
        if (!node.TryGetProperty("parameters", out var parameters) || parameters.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var parameter in parameters.EnumerateArray())
        {
            if (parameter.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            if (!string.Equals(ReadString(parameter, "key"), key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return parameter.TryGetProperty("value", out var value)
                ? (value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString())
                : null;
        }

        return null;
    }

    /// <summary>
    /// Tries BETWEEN first, then NEAR, then the plain operators. If a BETWEEN or NEAR match has an
    /// unparsable part, the method falls through to the later forms instead of failing.
    /// </summary>
    private static ConditionNodeAst? ParseFilterExpression(string expression)
    {
        // The lazy groups split "close BETWEEN 10 AND 20" into left "close", lower bound 10 and
        // upper bound 20.
        var betweenMatch = Regex.Match(
            expression,
            @"^(?<left>.+?)\s+BETWEEN\s+(?<min>.+?)\s+AND\s+(?<max>.+)$",
            RegexOptions.IgnoreCase);
        if (betweenMatch.Success)
        {
            var left = ParseValue(betweenMatch.Groups["left"].Value.Trim());
            var lower = ParseValue(betweenMatch.Groups["min"].Value.Trim());
            var upper = ParseValue(betweenMatch.Groups["max"].Value.Trim());
            if (left is not null && lower is not null && upper is not null)
            {
                return new ComparisonConditionAst
                {
                    Left = left,
                    Operator = ComparisonOperator.Between,
                    Right = lower,
                    Upper = upper
                };
            }
        }

        // "NEAR(close, EMA(50), 1.5)" gives left "close", target "EMA(50)" and tolerance 1.5. The
        // tolerance must be an invariant-culture decimal, not an expression.
        var nearMatch = Regex.Match(
            expression,
            @"^NEAR\s*\((?<left>.+?),\s*(?<target>.+?),\s*(?<tolerance>.+?)\)$",
            RegexOptions.IgnoreCase);
        if (nearMatch.Success)
        {
            var left = ParseValue(nearMatch.Groups["left"].Value.Trim());
            var target = ParseValue(nearMatch.Groups["target"].Value.Trim());
            var tolerance = nearMatch.Groups["tolerance"].Value.Trim();
            if (left is not null && target is not null && decimal.TryParse(tolerance, NumberStyles.Number, CultureInfo.InvariantCulture, out var tolerancePercent))
            {
                return new ComparisonConditionAst
                {
                    Left = left,
                    Operator = ComparisonOperator.Near,
                    Right = target,
                    Tolerance = tolerancePercent
                };
            }
        }

        // Two-character tokens come before single ones so that "x >= 5" is not read as ">" with
        // right side "= 5". Tokens are chosen in list order, not by position in the text, and the
        // first occurrence of the chosen token is used.
        foreach (var token in new[] { ">=", "<=", "==", "!=", ">", "<" })
        {
            var index = expression.IndexOf(token, StringComparison.Ordinal);
            // An index of zero means the token starts the text and there is no left operand, so
            // the token is skipped the same way as when it is absent.
            if (index <= 0)
            {
                continue;
            }

            var leftText = expression[..index].Trim();
            var rightText = expression[(index + token.Length)..].Trim();
            var leftNode = ParseValue(leftText);
            var rightNode = ParseValue(rightText);
            // Returns at once, without trying the remaining tokens, when the sides around the
            // first matching token do not parse.
            if (leftNode is null || rightNode is null)
            {
                return null;
            }

            return new ComparisonConditionAst
            {
                Left = leftNode,
                Operator = token switch
                {
                    ">=" => ComparisonOperator.GreaterThanOrEqual,
                    "<" => ComparisonOperator.LessThan,
                    "<=" => ComparisonOperator.LessThanOrEqual,
                    "==" => ComparisonOperator.Equal,
                    "!=" => ComparisonOperator.NotEqual,
                    _ => ComparisonOperator.GreaterThan
                },
                Right = rightNode
            };
        }

        return null;
    }

    private static ValueNodeAst? ParseValue(string text)
    {
        // Parsing uses the invariant culture, so the decimal separator is a dot on every host.
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
        {
            return new LiteralValueAst { Value = number };
        }

        // After the number check, the text is read as the close price when it contains or equals
        // one of the listed keywords. Otherwise it is read as a function call, and anything else
        // yields null.
        var normalized = text.Trim();
        if (normalized.Contains("价格", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("close", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("收盘价", StringComparison.OrdinalIgnoreCase))
        {
            return new PriceFieldAst { Field = PriceFieldKind.Close };
        }

        var openParen = normalized.IndexOf('(');
        var closeParen = normalized.IndexOf(')');
        // A call needs a non-empty name before the first '(' and a ')' after it, so "(20)" and
        // "EMA" are rejected.
        if (openParen <= 0 || closeParen <= openParen)
        {
            return null;
        }

        var functionName = normalized[..openParen].Trim();
        // The period is clamped to at least 1 and defaults to 20 when the text is not a single
        // integer. For example, "EMA(0)" gets period 1, and "EMA()" or "MACD(12,26)" gets 20.
        // Every indicator reads the close price.
        return new IndicatorValueAst
        {
            Indicator = ParseIndicatorKind(functionName),
            Period = int.TryParse(normalized[(openParen + 1)..closeParen].Trim(), out var period) ? Math.Max(1, period) : 20,
            SourceField = PriceFieldKind.Close
        };
    }

    /// <summary>
    /// The name is matched after trimming and upper-casing, so "ema" works. Any unlisted name,
    /// including "MA" or "SMA", maps to MovingAverage.
    /// </summary>
    private static IndicatorKind ParseIndicatorKind(string text)
        => text.Trim().ToUpperInvariant() switch
        {
            "EMA" => IndicatorKind.ExponentialMovingAverage,
            "RSI" => IndicatorKind.RelativeStrengthIndex,
            "MACD" => IndicatorKind.Macd,
            "ATR" => IndicatorKind.AverageTrueRange,
            "ATR%" or "ATRPERCENT" => IndicatorKind.AverageTrueRangePercent,
            "ADX" => IndicatorKind.AverageDirectionalIndex,
            "BOLL" or "BOLLINGER" or "BOLLINGERBANDS" => IndicatorKind.BollingerBands,
            "KDJ" or "STOCHASTIC" => IndicatorKind.Kdj,
            "VOLUME" => IndicatorKind.Volume,
            "VOLUMEMA" => IndicatorKind.VolumeMovingAverage,
            "VOLUMERATIO" => IndicatorKind.VolumeRatio,
            "HIGHEST" => IndicatorKind.Highest,
            "LOWEST" => IndicatorKind.Lowest,
            "CHANGE" => IndicatorKind.Change,
            "RETURN" => IndicatorKind.Return,
            "SUPERTREND" => IndicatorKind.Supertrend,
            "SAR" or "PSAR" or "PARABOLICSAR" => IndicatorKind.ParabolicSar,
            "WMA" or "WEIGHTEDMA" or "WEIGHTEDMOVINGAVERAGE" => IndicatorKind.WeightedMovingAverage,
            "CCI" or "COMMODITYCHANNELINDEX" => IndicatorKind.CommodityChannelIndex,
            "OBV" or "ONBALANCEVOLUME" => IndicatorKind.OnBalanceVolume,
            "MFI" or "MONEYFLOWINDEX" => IndicatorKind.MoneyFlowIndex,
            "WILLIAMSR" or "WILLIAMS" or "%R" => IndicatorKind.WilliamsR,
            "ICHIMOKU" or "ICHIMOKUCLOUD" => IndicatorKind.Ichimoku,
            "STOCHRSI" or "STOCHASTICRSI" => IndicatorKind.StochRsi,
            "KAMA" or "KAUFMANMA" or "KAUFMAN" => IndicatorKind.Kama,
            "VWAP" or "VOLUMEWEIGHTEDAVERAGEPRICE" => IndicatorKind.Vwap,
            _ => IndicatorKind.MovingAverage
        };

    /// <summary>
    /// Callers check that the element is a JSON object first, because JsonElement.TryGetProperty
    /// throws on other kinds. A missing or non-string property gives null.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName)
        => element.TryGetProperty(propertyName, out var value)
           && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
