/*
 * Turns a legacy strategy description, a template id plus a loosely typed settings dictionary,
 * into a StrategyAst with trade rules and risk rules. Convert picks a builder by the normalized
 * template id. The built-in templates read their periods and thresholds through tolerant readers
 * that fall back to defaults. The custom template pulls a JSON object out of the config and parses
 * its entry and exit condition arrays into condition and value nodes. Risk profile and position
 * protection settings are mapped to risk rule nodes and attached last, and no member keeps state
 * between calls.
 */
using System.Globalization;
using System.Text.Json;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Trading;

namespace Dalnono.Domain.StrategyAst;

public static class LegacyStrategyToAstAdapter
{
    /// <summary>
    /// Builds the AST for one legacy strategy. The template id selects the shape of the rules, and
    /// the optional profile and protection settings supply risk rules, appended in that order.
    /// </summary>
    public static StrategyAst Convert(
        string strategyTemplateId,
        IReadOnlyDictionary<string, object>? strategyConfig,
        RiskProfile? riskProfile = null,
        PositionProtectionSettings? positionProtection = null,
        string? name = null,
        MarketContextAst? marketContext = null)
    {
        // Null, empty or whitespace-only ids throw here, before any builder runs.
        ArgumentException.ThrowIfNullOrWhiteSpace(strategyTemplateId);

        // The trimmed id keeps its original casing and is used only to name and describe unknown
        // templates.
        var trimmedTemplateId = strategyTemplateId.Trim();
        // Matching uses the lower-cased id, so " SmaCross " selects the SMA builder just as
        // "smacross" does.
        var normalizedTemplateId = trimmedTemplateId.ToLowerInvariant();
        // An unrecognized id yields a long-only AST with no trade rules, named after the id unless
        // a name is given. Both "fiveminmomentum" and "fiveminutemomentum" select the momentum
        // builder.
        var ast = normalizedTemplateId switch
        {
            "smacross" => BuildSmaCrossAst(strategyConfig, name, marketContext),
            "alwaysbuyonce" => BuildAlwaysBuyOnceAst(name, marketContext),
            "customdsl" => BuildCustomDslAst(strategyConfig, name, marketContext),
            "fiveminmomentum" or "fiveminutemomentum" => BuildFiveMinMomentumAst(strategyConfig, name, marketContext),
            _ => new StrategyAst
            {
                Name = name ?? trimmedTemplateId,
                Description = $"Imported from legacy template '{trimmedTemplateId}'.",
                Direction = "longOnly",
                MarketContext = marketContext
            }
        };

        // Risk rules are built fresh on every call, and profile rules always come before
        // protection rules in the final list.
        var riskRules = new List<RiskRuleAst>();
        if (riskProfile is not null)
        {
            riskRules.AddRange(FromRiskProfile(riskProfile));
        }

        if (positionProtection is not null)
        {
            riskRules.AddRange(FromPositionProtection(positionProtection));
        }

        // The with expression copies the built AST and sets RiskRules, so this list, which may be
        // empty, replaces anything the builder left there.
        return ast with { RiskRules = riskRules };
    }

    /// <summary>
    /// Maps each positive limit in the normalized profile to one risk rule. Zero or negative limits
    /// produce no rule, so a profile with nothing set gives an empty list.
    /// </summary>
    public static List<RiskRuleAst> FromRiskProfile(RiskProfile profile)
    {
        // Every check below reads the normalized copy, so the thresholds depend on what Normalize
        // returns rather than on the raw profile.
        var normalized = profile.Normalize();
        var riskRules = new List<RiskRuleAst>();

        if (normalized.MaxPositions > 0)
        {
            riskRules.Add(new MaxOpenPositionsRiskRuleAst
            {
                MaxOpenPositions = normalized.MaxPositions
            });
        }

        if (normalized.MaxDailyLossPercent > 0m)
        {
            riskRules.Add(new DailyLossLimitRiskRuleAst
            {
                MaxDailyLossPercent = normalized.MaxDailyLossPercent
            });
        }

        if (normalized.MaxDrawdownPercent > 0m)
        {
            riskRules.Add(new MaxDrawdownRiskRuleAst
            {
                MaxDrawdownPercent = normalized.MaxDrawdownPercent
            });
        }

        // The property pattern excludes null as well as zero and negatives. The pause length is
        // copied from CooldownMinutes without a check of its own.
        if (normalized.MaxConsecutiveLosses is > 0)
        {
            riskRules.Add(new ConsecutiveLossPauseRiskRuleAst
            {
                MaxConsecutiveLosses = normalized.MaxConsecutiveLosses.Value,
                PauseMinutes = normalized.CooldownMinutes
            });
        }

        return riskRules;
    }

