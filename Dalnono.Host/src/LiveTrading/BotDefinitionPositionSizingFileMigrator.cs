using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace Dalnono.Host.LiveTrading;

/// <summary>
/// Startup migration for persisted bot definitions: rewrites legacy hybrid position-sizing
/// documents — legacy keys such as <c>kind</c> next to wire-shape keys — to the canonical single
/// wire shape before the bot store is loaded.
/// </summary>
/// <remarks>
/// Legacy keys are only dropped from documents that already carry wire-shape keys
/// (<c>schemaVersion</c>, <c>mode</c> or <c>baseSizingMode</c>). A stale <c>moneyManagement</c>
/// entry in the strategy definition is aligned with the strategy AST's sizing document.
/// </remarks>
public static class BotDefinitionPositionSizingFileMigrator
{
    private static readonly string[] LegacyKeys =
        ["kind", "fixedQuantity", "fixedCashAmount", "percentOfCapital", "maxExposurePercent"];

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Backs up <paramref name="filePath"/> and rewrites each bot entry that carries a legacy
    /// position-sizing document. Returns <see langword="true"/> when the file was rewritten.
    /// </summary>
    public static bool MigrateFile(string filePath, ILogger? logger = null)
    {
        // A missing file, unparsable JSON or a non-array root are all reported as "not rewritten"
        // rather than failing startup.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        if (!File.Exists(filePath))
        {
            return false;
        }

        var text = File.ReadAllText(filePath);
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return false;
        }
        if (root is not JsonArray array)
        {
            return false;
        }

        var rewrittenBots = 0;
        foreach (var entry in array)
        {
            if (entry is not JsonObject bot)
            {
                continue;
            }

            var botChanged = false;
            var sizing = bot["strategyAst"] is JsonObject strategyAst
                ? strategyAst["positionSizing"] as JsonObject
                : null;
            if (sizing is not null)
            {
                // Only the AST copy and a nested definition copy are cleaned; documents without
                // wire-shape keys keep their legacy keys.
                botChanged |= StripLegacyKeysFromCanonicalDocument(sizing);
            }

            // The strategy definition can duplicate the AST document. Clean both, then align
            // any stored moneyManagement hint that still differs from the AST sizing document.
            var strategyDefinitionObject = bot["strategyDefinition"] as JsonObject;
            var definitionSizing = strategyDefinitionObject?["positionSizing"] as JsonObject;
            if (definitionSizing?["positionSizing"] is JsonObject nestedSizing)
            {
                botChanged |= StripLegacyKeysFromCanonicalDocument(nestedSizing);
            }

            var capitalConfig = bot["capitalConfig"] as JsonObject;
            var capitalHasMoneyMgmt = capitalConfig?.ContainsKey("moneyManagement") == true;
            var astHasWireShape = sizing is not null && HasWireShapeKeys(sizing);
            // The definition's moneyManagement is overwritten only when capitalConfig has no
            // moneyManagement of its own and the AST document is in wire shape.
            if (!capitalHasMoneyMgmt
                && astHasWireShape
                && definitionSizing?.ContainsKey("moneyManagement") == true
                && definitionSizing["moneyManagement"] is JsonObject staleMoneyMgmt
                && !JsonNode.DeepEquals(staleMoneyMgmt, sizing!))
            {
                // Deep clone is required because a JsonNode can have only one parent; assigning
                // sizing directly would throw.
                definitionSizing["moneyManagement"] = sizing!.DeepClone();
                botChanged = true;
            }

            if (botChanged)
            {
                rewrittenBots++;
            }
        }

        // With no changes the file is left untouched and no backup is made.
        if (rewrittenBots == 0)
        {
            return false;
        }

        // The backup carries a second-resolution UTC stamp; overwrite false makes a second run
        // within the same second throw instead of replacing an earlier backup.
        var backupPath = $"{filePath}.bak-position-sizing-migration-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}";
        File.Copy(filePath, backupPath, overwrite: false);
        logger?.LogInformation(
            "Position-sizing migration: backed up {Path} to {BackupPath} ({Count} bot(s) to clean).",
            filePath, backupPath, rewrittenBots);

        // Writes to a temp file then moves it over the original, so a crash mid-write leaves the
        // original file rather than a truncated one.
        var output = root.ToJsonString(WriteOptions);
        var tempPath = filePath + ".position-sizing-migration.tmp";
        File.WriteAllText(tempPath, output);
        File.Move(tempPath, filePath, overwrite: true);

        try
        {
            // Re-reads from disk to check the written result, not the in-memory tree.
            Verify(filePath);
        }
        catch (Exception ex)
        {
            // Any verification failure restores the backup and throws, so the store never loads a
            // half-migrated file.
            File.Copy(backupPath, filePath, overwrite: true);
            throw new InvalidOperationException(
                $"Position-sizing migration verification failed for {filePath}; the original file was restored from {backupPath}.",
                ex);
        }

        logger?.LogInformation(
            "Position-sizing migration: rewrote {Path} ({Count} bot(s) cleaned; backup at {BackupPath}).",
            filePath, rewrittenBots, backupPath);
        return true;
    }

    /// <summary>True when the document is a canonical wire shape (<c>schemaVersion</c>/<c>mode</c> keys) carrying legacy ones; the legacy keys are dropped.</summary>
    private static bool StripLegacyKeysFromCanonicalDocument(JsonObject positionSizing)
    {
        if (!HasWireShapeKeys(positionSizing))
        {
            return false;
        }

        var removed = false;
        foreach (var legacyKey in LegacyKeys)
        {
            removed |= positionSizing.Remove(legacyKey);
        }

        return removed;
    }

    /// <summary>
    /// Any one of the three keys marks a document as wire shape.
    /// </summary>
    private static bool HasWireShapeKeys(JsonObject positionSizing) =>
        positionSizing.ContainsKey("schemaVersion")
        || positionSizing.ContainsKey("mode")
        || positionSizing.ContainsKey("baseSizingMode");

    private static void Verify(string filePath)
    {
        var text = File.ReadAllText(filePath);
        if (JsonNode.Parse(text) is not JsonArray array)
        {
            throw new InvalidOperationException("Migrated file is not a JSON array.");
        }

        foreach (var entry in array)
        {
            if (entry is not JsonObject bot)
            {
                continue;
            }

            VerifyNoHybrid(bot["strategyAst"] as JsonObject);
            VerifyNoHybrid((bot["strategyDefinition"] as JsonObject)?["positionSizing"] as JsonObject, nested: true);
        }
    }

    private static void VerifyNoHybrid(JsonObject? sizingContainer, bool nested = false)
    {
        // Both branches read the same key; callers pass the container that holds positionSizing in
        // either case.
        var sizing = nested
            ? (sizingContainer?["positionSizing"] as JsonObject)
            : (sizingContainer?["positionSizing"] as JsonObject);
        if (sizing is null || !HasWireShapeKeys(sizing))
        {
            return;
        }

        foreach (var legacyKey in LegacyKeys)
        {
            if (sizing.ContainsKey(legacyKey))
            {
                throw new InvalidOperationException(
                    $"Hybrid positionSizing document survived migration (legacy key '{legacyKey}' still present).");
            }
        }
    }
}
