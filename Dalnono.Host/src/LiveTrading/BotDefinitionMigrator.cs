using System.Globalization;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Microsoft.Extensions.Logging;

namespace Dalnono.Host.LiveTrading;

/// <summary>
/// Converts a persisted <see cref="BotDefinitionRecord"/> to schema version 2.
/// Call this when loading from either the file store or the legacy database to ensure a single upgrade path.
///
/// <para>
/// Migration to v2 derives the capital mode and the order sizing value from capitalConfig and
/// sets NeedsQuantityUnitMigration when no quantity unit has been decided yet, so the operator
/// has to pick a unit and resave.
/// </para>
/// </summary>
public static class BotDefinitionMigrator
{
    private const int TargetSchemaVersion = BotDefinitionRecord.CurrentSchemaVersion;

    public static BotDefinitionRecord Migrate(BotDefinitionRecord record, ILogger? logger = null)
    {
        BotDefinitionRecord migrated;
        // Records already at v2 keep their fields; only the default-mode case is flagged again so
        // the operator still chooses a unit.
        if (record.SchemaVersion >= TargetSchemaVersion)
        {
            // Already at current version: flag records that have no saved capital mode and
            // still derive the default mode from capitalConfig.
            if (!record.NeedsQuantityUnitMigration
                && record.CapitalModeName is null
                && OrderSizingUnit.FromCapitalConfig(
                    BotDefinitionRecord.NormalizeDictionary(record.CapitalConfig)) == CapitalMode.QuoteWithPosition)
            {
                // Null CapitalModeName with a QuoteWithPosition derivation means the unit was
                // never chosen explicitly.
                migrated = record with { NeedsQuantityUnitMigration = true };
            }
            else
            {
                migrated = record;
            }
        }
        else
        {
            var legacyMode = OrderSizingUnit.FromCapitalConfig(
                BotDefinitionRecord.NormalizeDictionary(record.CapitalConfig));
            var legacyValue = ReadLegacySizingValue(record);
            // A value of zero or below counts as no sizing value, same as null.
            var hasLegacyValue = legacyValue is > 0;
            var (targetMode, needsMigration) = ResolveMigrationTarget(legacyMode, hasLegacyValue);
            logger?.LogInformation(
                "Migrating bot {BotId}: schemaVersion {From} → {To}, capitalMode={Mode}, needsMigration={Needs}",
                record.BotId, record.SchemaVersion, TargetSchemaVersion,
                targetMode, needsMigration);

            // The version bump and field derivation use values read from the original record, not
            // from this intermediate copy.
            migrated = record with { SchemaVersion = TargetSchemaVersion };
            migrated = migrated with
            {
                CapitalModeName = targetMode == CapitalMode.QuoteWithPosition
                    ? null
                    : targetMode.ToString(),
                OrderSizingValue = legacyValue ?? record.OrderQuantity,
                NeedsQuantityUnitMigration = needsMigration
            };
        }

        // customDsl bots cache a strategySummary inside strategyConfig; re-render it
        // against the current serializer so migrated/loaded bots show an Indicators column.
        if (string.Equals(migrated.StrategyTemplateId, "customdsl", StringComparison.OrdinalIgnoreCase))
        {
            // Only invoked through the sink, which is created only when logger is non-null, so the
            // null-forgiving access never sees null.
            void Warn(string message, Exception error) => logger!.LogWarning(error, "{Message}", message);
            var enriched = CustomDslSummaryEnricher.Enrich(
                migrated.StrategyConfig,
                logger is null ? null : new CustomDslSummaryEnricher.DiagnosticSink(Warn));
            // Reassigns only when the enricher returned a different dictionary, keeping the record
            // instance when nothing changed.
            if (enriched is Dictionary<string, object?> dict && !ReferenceEquals(dict, migrated.StrategyConfig))
            {
                migrated = migrated with { StrategyConfig = dict };
            }
        }

        return migrated;
    }

    /// <summary>
    /// Resolves the (mode, needsMigration) pair for a legacy record (schema v1).
    /// Only a non-default mode with a sizing value is taken as decided; every other
    /// case keeps needsMigration=true so the user picks a unit.
    /// </summary>
    private static (CapitalMode Mode, bool NeedsMigration) ResolveMigrationTarget(
        CapitalMode legacyMode,
        bool legacyHasSizingValue)
    {
        // A non-default mode together with a sizing value is kept as-is and needs no further migration.
        if (legacyMode != CapitalMode.QuoteWithPosition && legacyHasSizingValue)
        {
            return (legacyMode, false);
        }
        // A non-default mode without a sizing value is kept, but the user must re-pick a unit.
        if (legacyMode != CapitalMode.QuoteWithPosition)
        {
            return (legacyMode, true);
        }
        return (CapitalMode.QuoteWithPosition, true);
    }

    private static decimal? ReadLegacySizingValue(BotDefinitionRecord record)
    {
        var capital = BotDefinitionRecord.NormalizeDictionary(record.CapitalConfig);
        if (capital is null)
        {
            return null;
        }

        // Lookup order sets precedence: orderSizingValue, then fixedAmount, then percentage, then
        // OrderQuantity. A percentage of 25 is returned as 25, with no unit attached.
        if (capital.TryGetValue("orderSizingValue", out var directRaw)
            && TryToDecimal(directRaw, out var direct))
        {
            return direct;
        }

        if (capital.TryGetValue("fixedAmount", out var fixedRaw)
            && TryToDecimal(fixedRaw, out var fixedAmount))
        {
            return fixedAmount;
        }

        if (capital.TryGetValue("percentage", out var percentRaw)
            && TryToDecimal(percentRaw, out var percent))
        {
            return percent;
        }

        // Zero or negative OrderQuantity yields null, meaning no legacy value.
        return record.OrderQuantity > 0 ? record.OrderQuantity : null;
    }

    private static bool TryToDecimal(object? raw, out decimal value)
    {
        value = default;
        switch (raw)
        {
            case decimal decimalValue:
                value = decimalValue;
                return true;
            case int intValue:
                value = intValue;
                return true;
            case long longValue:
                value = longValue;
                return true;
            // NaN and infinity have no decimal form; out-of-range finite doubles still throw on
            // the cast.
            case double doubleValue when !double.IsNaN(doubleValue) && !double.IsInfinity(doubleValue):
                value = (decimal)doubleValue;
                return true;
            // Parses using the invariant culture, so "1.5" reads the same regardless of the
            // server's locale.
            case string stringValue when decimal.TryParse(stringValue, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed):
                value = parsed;
                return true;
            default:
                return false;
        }
    }
}