    /// <summary>
    /// Each protection rule needs both its enable flag and a positive amount. A flag that is on
    /// with a zero percentage adds nothing.
    /// </summary>
    public static List<RiskRuleAst> FromPositionProtection(PositionProtectionSettings settings)
    {
        var normalized = settings.Normalize();
        var riskRules = new List<RiskRuleAst>();

        if (normalized.EnableStopLoss && normalized.StopLossPercent > 0m)
        {
            riskRules.Add(new StopLossRiskRuleAst
            {
                StopLossPercent = normalized.StopLossPercent
            });
        }

        if (normalized.EnableTakeProfit && normalized.TakeProfitPercent > 0m)
        {
            riskRules.Add(new TakeProfitRiskRuleAst
            {
                TakeProfitPercent = normalized.TakeProfitPercent
            });
        }

        if (normalized.EnableTrailingTakeProfit && normalized.TrailingDrawdownPercent > 0m)
        {
            // The trailing drawdown percentage fills both TrailingStopPercent and DrawdownPercent,
            // while the activation level is copied without a positivity check.
            riskRules.Add(new TrailingStopRiskRuleAst
            {
                TrailingStopPercent = normalized.TrailingDrawdownPercent,
                ActivationProfitPercent = normalized.TrailingActivationProfitPercent,
                DrawdownPercent = normalized.TrailingDrawdownPercent
            });
        }

        // A time stop of 0 minutes, even when enabled, produces no rule.
        if (normalized.EnableTimeStop && normalized.TimeStopMinutes > 0)
        {
            riskRules.Add(new TimeStopRiskRuleAst
            {
                MaxHoldingMinutes = normalized.TimeStopMinutes
            });
        }

        return riskRules;
    }

    /// <summary>
    /// Long-only crossover strategy: a golden cross of the fast simple moving average over the slow
    /// one opens a long, and a death cross closes it.
    /// </summary>
    private static StrategyAst BuildSmaCrossAst(
        IReadOnlyDictionary<string, object>? strategyConfig,
        string? name,
        MarketContextAst? marketContext)
    {
        // Missing, non-positive or unparseable periods fall back to 20 and 50. For example,
        // fastPeriod = 10 with no slowPeriod gives MA(10) against MA(50).
        var fastPeriod = ReadInt(strategyConfig, "fastPeriod", 20);
        var slowPeriod = ReadInt(strategyConfig, "slowPeriod", 50);

        return new StrategyAst
        {
            Name = name ?? "SMA Cross",
            Description = "Fast MA crosses above slow MA to open long, and crosses below to close.",
            Direction = "longOnly",
            MarketContext = marketContext,
            Rules =
            [
                BuildTradeRule(
                    "entry",
                    new CrossConditionAst
                    {
                        Left = Ma(fastPeriod),
                        Direction = CrossDirection.GoldenCross,
                        Right = Ma(slowPeriod)
                    },
                    TradeActionType.Open,
                    PositionSide.Long),
                BuildTradeRule(
                    "exit",
                    new CrossConditionAst
                    {
                        Left = Ma(fastPeriod),
                        Direction = CrossDirection.DeathCross,
                        Right = Ma(slowPeriod)
                    },
                    TradeActionType.Close,
                    PositionSide.Long)
            ]
        };
    }

