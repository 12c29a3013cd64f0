/*
 * Chooses the money-management configuration a robot runs with and reports it as a
 * RobotMoneyResolution holding a status, the config, its source and, on failure, an error code and
 * text. Resolve accepts a frozen snapshot from the definition after checking its schema marker and
 * validating it. Otherwise ResolveFromSources tries, in order, a robot moneyManagement document, a
 * robot sizing unit, the strategy AST, the risk config's positionSizing entry and the product
 * default, and stops at the first one present. InvalidDataException and InvalidOperationException
 * from parsing or validation become Invalid results instead of propagating. FreezeConfig stamps
 * the schemaVersion 1 marker that ClassifyFrozen later checks.
 */
using System.Globalization;
using System.Text.Json;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading.Money;

/// <summary>
/// Resolves the money-management input for a robot with the precedence
/// frozen bot version → robot explicit → strategy baseline → product default.
/// </summary>
public static class RobotMoneyResolver
{
    /// <summary>
    /// Resolves money management for a robot. A frozen snapshot on the
    /// definition takes precedence over recomputing from the sources.
    /// </summary>
    public static RobotMoneyResolution Resolve(LiveStrategyBotDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        // A stored snapshot is returned after checks without reading the sources, so later edits
        // to capital, strategy or risk config don't change a robot that already has one;
        // MoneyManagementSource supplies its source label.
        if (definition.EffectiveMoneyManagement is { } frozen)
        {
            return ClassifyFrozen(frozen, definition.MoneyManagementSource);
        }

        return ResolveFromSources(definition);
    }

    /// <summary>
    /// Resolves money management without consulting any frozen snapshot.
    /// </summary>
    public static RobotMoneyResolution ResolveFromSources(LiveStrategyBotDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        var capitalConfig = definition.CapitalConfig;

        // 1. Robot explicit: the new structured document carried in capitalConfig.
        if (capitalConfig is not null &&
            TryReadNestedMoneyManagement(capitalConfig, out var nestedConfig, out var unreadableNested))
        {
            // TryReadNestedMoneyManagement returns true for any non-null moneyManagement entry, so
            // an entry that is present but not an object, such as a JSON array or a number, ends
            // resolution here as Invalid instead of falling through to lower-precedence sources.
            if (unreadableNested || nestedConfig is null)
            {
                return Invalid(
                    "invalid_money_management",
                    "The robot money-management document is not a readable object.");
            }

            MoneyManagementConfig config;
            try
            {
                // The product default size derived from InitialCash is passed to the parser
                // together with the robot's document.
                config = MoneyManagementWireContract.Parse(nestedConfig, FallbackBaseOrderSize(definition));
            }
            catch (InvalidDataException exception)
            {
                // An InvalidDataException whose message mentions schemaVersion maps to
                // unknown_money_management_schema, and any other maps to invalid_money_management.
                var code = SchemaErrorCode(exception);
                return Invalid(code, exception.Message);
            }
            catch (InvalidOperationException exception)
            {
                return Invalid("invalid_money_management", exception.Message);
            }

            // A parsed document that sizes by base quantity comes back Unsupported, unlike the
            // same sizing reached through a robot unit.
            return ClassifyExecutable(config, RobotMoneySource.RobotExplicit, fromFrozen: false);
        }

        // 1b. Robot explicit: order sizing unit (Cash / Units / Equity percent).
        var unit = definition.CapitalMode != CapitalMode.Unspecified
            ? definition.CapitalMode
            : OrderSizingUnit.FromCapitalConfig(capitalConfig);
        // A unit set on the definition wins over one inferred from capitalConfig, which may be
        // null here; once any unit is known, resolution ends on this branch even without a usable
        // value, and the strategy and risk sources are not consulted.
        if (unit != CapitalMode.Unspecified)
        {
            // The first non-null value wins, in the order definition.OrderSizingValue, then the
            // capitalConfig keys orderSizingValue, fixedAmount and percentage, whatever unit was
            // chosen; when none is set the value is 0, which ResolveUnitProjection rejects.
            var unitValue = definition.OrderSizingValue ??
                            ReadLegacyDecimal(capitalConfig, "orderSizingValue") ??
                            ReadLegacyDecimal(capitalConfig, "fixedAmount") ??
                            ReadLegacyDecimal(capitalConfig, "percentage") ??
                            0m;
            return ResolveUnitProjection(unit, unitValue, definition);
        }

        // 2. Strategy baseline: StrategyAST position sizing entry.
        var strategyNode = definition.StrategyAst?.PositionSizing;
        // The AST parse is wrapped in a delegate so ResolveStrategyBaseline runs it inside its own
        // try and turns parse exceptions into Invalid results.
        if (strategyNode is not null)
        {
            return ResolveStrategyBaseline(() => StrategyMoneyManagementAstAdapter.Parse(strategyNode));
        }

        // 2b. Strategy baseline carried in the risk config's positionSizing entry.
        var riskConfigNode = ReadRiskConfigPositionSizing(definition.RiskConfig);
        // Reached only when the strategy AST has no position sizing; an empty or non-object
        // positionSizing entry yields null and falls through to the product default.
        if (riskConfigNode is not null)
        {
            return ResolveStrategyBaseline(() => StrategyMoneyManagementAstAdapter.Parse(riskConfigNode));
        }

        // 3. Product default.
        return new RobotMoneyResolution(
            RobotMoneyStatus.Valid,
            MoneyManagementConfig.FromLegacy(
                mode: null,
                fixedAmount: null,
                percentage: null,
                fallbackBaseOrderSize: FallbackBaseOrderSize(definition)),
            RobotMoneySource.ProductDefault,
            FromFrozen: false);
    }

