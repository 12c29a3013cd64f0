/*
 * Turns an API request to create or update a bot into a normalized BotDefinitionRecord. ToRecord
 * picks the symbols and the bot id, then the strategy config, strategy AST, capital mode and
 * sizing value. It builds the pipeline definition last, because that step needs the AST, the
 * capital config and the initial cash. Missing or non-positive numbers fall back to defaults, and
 * helpers turn loosely typed config values and free text into decimals and id slugs.
 */
using System.Globalization;
using System.Text.Json;
using Dalnono.Host.LiveTrading;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.Domain.Risk;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;
using MediatR;
using Microsoft.AspNetCore.Mvc;

namespace Dalnono.Host.Controllers;


/// <summary>
/// Optional members come last with null defaults, so callers that omit them still bind; every
/// string member is trimmed or defaulted in ToRecord rather than here.
/// </summary>
public sealed record UpsertBotDefinitionRequest(
    string BotId,
    string Name,
    string Notes,
    List<string> Tags,
    string Exchange,
    string MarketType,
    string Symbol,
    IReadOnlyList<string> Symbols,
    string Timeframe,
    string StrategyTemplateId,
    string StrategyDefinitionId,
    StrategyPipelineDefinition? StrategyDefinition,
    Dictionary<string, object?> StrategyConfig,
    StrategyAst? StrategyAst,
    Dictionary<string, object?> RiskConfig,
    RiskProfile? RiskProfile,
    PositionProtectionSettings? PositionProtection,
    TradeFilterOptions? TradeFilter,
    Dictionary<string, object?> CapitalConfig,
    UpsertBotCredentialRequest? Credential,
    string ExecutionMode,
    decimal? InitialCash,
    decimal? OrderQuantity,
    string? CapitalMode = null,
    decimal? OrderSizingValue = null,
    BotRuntimeConfig? RuntimeConfig = null)
{
    /// <summary>
    /// 当前 Pipeline 契约的工资基线只服务新资金管理组件配置，避免影响旧图的固定订单量路径。
    /// </summary>
    private static MoneyManagementConfig? ResolvePipelineMoneyBaseline(
        StrategyAst resolvedStrategyAst,
        IReadOnlyDictionary<string, object?>? normalizedCapitalConfig,
        decimal resolvedInitialCash)
    {
        // Only the presence of the key counts; its value is not inspected.
        bool explicitlyUsesMoneyManagement = normalizedCapitalConfig is not null &&
                                            normalizedCapitalConfig.ContainsKey("moneyManagement");
        // The null-conditional chain yields null when PositionSizing or ExtensionData is missing,
        // so comparing with true treats that as not legacy.
        bool legacyPositionSizing = resolvedStrategyAst.PositionSizing?.ExtensionData?.Keys.Any(key =>
            string.Equals(key, "schemaVersion", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(key, "mode", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(key, "baseSizingMode", StringComparison.OrdinalIgnoreCase)) == true;
        // A legacy sizing block wins unless the capital config asks for money management, and then
        // the pipeline is built with no baseline.
        if (legacyPositionSizing && !explicitlyUsesMoneyManagement)
        {
            return null;
        }

        // The fallback base order size is 10% of initial cash, rounded to two places and never
        // below 1; for example, 10000 gives 1000, and 5 gives 0.5, which is raised to 1.
        return MoneyManagementConfig.FromCapitalConfig(
            normalizedCapitalConfig,
            fallbackBaseOrderSize: Math.Max(1, Math.Round(resolvedInitialCash * 0.1m, 2)));
    }

    /// <summary>
    /// 将 API 请求转换为可持久化的 BotDefinitionRecord（强类型投影）。
    /// The BotDefinition owns Symbol/Symbols; Timeframe remains intentionally separate.
    /// </summary>
    public BotDefinitionRecord ToRecord(
        DateTimeOffset createdAt,
        DateTimeOffset updatedAt,
        string? fallbackBotId = null,
        string? credentialId = null,
        string? credentialLabel = null)
    {
        // At least one symbol is required, and the first normalized symbol becomes the primary
        // Symbol, which is also used for the generated id and the market context.
        var requestedSymbols = LiveStrategySymbolNormalizer.Normalize(Symbol, Symbols);
        if (requestedSymbols.Count == 0)
        {
            throw new ArgumentException("Symbol is required.");
        }

        var resolvedSymbol = requestedSymbols[0];
        // The bot id comes from the trimmed BotId, then the trimmed fallbackBotId, and only then
        // from a freshly generated id.
        var resolvedBotId = !string.IsNullOrWhiteSpace(BotId)
            ? BotId.Trim()
            : !string.IsNullOrWhiteSpace(fallbackBotId)
                ? fallbackBotId.Trim()
                : GenerateBotId(Exchange, MarketType, resolvedSymbol, Timeframe);

        var normalizedStrategyConfig = BotDefinitionRecord.NormalizeDictionary(StrategyConfig);
        // Enrichment replaces the config only for the customdsl template, matched after trimming
        // and ignoring case, and only when the enricher returns a Dictionary; otherwise the
        // normalized config is kept.
        if (string.Equals(StrategyTemplateId?.Trim(), "customdsl", StringComparison.OrdinalIgnoreCase) &&
            CustomDslSummaryEnricher.Enrich(normalizedStrategyConfig) is Dictionary<string, object?> enriched)
        {
            normalizedStrategyConfig = enriched;
        }
        // An AST supplied in the request is used as is; otherwise one is converted from the
        // template, config, risk and protection settings, and a market context built from the
        // trimmed request fields.
        var resolvedStrategyAst = StrategyAst ?? LegacyStrategyToAstAdapter.Convert(
            StrategyTemplateId.Trim(),
            normalizedStrategyConfig,
            RiskProfile,
            PositionProtection,
            string.IsNullOrWhiteSpace(Name) ? null : Name.Trim(),
            new MarketContextAst
            {
                MarketType = MarketType.Trim(),
                Symbol = resolvedSymbol,
                Timeframe = Timeframe.Trim()
            });
        var normalizedCapitalConfig = BotDefinitionRecord.NormalizeDictionary(CapitalConfig);
        // Null, zero and negative values all fall back, so InitialCash 0 becomes 10000 and
        // OrderQuantity -2 becomes 1.
        var resolvedInitialCash = InitialCash is > 0 ? InitialCash.Value : 10000m;
        var resolvedOrderQuantity = OrderQuantity is > 0 ? OrderQuantity.Value : 1m;
        // Capital mode is resolved first because the sizing-value fallback depends on whether the
        // mode is FixedQuantity.
        var resolvedCapitalMode = ResolveCapitalModeForRequest(normalizedCapitalConfig);
        var resolvedOrderSizingValue = ResolveSizingValueForRequest(normalizedCapitalConfig, resolvedOrderQuantity, resolvedCapitalMode);
        // Because of the null-coalescing operator, the money baseline is computed only when no
        // pipeline definition was supplied.
        var resolvedPipelineDefinition = StrategyDefinition ?? StrategyPipelineAdapter.FromAst(
            resolvedStrategyAst,
            TradeFilter,
            ResolvePipelineMoneyBaseline(resolvedStrategyAst, normalizedCapitalConfig, resolvedInitialCash));

        // FixedQuantity is stored as a null CapitalModeName, and a record built here never needs
        // the quantity-unit migration.
        return new BotDefinitionRecord(
            resolvedBotId,
            string.IsNullOrWhiteSpace(Name) ? null : Name.Trim(),
            string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
            BotDefinitionRecord.NormalizeTags(Tags),
            Exchange.Trim(),
            MarketType.Trim(),
            resolvedSymbol,
            Timeframe.Trim(),
            StrategyTemplateId.Trim(),
            StrategyDefinitionId,
            resolvedPipelineDefinition,
            normalizedStrategyConfig,
            resolvedStrategyAst,
            BotDefinitionRecord.NormalizeDictionary(RiskConfig),
            RiskProfile?.Normalize(),
            PositionProtection?.Normalize(),
            TradeFilter?.Normalize(),
            normalizedCapitalConfig,
            credentialId,
            credentialLabel,
            string.IsNullOrWhiteSpace(ExecutionMode) ? "paper" : ExecutionMode.Trim(),
            resolvedInitialCash,
            resolvedOrderQuantity,
            RuntimeConfig,
            createdAt,
            updatedAt,
            requestedSymbols)
        {
            SchemaVersion = BotDefinitionRecord.CurrentSchemaVersion,
            CapitalModeName = resolvedCapitalMode == Dalnono.Domain.Trading.CapitalMode.FixedQuantity ? null : resolvedCapitalMode.ToString(),
            OrderSizingValue = resolvedOrderSizingValue,
            NeedsQuantityUnitMigration = false
        };
    }

    /// <summary>
    /// An explicit CapitalMode wins only if it parses, ignoring case, to something other than
    /// FixedQuantity; a requested FixedQuantity, blank or unparsable value falls through to the
    /// capital config.
    /// </summary>
    internal CapitalMode ResolveCapitalModeForRequest(IReadOnlyDictionary<string, object?>? normalizedCapitalConfig)
    {
        if (!string.IsNullOrWhiteSpace(CapitalMode) &&
            Enum.TryParse<CapitalMode>(CapitalMode, true, out var parsed) &&
            parsed != Dalnono.Domain.Trading.CapitalMode.FixedQuantity)
        {
            return parsed;
        }

        return OrderSizingUnit.FromCapitalConfig(normalizedCapitalConfig);
    }

    internal decimal? ResolveSizingValueForRequest(
        IReadOnlyDictionary<string, object?>? normalizedCapitalConfig,
        decimal resolvedOrderQuantity,
        CapitalMode capitalMode)
    {
        // Precedence runs from the explicit OrderSizingValue to the config keys orderSizingValue,
        // fixedAmount and percentage, each used only if it converts to a decimal; for example,
        // {"percentage": "25"} yields 25.
        if (OrderSizingValue.HasValue)
        {
            return OrderSizingValue.Value;
        }

        if (normalizedCapitalConfig is not null &&
            normalizedCapitalConfig.TryGetValue("orderSizingValue", out var rawValue) &&
            TryToDecimal(rawValue, out var parsed))
        {
            return parsed;
        }

        if (normalizedCapitalConfig is not null &&
            normalizedCapitalConfig.TryGetValue("fixedAmount", out var rawFixedAmount) &&
            TryToDecimal(rawFixedAmount, out var parsedFixedAmount))
        {
            return parsedFixedAmount;
        }

        if (normalizedCapitalConfig is not null &&
            normalizedCapitalConfig.TryGetValue("percentage", out var rawPercentage) &&
            TryToDecimal(rawPercentage, out var parsedPercentage))
        {
            return parsedPercentage;
        }

        // With no usable value, non-fixed modes reuse the resolved order quantity, and
        // FixedQuantity returns null.
        return capitalMode != Dalnono.Domain.Trading.CapitalMode.FixedQuantity ? resolvedOrderQuantity : null;
    }

    private static bool TryToDecimal(object? raw, out decimal value)
    {
        value = default;
        switch (raw)
        {
            case decimal d:
                value = d;
                return true;
            case int i:
                value = i;
                return true;
            case long l:
                value = l;
                return true;
            // NaN and infinities are rejected, but a finite double outside decimal's range makes
            // the explicit cast throw OverflowException.
            case double db when !double.IsNaN(db) && !double.IsInfinity(db):
                value = (decimal)db;
                return true;
            // Strings are parsed with the invariant culture's number format.
            case string s when decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed):
                value = parsed;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Each part is slugified with its own fallback, and the current UTC Unix milliseconds are
    /// appended; for example, Binance, spot, BTC/USDT and 1h give binance-spot-btc-usdt-1h-
    /// followed by the timestamp.
    /// </summary>
    private static string GenerateBotId(string exchange, string marketType, string symbol, string timeframe)
    {
        var normalizedExchange = Slugify(exchange, "bot");
        var normalizedMarketType = Slugify(marketType, "spot");
        var normalizedSymbol = Slugify(symbol, "pair");
        var normalizedTimeframe = Slugify(timeframe, "tf");
        var unixMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        return $"{normalizedExchange}-{normalizedMarketType}-{normalizedSymbol}-{normalizedTimeframe}-{unixMillis}";
    }

    private static string Slugify(string? raw, string fallback)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }

        // Each run of characters that are not letters or digits collapses into a single dash, and
        // IsLetterOrDigit also keeps non-ASCII letters.
        var chars = new List<char>();
        var lastDash = false;
        foreach (var c in raw.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c))
            {
                chars.Add(c);
                lastDash = false;
                continue;
            }

            if (!lastDash)
            {
                chars.Add('-');
                lastDash = true;
            }
        }

        // Leading and trailing dashes are trimmed, and if nothing remains (for example, "///"
        // reduces to "-" and then to empty), the fallback is returned.
        var normalized = new string(chars.ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(normalized) ? fallback : normalized;
    }

}