    /// <summary>
    /// Produces a single entry rule triggered by the OnceOnStart event. No exit rule is built, and
    /// the config is never read.
    /// </summary>
    private static StrategyAst BuildAlwaysBuyOnceAst(string? name, MarketContextAst? marketContext)
    {
        return new StrategyAst
        {
            Name = name ?? "Always Buy Once",
            Description = "A compatibility AST imported from the legacy always-buy-once template.",
            Direction = "longOnly",
            MarketContext = marketContext,
            Rules =
            [
                BuildTradeRule(
                    "entry",
                    new EventConditionAst
                    {
                        EventType = "OnceOnStart"
                    },
                    TradeActionType.Open,
                    PositionSide.Long)
            ]
        };
    }

    /// <summary>
    /// Reads the custom strategy JSON from the config and turns its entry and exit condition arrays
    /// into at most two rules, both on the side chosen by the direction field.
    /// </summary>
    private static StrategyAst BuildCustomDslAst(
        IReadOnlyDictionary<string, object>? strategyConfig,
        string? name,
        MarketContextAst? marketContext)
    {
        var custom = FindCustomStrategy(strategyConfig);
        // Without a customStrategy entry, the result carries only a name and the market context,
        // with no rules, description or direction.
        if (custom is null)
        {
            return new StrategyAst
            {
                Name = name ?? "Custom Strategy Lab",
                MarketContext = marketContext
            };
        }

        var root = custom.Value;
        // A string name stored in the JSON wins over the caller's name, which in turn wins over
        // the fixed default.
        var strategyName = ReadString(root, "name") ?? name ?? "Custom Strategy Lab";
        var legacyDirection = ReadString(root, "direction");
        // Only "shortOnly", in any casing, makes the rules short. Any other value, including a
        // missing direction, trades long.
        var side = string.Equals(legacyDirection, "shortOnly", StringComparison.OrdinalIgnoreCase)
            ? PositionSide.Short
            : PositionSide.Long;

        // Each call returns null when the array is missing or holds no parseable entries, and the
        // matching rule is then left out.
        var entryCondition = ParseLegacyConditions(root, "entryConditions");
        var exitCondition = ParseLegacyConditions(root, "exitConditions");

        var rules = new List<RuleAst>();
        if (entryCondition is not null)
        {
            rules.Add(BuildTradeRule("entry", entryCondition, TradeActionType.Open, side));
        }

        if (exitCondition is not null)
        {
            rules.Add(BuildTradeRule("exit", exitCondition, TradeActionType.Close, side));
        }

        // Direction keeps the raw string from the JSON, which may be null, while the rules use the
        // side derived from it above.
        return new StrategyAst
        {
            Name = strategyName,
            Description = "Imported from CustomDsl legacy strategy config.",
            Direction = legacyDirection,
            MarketContext = marketContext,
            Rules = rules
        };
    }