    /// <summary>
    /// The product default is 10% of the configured initial cash, floored at
    /// one currency unit.
    /// </summary>
    public static decimal FallbackBaseOrderSize(LiveStrategyBotDefinition definition)
    {
        // Example: InitialCash 100.25 gives 10.025, which banker's rounding to two places makes
        // 10.02; InitialCash 5 gives 0.5, raised to the floor of 1, as is any zero or negative
        // cash.
        var fraction = 0.1m;
        var derived = definition.InitialCash * fraction;
        return Math.Max(decimal.One, Math.Round(derived, 2, MidpointRounding.ToEven));
    }

    /// <summary>
    /// Produces a version-scoped snapshot safe to persist.
    /// </summary>
    public static MoneyManagementConfig FreezeConfig(MoneyManagementConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        // Only the listed fields are copied into a new object; the source's ExtensionData is
        // replaced by a dictionary holding just schemaVersion 1, which ClassifyFrozen requires
        // whenever a marker is present.
        return new MoneyManagementConfig
        {
            Mode = config.Mode,
            BaseSizingMode = config.BaseSizingMode,
            BaseOrderSize = config.BaseOrderSize,
            BaseOrderPercent = config.BaseOrderPercent,
            BaseOrderQuantity = config.BaseOrderQuantity,
            Multiplier = config.Multiplier,
            MaxSteps = config.MaxSteps,
            MaxPositionRatio = config.MaxPositionRatio,
            MaxTotalPositionRatio = config.MaxTotalPositionRatio,
            MaxSequenceNotional = config.MaxSequenceNotional,
            AfterMaxStepAction = config.AfterMaxStepAction,
            AfterMaxStepCooldownMinutes = config.AfterMaxStepCooldownMinutes,
            ContinueAtMaxStep = config.ContinueAtMaxStep,
            ResetAfterWin = config.ResetAfterWin,
            ResetAfterLoss = config.ResetAfterLoss,
            // Version/schema marker for cross-version snapshot compatibility.
            ExtensionData = new Dictionary<string, JsonElement>
            {
                ["schemaVersion"] = JsonSerializer.SerializeToElement(1),
            },
        };
    }

    /// <summary>
    /// Turns a non-valid resolution into an exception carrying its error code; the message uses the
    /// error text, or the code when no text is set.
    /// </summary>
    public static RobotMoneyManagementException ToException(
        RobotMoneyResolution resolution,
        string botId)
    {
        return new RobotMoneyManagementException(
            resolution.RequireErrorCode(),
            $"Bot '{botId}' money management cannot start: {resolution.Error ?? resolution.RequireErrorCode()}");
    }

    // ----------------------------------------------------------------- classify

    private static RobotMoneyResolution ClassifyFrozen(MoneyManagementConfig frozen, string sourceName)
    {
        // A frozen snapshot carrying an unknown schema version is refused
        // rather than silently migrated.
        if (frozen.ExtensionData is not null &&
            frozen.ExtensionData.TryGetValue("schemaVersion", out var versionElement))
        {
            // A marker that is not a JSON number fitting in an int, such as the string "1", maps
            // to -1 and is refused; a snapshot with no marker at all skips this check.
            var schemaVersion = versionElement.ValueKind == JsonValueKind.Number && versionElement.TryGetInt32(out var value)
                ? value
                : -1;
            if (schemaVersion != 1)
            {
                return Invalid(
                    "unknown_money_management_schema",
                    $"Frozen money-management config carries unsupported schemaVersion '{versionElement}'.");
            }
        }

        // An InvalidOperationException from Validate is reported as Invalid with its reason
        // appended to the message.
        try
        {
            frozen.Validate();
        }
        catch (InvalidOperationException exception)
        {
            return Invalid(
                "invalid_money_management",
                $"Frozen money-management config is not executable: {exception.Message}");
        }

        var source = ParseSource(sourceName);
        // Base-quantity snapshots are accepted only when the recorded source is RobotUnit or
        // unrecognized, and are relabelled RobotUnit, while other snapshots with an unrecognized
        // source are labelled RobotExplicit; for example, a BaseQuantity snapshot recorded as
        // StrategyInherited is Unsupported.
        if (frozen.BaseSizingMode == MoneyManagementBaseSizingMode.BaseQuantity)
        {
            if (source is not RobotMoneySource.RobotUnit and not RobotMoneySource.None)
            {
                return Unsupported(frozen, "Frozen money-management config sizes by base quantity, which the money-management pipeline cannot execute.");
            }

            source = RobotMoneySource.RobotUnit;
        }
        else if (source == RobotMoneySource.None)
        {
            source = RobotMoneySource.RobotExplicit;
        }

        return new RobotMoneyResolution(
            RobotMoneyStatus.Valid,
            frozen,
            source,
            FromFrozen: true);
    }