    /// <summary>
    /// Builds four rules around an EMA crossover filtered by RSI. Entries need both the cross and
    /// the RSI test (And), and exits need either one (Or). The direction string is stored, but all
    /// four rules are built whatever it says.
    /// </summary>
    private static StrategyAst BuildFiveMinMomentumAst(
        IReadOnlyDictionary<string, object>? strategyConfig,
        string? name,
        MarketContextAst? marketContext)
    {
        var fastPeriod = ReadInt(strategyConfig, "fastPeriod", 9);
        var slowPeriod = ReadInt(strategyConfig, "slowPeriod", 21);
        var rsiPeriod = ReadInt(strategyConfig, "rsiPeriod", 14);
        // Thresholds go through the decimal reader, which keeps zero and negative values instead
        // of falling back.
        var longRsiThreshold = ReadDecimal(strategyConfig, "longRsiThreshold", 50m);
        var shortRsiThreshold = ReadDecimal(strategyConfig, "shortRsiThreshold", 50m);
        var exitRsiOversold = ReadDecimal(strategyConfig, "exitRsiOversold", 35m);
        var exitRsiOverbought = ReadDecimal(strategyConfig, "exitRsiOverbought", 65m);
        // Only a string value is accepted here; any other type or a missing key gives "both".
        var direction = ReadString(strategyConfig, "direction") ?? "both";

        // With default settings the generated name reads "5-Min Momentum (EMA9/21, RSI14)".
        return new StrategyAst
        {
            Name = name ?? $"5-Min Momentum (EMA{fastPeriod}/{slowPeriod}, RSI{rsiPeriod})",
            Direction = direction,
            MarketContext = marketContext,
            Rules =
            [
                new RuleAst
                {
                    // Example with defaults: EMA9 crossing above EMA21 while RSI14 is above 50
                    // opens a long.
                    Name = "entry-long",
                    Condition = new ConditionGroupAst
                    {
                        Operator = ConditionGroupOperator.And,
                        Conditions =
                        [
                            new CrossConditionAst
                            {
                                Left = new IndicatorValueAst { Indicator = IndicatorKind.ExponentialMovingAverage, Period = fastPeriod, SourceField = PriceFieldKind.Close },
                                Direction = CrossDirection.GoldenCross,
                                Right = new IndicatorValueAst { Indicator = IndicatorKind.ExponentialMovingAverage, Period = slowPeriod, SourceField = PriceFieldKind.Close }
                            },
                            new ComparisonConditionAst
                            {
                                Left = new IndicatorValueAst { Indicator = IndicatorKind.RelativeStrengthIndex, Period = rsiPeriod, SourceField = PriceFieldKind.Close },
                                Operator = ComparisonOperator.GreaterThan,
                                Right = new LiteralValueAst { Value = longRsiThreshold }
                            }
                        ]
                    },
                    Actions = [new TradeActionAst { ActionType = TradeActionType.Open, Side = PositionSide.Long }]
                },
                new RuleAst
                {
                    Name = "entry-short",
                    Condition = new ConditionGroupAst
                    {
                        Operator = ConditionGroupOperator.And,
                        Conditions =
                        [
                            new CrossConditionAst
                            {
                                // A short opens on the opposite cross with RSI below the short
                                // threshold, 50 by default.
                                Left = new IndicatorValueAst { Indicator = IndicatorKind.ExponentialMovingAverage, Period = fastPeriod, SourceField = PriceFieldKind.Close },
                                Direction = CrossDirection.DeathCross,
                                Right = new IndicatorValueAst { Indicator = IndicatorKind.ExponentialMovingAverage, Period = slowPeriod, SourceField = PriceFieldKind.Close }
                            },
                            new ComparisonConditionAst
                            {
                                Left = new IndicatorValueAst { Indicator = IndicatorKind.RelativeStrengthIndex, Period = rsiPeriod, SourceField = PriceFieldKind.Close },
                                Operator = ComparisonOperator.LessThan,
                                Right = new LiteralValueAst { Value = shortRsiThreshold }
                            }
                        ]
                    },
                    Actions = [new TradeActionAst { ActionType = TradeActionType.Open, Side = PositionSide.Short }]
                },
                new RuleAst
                {
                    Name = "exit-long",
                    Condition = new ConditionGroupAst
                    {
                        Operator = ConditionGroupOperator.Or,
                        Conditions =
                        [
                            new CrossConditionAst
                            {
                                // A long closes on EMA9 crossing below EMA21 or on RSI14 dropping
                                // under 35 with default values, whichever happens first.
                                Left = new IndicatorValueAst { Indicator = IndicatorKind.ExponentialMovingAverage, Period = fastPeriod, SourceField = PriceFieldKind.Close },
                                Direction = CrossDirection.DeathCross,
                                Right = new IndicatorValueAst { Indicator = IndicatorKind.ExponentialMovingAverage, Period = slowPeriod, SourceField = PriceFieldKind.Close }
                            },
                            new ComparisonConditionAst
                            {
                                Left = new IndicatorValueAst { Indicator = IndicatorKind.RelativeStrengthIndex, Period = rsiPeriod, SourceField = PriceFieldKind.Close },
                                Operator = ComparisonOperator.LessThan,
                                Right = new LiteralValueAst { Value = exitRsiOversold }
                            }
                        ]
                    },
                    Actions = [new TradeActionAst { ActionType = TradeActionType.Close, Side = PositionSide.Long }]
                },
                new RuleAst
                {
                    Name = "exit-short",
                    Condition = new ConditionGroupAst
                    {
                        Operator = ConditionGroupOperator.Or,
                        Conditions =
                        [
                            new CrossConditionAst
                            {
                                // Mirrors exit-long for shorts: a golden cross or RSI above the
                                // overbought level, 65 by default, closes the short.
                                Left = new IndicatorValueAst { Indicator = IndicatorKind.ExponentialMovingAverage, Period = fastPeriod, SourceField = PriceFieldKind.Close },
                                Direction = CrossDirection.GoldenCross,
                                Right = new IndicatorValueAst { Indicator = IndicatorKind.ExponentialMovingAverage, Period = slowPeriod, SourceField = PriceFieldKind.Close }
                            },
                            new ComparisonConditionAst
                            {
                                Left = new IndicatorValueAst { Indicator = IndicatorKind.RelativeStrengthIndex, Period = rsiPeriod, SourceField = PriceFieldKind.Close },
                                Operator = ComparisonOperator.GreaterThan,
                                Right = new LiteralValueAst { Value = exitRsiOverbought }
                            }
                        ]
                    },
                    Actions = [new TradeActionAst { ActionType = TradeActionType.Close, Side = PositionSide.Short }]
                }
            ]
        };
    }

    /// <summary>
    /// Wraps one condition with exactly one trade action. The SMA, always-buy-once and custom
    /// builders all use it.
    /// </summary>
    private static RuleAst BuildTradeRule(string name, ConditionNodeAst condition, TradeActionType actionType, PositionSide side)
    {
        return new RuleAst
        {
            Name = name,
            Condition = condition,
            Actions = [new TradeActionAst { ActionType = actionType, Side = side }]
        };
    }

    /// <summary>
    /// Finds the first key equal to "customStrategy", ignoring case and in the dictionary's
    /// enumeration order, and returns its value as a JSON element.
    /// </summary>
    private static JsonElement? FindCustomStrategy(IReadOnlyDictionary<string, object>? config)
    {
        if (config is null)
        {
            return null;
        }

        foreach (var item in config)
        {
            if (!string.Equals(item.Key, "customStrategy", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A key that is present with a null value is treated the same as a missing entry.
            if (item.Value is null)
            {
                return null;
            }

            // A value already held as a JSON element is returned unchanged.
            if (item.Value is JsonElement jsonElement)
            {
                return jsonElement;
            }

            // Other objects, such as nested dictionaries, are round-tripped through the serializer
            // to obtain a JSON element. A value that cannot be serialized makes this throw.
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(item.Value));
            // Clone detaches the element from the document. Without it, the returned element would
            // become unusable once the using statement disposes the document.
            return doc.RootElement.Clone();
        }

        return null;
    }

    /// <summary>
    /// Parses the array of condition objects under the given property and combines them. A missing
    /// property or a non-array value gives null.
    /// </summary>
    private static ConditionNodeAst? ParseLegacyConditions(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var conditionsElement) || conditionsElement.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // Entries that are not objects, or that lack a usable left or right operand, are dropped
        // silently rather than failing the whole array.
        var conditions = conditionsElement
            .EnumerateArray()
            .Select(ParseLegacyCondition)
            .Where(condition => condition is not null)
            .Cast<ConditionNodeAst>()
            .ToList();

        // A single surviving condition is returned as is, and several are joined with And. For
        // example, three entries of which one has no left operand yield an And group of two.
        return conditions.Count switch
        {
            0 => null,
            1 => conditions[0],
            _ => new ConditionGroupAst
            {
                Operator = ConditionGroupOperator.And,
                Conditions = conditions
            }
        };
    }