    private static RobotMoneySource ParseSource(string? sourceName)
    {
        // Matching ignores case; null, empty or unknown names give None, which ClassifyFrozen then
        // replaces with a concrete source.
        return Enum.TryParse<RobotMoneySource>(sourceName, ignoreCase: true, out var source)
            ? source
            : RobotMoneySource.None;
    }

    private static RobotMoneyResolution ClassifyExecutable(
        MoneyManagementConfig config,
        RobotMoneySource source,
        bool fromFrozen)
    {
        // Shared by the explicit-document and strategy paths; base-quantity sizing is the only
        // case it turns away.
        if (config.BaseSizingMode == MoneyManagementBaseSizingMode.BaseQuantity)
        {
            return Unsupported(config, "Money management by base quantity is not executable by the robot money-management pipeline.");
        }

        return new RobotMoneyResolution(RobotMoneyStatus.Valid, config, source, fromFrozen);
    }

    private static RobotMoneyResolution ResolveUnitProjection(
        CapitalMode mode,
        decimal value,
        LiveStrategyBotDefinition definition)
    {
        // Every unit needs a positive value; for example Percentage with 0 gives
        // quantity_unit_percent_out_of_range, and an unrecognized mode gives
        // quantity_unit_invalid.
        if (value <= 0m)
        {
            var code = mode switch
            {
                CapitalMode.FixedAmount => "quantity_unit_fixed_amount_invalid",
                CapitalMode.BaseQuantity => "quantity_unit_base_quantity_invalid",
                CapitalMode.Percentage => "quantity_unit_percent_out_of_range",
                _ => "quantity_unit_invalid",
            };
            return Invalid(code, "Order sizing value must be greater than zero for the selected unit.");
        }

        // Only values above 100 are rejected here.
        if (mode == CapitalMode.Percentage && value > 100m)
        {
            return Invalid(
                "quantity_unit_percent_exceeds_100",
                "Equity percent must be between 0% and 100% (exclusive of 100).");
        }

        // Only the field matching the unit is set and the others are 0; percentages are stored as
        // fractions, so 25 becomes BaseOrderPercent 0.25, and any other mode falls back to
        // CashAmount sizing with a zero BaseOrderSize.
        var config = new MoneyManagementConfig
        {
            Mode = PositionSizingMode.Unspecified,
            BaseSizingMode = mode switch
            {
                CapitalMode.FixedAmount => MoneyManagementBaseSizingMode.CashAmount,
                CapitalMode.Percentage => MoneyManagementBaseSizingMode.EquityPercent,
                CapitalMode.BaseQuantity => MoneyManagementBaseSizingMode.BaseQuantity,
                _ => MoneyManagementBaseSizingMode.CashAmount,
            },
            BaseOrderSize = mode == CapitalMode.FixedAmount ? value : 0m,
            BaseOrderPercent = mode == CapitalMode.Percentage ? value / 100m : 0m,
            BaseOrderQuantity = mode == CapitalMode.BaseQuantity ? value : 0m,
        };

        // Base-quantity units return Valid here because this path skips ClassifyExecutable.
        return new RobotMoneyResolution(RobotMoneyStatus.Valid, config, RobotMoneySource.RobotUnit, FromFrozen: false);
    }

    private static RobotMoneyResolution ResolveStrategyBaseline(Func<MoneyManagementConfig> parse)
    {
        MoneyManagementConfig config;
        try
        {
            // InvalidDataException and InvalidOperationException from the parse are mapped exactly
            // as for the robot document; other exception types propagate.
            config = parse();
        }
        catch (InvalidDataException exception)
        {
            var code = SchemaErrorCode(exception);
            return Invalid(code, exception.Message);
        }
        catch (InvalidOperationException exception)
        {
            return Invalid("invalid_money_management", exception.Message);
        }

        return ClassifyExecutable(config, RobotMoneySource.StrategyInherited, fromFrozen: false);
    }