    /// <summary>
    /// Each condition object carries an indicator-shaped "left", an operand-shaped "right" (plus
    /// "upper" for ranges) and an "op" string naming the comparison.
    /// </summary>
    private static ConditionNodeAst? ParseLegacyCondition(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Left must be an indicator object directly. Right and upper go through the operand
        // parser, which also accepts literal values.
        var left = ParseIndicatorValue(ReadProperty(element, "left"));
        var right = ParseLegacyOperand(ReadProperty(element, "right"));
        var upper = ParseLegacyOperand(ReadProperty(element, "upper"));
        // A missing or non-string op defaults to GreaterThan.
        var op = ReadString(element, "op") ?? "GreaterThan";
        if (left is null || right is null)
        {
            return null;
        }

        // Op strings are matched exactly and case-sensitively, apart from the lowercase forms
        // listed. Any other text, such as "lessthan", falls into the GreaterThan arm. Near reads
        // an optional tolerance, 0.5 when it is absent or unreadable, and Between passes the
        // parsed upper operand, which may be null.
        return op switch
        {
            "CrossOver" or "CrossAbove" => new CrossConditionAst { Left = left, Right = right, Direction = CrossDirection.GoldenCross },
            "CrossUnder" or "CrossBelow" => new CrossConditionAst { Left = left, Right = right, Direction = CrossDirection.DeathCross },
            "LessThan" or "<" => new ComparisonConditionAst { Left = left, Right = right, Operator = ComparisonOperator.LessThan },
            "GreaterThanOrEqual" or ">=" => new ComparisonConditionAst { Left = left, Right = right, Operator = ComparisonOperator.GreaterThanOrEqual },
            "<=" or "LessThanOrEqual" => new ComparisonConditionAst { Left = left, Right = right, Operator = ComparisonOperator.LessThanOrEqual },
            "==" or "Equal" => new ComparisonConditionAst { Left = left, Right = right, Operator = ComparisonOperator.Equal },
            "NotEqual" or "!=" => new ComparisonConditionAst { Left = left, Right = right, Operator = ComparisonOperator.NotEqual },
            "Between" or "between" => new ComparisonConditionAst { Left = left, Right = right, Upper = upper, Operator = ComparisonOperator.Between },
            "Near" or "near" => new ComparisonConditionAst { Left = left, Right = right, Tolerance = ReadDecimal(element, "tolerance", 0.5m), Operator = ComparisonOperator.Near },
            _ => new ComparisonConditionAst { Left = left, Right = right, Operator = ComparisonOperator.GreaterThan }
        };
    }

    /// <summary>
    /// Operand objects whose kind is "value", in any casing, become a literal number from their
    /// "value" field, or 0 if that field is missing or unreadable. Any other operand is read from
    /// its nested "indicator" object.
    /// </summary>
    private static ValueNodeAst? ParseLegacyOperand(JsonElement? element)
    {
        if (element is null || element.Value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var kind = ReadString(element.Value, "kind");
        if (string.Equals(kind?.ToLowerInvariant(), "value", StringComparison.OrdinalIgnoreCase))
        {
            return new LiteralValueAst
            {
                Value = ReadDecimal(element.Value, "value", 0m)
            };
        }

        // When "indicator" is missing or not an object this returns null, which drops the calling
        // condition.
        return ParseIndicatorValue(ReadProperty(element.Value, "indicator"));
    }

    /// <summary>
    /// Reads an indicator object made of a "type" name and an optional "params" object. PRICE
    /// becomes a raw price field, and every other type becomes an indicator node.
    /// </summary>
    private static ValueNodeAst? ParseIndicatorValue(JsonElement? element)
    {
        if (element is null || element.Value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The type is upper-cased once so that the switch below ignores case. A missing type stays
        // null and ends up as a plain moving average.
        var type = ReadString(element.Value, "type")?.ToUpperInvariant();
        if (string.Equals(type, "PRICE", StringComparison.OrdinalIgnoreCase))
        {
            var priceParams = ReadProperty(element.Value, "params");
            // The price source is read from params when params is present, otherwise from the
            // indicator object itself. For example, type "price" with params source "high" gives
            // the High field, and an unknown or missing source gives Close.
            var sourceValue = ReadString(priceParams ?? element.Value, "source") ?? "Close";
            return new PriceFieldAst
            {
                Field = sourceValue.ToUpperInvariant() switch
                {
                    "OPEN" => PriceFieldKind.Open,
                    "HIGH" => PriceFieldKind.High,
                    "LOW" => PriceFieldKind.Low,
                    _ => PriceFieldKind.Close
                }
            };
        }

        var parameters = ReadProperty(element.Value, "params");
        // The default period is 14 for RSI and 20 for every other type. It is used when params is
        // absent or its period is missing or unreadable. A fractional period such as 7.6 rounds to
        // 8.
        var period = parameters is not null ? ReadInt(parameters.Value, "period", type == "RSI" ? 14 : 20) : type == "RSI" ? 14 : 20;
        // Unlisted names, including "SMA" and "MA", map to the plain moving average.
        var indicator = type switch
        {
            "EMA" => IndicatorKind.ExponentialMovingAverage,
            "RSI" => IndicatorKind.RelativeStrengthIndex,
            "MACD" => IndicatorKind.Macd,
            "ATR" => IndicatorKind.AverageTrueRange,
            "ATR%" or "ATRPERCENT" => IndicatorKind.AverageTrueRangePercent,
            "ADX" => IndicatorKind.AverageDirectionalIndex,
            "BOLL" or "BOLLINGER" or "BOLLINGERBANDS" => IndicatorKind.BollingerBands,
            "KDJ" or "STOCHASTIC" or "STOCH" => IndicatorKind.Kdj,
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
            "ICHIMOKU" or "ICHIMOKUCLOUD" or "ICHIMOKUKINKOHYO" => IndicatorKind.Ichimoku,
            "STOCHRSI" or "STOCHASTICRSI" => IndicatorKind.StochRsi,
            "KAMA" or "KAUFMANMA" or "KAUFMAN" => IndicatorKind.Kama,
            "VWAP" or "VOLUMEWEIGHTEDAVERAGEPRICE" => IndicatorKind.Vwap,
            _ => IndicatorKind.MovingAverage
        };

        // Period is clamped to at least 1, so 0 or -5 becomes 1. The other tuning values are set
        // only when a params object exists, with defaults such as 12, 26 and 9 for the fast, slow
        // and signal periods, and none of them is clamped. The SAR values stay null unless given
        // explicitly.
        return new IndicatorValueAst
        {
            Indicator = indicator,
            Period = Math.Max(period, 1),
            SourceField = PriceFieldKind.Close,
            FastPeriod = parameters is null ? null : ReadInt(parameters.Value, "fastPeriod", 12),
            SlowPeriod = parameters is null ? null : ReadInt(parameters.Value, "slowPeriod", 26),
            SignalPeriod = parameters is null ? null : ReadInt(parameters.Value, "signalPeriod", 9),
            StdDev = parameters is null ? null : ReadDecimal(parameters.Value, "stdDev", 2m),
            KPeriod = parameters is null ? null : ReadInt(parameters.Value, "kPeriod", 9),
            DPeriod = parameters is null ? null : ReadInt(parameters.Value, "dPeriod", 3),
            Slowing = parameters is null ? null : ReadInt(parameters.Value, "slowing", 3),
            Output = parameters is null ? null : ReadString(parameters.Value, "output"),
            SarAcceleration = ReadOptionalDecimal(parameters, "sarAcceleration"),
            SarAccelerationStep = ReadOptionalDecimal(parameters, "sarAccelerationStep"),
            SarAccelerationMax = ReadOptionalDecimal(parameters, "sarAccelerationMax")
        };
    }

    /// <summary>
    /// Returns the raw property whatever its kind, or null when it is absent. Callers check the
    /// kind themselves.
    /// </summary>
    private static JsonElement? ReadProperty(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var property) ? property : null;
    }

    /// <summary>
    /// Returns null both for missing properties and for non-string values, so a numeric "name" is
    /// ignored.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }

    /// <summary>
    /// Stops at the first key that matches ignoring case. A plain string or a string JSON element
    /// is returned; any other value gives null without looking at further keys.
    /// </summary>
    private static string? ReadString(IReadOnlyDictionary<string, object>? config, string key)
    {
        if (config is null)
        {
            return null;
        }

        foreach (var item in config)
        {
            if (string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                return item.Value switch
                {
                    string text => text,
                    JsonElement element when element.ValueKind == JsonValueKind.String => element.GetString(),
                    _ => null
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts several numeric shapes but keeps only positive results, so zero, negative or
    /// unparseable values give the fallback. Fractions are truncated: 12.9 becomes 12, and the
    /// string "15" becomes 15.
    /// </summary>
    private static int ReadInt(IReadOnlyDictionary<string, object>? config, string key, int fallback)
    {
        if (config is null)
        {
            return fallback;
        }

        foreach (var item in config)
        {
            if (string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                // Each arm's guard rejects non-positive values, so a matching type with a bad
                // value falls through to the fallback arm instead of being returned.
                return item.Value switch
                {
                    int value when value > 0 => value,
                    long value when value > 0 => (int)value,
                    decimal value when value > 0 => (int)value,
                    double value when value > 0 => (int)value,
                    JsonElement { ValueKind: JsonValueKind.Number } element when element.TryGetDecimal(out var number) && number > 0 => (int)number,
                    JsonElement { ValueKind: JsonValueKind.String } element when int.TryParse(element.GetString(), out var parsed) && parsed > 0 => parsed,
                    string text when int.TryParse(text, out var parsedText) && parsedText > 0 => parsedText,
                    _ => fallback
                };
            }
        }

        return fallback;
    }

    /// <summary>
    /// Unlike the int reader, this keeps zero and negative values. Unparseable strings and
    /// unsupported types give the fallback. Strings are parsed with the invariant culture, so
    /// "50.5" reads as fifty and a half in any locale.
    /// </summary>
    private static decimal ReadDecimal(IReadOnlyDictionary<string, object>? config, string key, decimal fallback)
    {
        if (config is null)
        {
            return fallback;
        }

        foreach (var item in config)
        {
            if (string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                return item.Value switch
                {
                    decimal value => value,
                    int value => value,
                    long value => value,
                    double value => (decimal)value,
                    float value => (decimal)value,
                    JsonElement { ValueKind: JsonValueKind.Number } element => element.GetDecimal(),
                    JsonElement { ValueKind: JsonValueKind.String } element when decimal.TryParse(element.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) => parsed,
                    string text when decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedText) => parsedText,
                    _ => fallback
                };
            }
        }

        return fallback;
    }

    /// <summary>
    /// JSON variant used for indicator params. Integers are taken as they are, fractional numbers
    /// are rounded (20.6 gives 21, and 20.5 gives 20 under the default to-even rounding), and
    /// numeric strings are parsed. Unlike the dictionary variant, it makes no positivity check.
    /// </summary>
    private static int ReadInt(JsonElement element, string propertyName, int fallback)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return fallback;
        }

        return property.ValueKind switch
        {
            JsonValueKind.Number => property.TryGetInt32(out var intValue) ? intValue : property.TryGetDouble(out var dblValue) ? (int)Math.Round(dblValue) : fallback,
            JsonValueKind.String => int.TryParse(property.GetString(), out var parsed) ? parsed : fallback,
            _ => fallback
        };
    }

    /// <summary>
    /// Reads a decimal from a JSON number or an invariant-culture numeric string. It falls back
    /// when the property is absent, of another kind or unparseable.
    /// </summary>
    private static decimal ReadDecimal(JsonElement element, string propertyName, decimal fallback)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return fallback;
        }

        return property.ValueKind switch
        {
            JsonValueKind.Number => property.TryGetDecimal(out var value) ? value : fallback,
            JsonValueKind.String => decimal.TryParse(property.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback,
            _ => fallback
        };
    }

    /// <summary>
    /// Like the decimal reader but with no default. A missing params object, a missing property or
    /// an unreadable value all give null, so optional settings stay unset.
    /// </summary>
    private static decimal? ReadOptionalDecimal(JsonElement? element, string propertyName)
    {
        if (element is null || !element.Value.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        return property.ValueKind switch
        {
            JsonValueKind.Number when property.TryGetDecimal(out var value) => value,
            JsonValueKind.String when decimal.TryParse(property.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null
        };
    }

    /// <summary>
    /// Builds a simple moving average over closing prices with the given period, used on both sides
    /// of the SMA crossover.
    /// </summary>
    private static IndicatorValueAst Ma(int period)
    {
        return new IndicatorValueAst
        {
            Indicator = IndicatorKind.MovingAverage,
            Period = period,
            SourceField = PriceFieldKind.Close
        };
    }
}