    /// <summary>
    /// Invalid results carry no config and the None source, whatever path produced them.
    /// </summary>
    private static RobotMoneyResolution Invalid(string code, string error) =>
        new(RobotMoneyStatus.Invalid, null, RobotMoneySource.None, false, code, error);

    /// <summary>
    /// Unsupported keeps the rejected config but always uses fixed_quantity_not_supported as its
    /// code.
    /// </summary>
    private static RobotMoneyResolution Unsupported(MoneyManagementConfig config, string error) =>
        new(RobotMoneyStatus.Unsupported, config, RobotMoneySource.None, false, "fixed_quantity_not_supported", error);

    /// <summary>
    /// The code is chosen by searching the message text, ignoring case, for schemaVersion.
    /// </summary>
    private static string SchemaErrorCode(InvalidDataException exception) =>
        exception.Message.Contains("schemaVersion", StringComparison.OrdinalIgnoreCase)
            ? "unknown_money_management_schema"
            : "invalid_money_management";

    // ------------------------------------------------------------------ input

    private static bool TryReadNestedMoneyManagement(
        IReadOnlyDictionary<string, object?> capitalConfig,
        out IReadOnlyDictionary<string, object?>? nested,
        out bool unreadable)
    {
        nested = null;
        unreadable = false;
        object? candidate = null;
        var found = false;
        // Keys are scanned by hand with a case-insensitive comparison, since capitalConfig's own
        // comparer may be case-sensitive; the first match wins.
        foreach (var pair in capitalConfig)
        {
            if (!string.Equals(pair.Key, "moneyManagement", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            candidate = pair.Value;
            found = true;
            break;
        }

        // Returns false when the key is absent or its value is null, letting the caller go on to
        // the unit and strategy sources.
        if (!found || candidate is null)
        {
            return false;
        }

        // A read-only dictionary is used as-is with its own key comparer, while a mutable
        // dictionary or JSON object is copied into a case-insensitive dictionary; JSON property
        // values stay JsonElement instances.
        if (candidate is IReadOnlyDictionary<string, object?> readOnly)
        {
            nested = readOnly;
            return true;
        }

        if (candidate is IDictionary<string, object?> dictionary)
        {
            nested = new Dictionary<string, object?>(dictionary, StringComparer.OrdinalIgnoreCase);
            return true;
        }

        if (candidate is JsonElement element && element.ValueKind == JsonValueKind.Object)
        {
            nested = element.EnumerateObject().ToDictionary(
                property => property.Name,
                property => (object?)property.Value,
                StringComparer.OrdinalIgnoreCase);
            return true;
        }

        // Any other value type, such as a string or a JSON array, reports true with unreadable
        // set.
        unreadable = true;
        return true;
    }

    private static IReadOnlyDictionary<string, object?>? ReadRiskConfigPositionSizing(
        IReadOnlyDictionary<string, object?>? riskConfig)
    {
        if (riskConfig is null)
        {
            return null;
        }

        // Only the first key matching positionSizing is considered; a value that is empty, null or
        // not an object ends the scan with null.
        foreach (var pair in riskConfig)
        {
            if (!string.Equals(pair.Key, "positionSizing", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            switch (pair.Value)
            {
                case IReadOnlyDictionary<string, object?> readOnly when readOnly.Count > 0:
                    return readOnly;
                case IDictionary<string, object?> dictionary when dictionary.Count > 0:
                    return new Dictionary<string, object?>(dictionary, StringComparer.OrdinalIgnoreCase);
                case JsonElement element when element.ValueKind == JsonValueKind.Object:
                {
                    var converted = element.EnumerateObject().ToDictionary(
                        property => property.Name,
                        property => (object?)property.Value,
                        StringComparer.OrdinalIgnoreCase);
                    // An empty JSON object yields null, so it counts as no baseline.
                    return converted.Count > 0 ? converted : null;
                }
            }

            return null;
        }

        return null;
    }

    private static decimal? ReadLegacyDecimal(IReadOnlyDictionary<string, object?>? values, string key)
    {
        if (values is null)
        {
            return null;
        }

        // Only the first matching key is read; NumberStyles.Number accepts thousands separators,
        // so "1,234.5" gives 1234.5, and a bool goes through Convert.ToDecimal and gives 1 or 0.
        foreach (var pair in values)
        {
            if (!string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A JSON string or plain string such as "12.5" is parsed with the invariant culture, and
            // unparseable text yields null. Other convertible values go through Convert.ToDecimal.
            return pair.Value switch
            {
                decimal decimalValue => decimalValue,
                JsonElement element when element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out var decimalValue) => decimalValue,
                JsonElement element when decimal.TryParse(element.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var decimalValue) => decimalValue,
                string text when decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var decimalValue) => decimalValue,
                string => null,
                IConvertible convertible => Convert.ToDecimal(convertible),
                _ => null,
            };
        }

        return null;
    }
}
