/*
 * Holds a stored live-bot definition and turns it into the runtime LiveStrategyBotDefinition.
 * ToLiveDefinition builds one candle subscription per effective symbol and picks the primary one.
 * It resolves the capital mode and normalizes the strategy, risk and capital dictionaries on the
 * way. NormalizeDictionary, NormalizeValue and NormalizeJsonElement together turn deserialized
 * JsonElement values into plain CLR values with case-insensitive keys. NormalizeTags cleans tag
 * lists on their own.
 */
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.Host.LiveTrading;

public sealed record BotDefinitionRecord(
    string BotId,
    string Name,
    string? Notes,
    List<string>? Tags,
    string Exchange,
    string MarketType,
    string Symbol,
    string Timeframe,
    string? StrategyTemplateId,
    string? StrategyDefinitionId,
    Domain.StrategyAst.StrategyPipelineDefinition? StrategyDefinition,
    Dictionary<string, object?>? StrategyConfig,
    Domain.StrategyAst.StrategyAst? StrategyAst,
    Dictionary<string, object?>? RiskConfig,
    Domain.Risk.RiskProfile? RiskProfile,
    PositionProtectionSettings? PositionProtection,
    TradeFilterOptions? TradeFilter,
    Dictionary<string, object?>? CapitalConfig,
    string CredentialId,
    string? CredentialLabel,
    string ExecutionMode,
    decimal InitialCash,
    decimal OrderQuantity,
    BotRuntimeConfig RuntimeConfig,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<string>? Symbols = null)
{
    public const int CurrentSchemaVersion = 2;

    public int SchemaVersion { get; init; }

    public string? CapitalModeName { get; init; }

    public decimal? OrderSizingValue { get; init; }

    // 为 true 时表示 OrderQuantity 来自旧数据缺省 0，应由 API 以 CapitalConfig 迁移进来的实际合约张数覆盖
    public bool NeedsQuantityUnitMigration { get; init; }

    // 进场评估执行器模式，仅显式持久化时写入；
    // 旧 Bot 为 null，运行时解释为 Control
    [System.Text.Json.Serialization.JsonPropertyName("evaluatorMode")]
    public Domain.StrategyAst.StrategyEvaluatorMode? EvaluatorMode { get; init; }

    // 是否启用影子评估日志，仅增加 AST 求值日志并不改变下单路径。旧数据缺字段时映射为 false
    [System.Text.Json.Serialization.JsonPropertyName("enableAstShadowMode")]
    public bool EnableAstShadowMode { get; init; }

    // 资金管理设置的整体，从 CapitalConfig 解析得出
    [System.Text.Json.Serialization.JsonPropertyName("effectiveMoneyManagement")]
    public Domain.Trading.MoneyManagementConfig? EffectiveMoneyManagement { get; init; }

    // 资金管理设置的来源
    [System.Text.Json.Serialization.JsonPropertyName("moneyManagementSource")]
    public string? MoneyManagementSource { get; init; }

    public LiveStrategyBotDefinition ToLiveDefinition()
    {
        var effectiveSymbols = LiveStrategySymbolNormalizer.Normalize(Symbol, Symbols);
        // An empty normalized list falls back to the raw Symbol, so the primary subscription
        // always has a symbol even when the subscriptions array below is empty.
        var primarySymbol = effectiveSymbols.Count == 0 ? Symbol : effectiveSymbols[0];
        // Each effective symbol gets its own subscription on the same exchange, market type and
        // timeframe; the first one matches the primary subscription built below.
        var subscriptions = effectiveSymbols.Select(symbol => new LiveCandleSubscription(
            Exchange,
            MarketType,
            symbol,
            Timeframe)).ToArray();
        var resolvedCapitalMode = ResolveCapitalMode();
        // A null EvaluatorMode is passed on as the legacy runtime evaluator, the definition's default.
        return new LiveStrategyBotDefinition(
            BotId,
            new LiveCandleSubscription(Exchange, MarketType, primarySymbol, Timeframe),
            StrategyTemplateId,
            NormalizeDictionary(StrategyConfig),
            StrategyAst,
            NormalizeDictionary(RiskConfig),
            RiskProfile?.Normalize(),
            PositionProtection?.Normalize(),
            TradeFilter?.Normalize(),
            NormalizeDictionary(CapitalConfig),
            CredentialId,
            CredentialLabel,
            ExecutionMode,
            InitialCash,
            OrderQuantity,
            resolvedCapitalMode,
            OrderSizingValue,
            NeedsQuantityUnitMigration,
            StrategyDefinitionId,
            StrategyDefinition,
            RuntimeConfig,
            subscriptions,
            TradingTimeZone: null,
            EvaluatorMode: EvaluatorMode ?? Domain.StrategyAst.StrategyEvaluatorMode.LegacyStrategyRuntime,
            EnableAstShadowMode: EnableAstShadowMode,
            EffectiveMoneyManagement: EffectiveMoneyManagement,
            MoneyManagementSource: MoneyManagementSource);
    }

    /// <summary>
    /// An explicit CapitalModeName wins only when it is non-blank, parses case-insensitively and is
    /// not Unspecified. Otherwise the mode is inferred from CapitalConfig. Enum.TryParse also
    /// accepts numeric strings such as "1".
    /// </summary>
    public CapitalMode ResolveCapitalMode()
    {
        // CapitalModeName 由前端按合约张数/USDT 名义值提交，是资金模式的一等公民；
        // 历史 live-bot 数据无 capitalModeName 时再从 capitalConfig 的枚举/数值形态兜底推断，
        // 不能靠 InitialCash 与 OrderQuantity 二选一推断（USDT 刚好等于合约张数的情况下会失对称）
        if (!string.IsNullOrWhiteSpace(CapitalModeName)
            && Enum.TryParse<CapitalMode>(CapitalModeName, ignoreCase: true, out var parsed)
            && parsed != CapitalMode.Unspecified)
        {
            return parsed;
        }

        // The config is normalized first, so the inference sees long, decimal and string values
        // rather than raw JsonElement instances.
        return OrderSizingUnit.FromCapitalConfig(NormalizeDictionary(CapitalConfig));
    }

    /// <summary>
    /// A null input stays null, and an empty input yields a new empty dictionary. Any other input
    /// is copied with case-insensitive keys, so keys that differ only by case, such as "mode" and
    /// "Mode", make ToDictionary throw.
    /// </summary>
    public static Dictionary<string, object?>? NormalizeDictionary(Dictionary<string, object?>? source)
    {
        if (source is null || source.Count == 0)
        {
            return source is null ? null : new Dictionary<string, object?>();
        }

        return source.ToDictionary(
            static item => item.Key,
            static item => NormalizeValue(item.Value),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Nested dictionaries are normalized recursively. Any other value, including lists, is
    /// returned unchanged.
    /// </summary>
    private static object? NormalizeValue(object? value)
    {
        return value switch
        {
            null => null,
            System.Text.Json.JsonElement element => NormalizeJsonElement(element),
            Dictionary<string, object?> dictionary => NormalizeDictionary(dictionary),
            _ => value
        };
    }

    /// <summary>
    /// Converts a JSON value into a CLR value, recursing through objects and arrays. Objects become
    /// case-insensitive dictionaries, so property names that differ only by case throw. Arrays
    /// become List&lt;object?&gt;.
    /// </summary>
    private static object? NormalizeJsonElement(System.Text.Json.JsonElement element)
    {
        return element.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null => null,
            System.Text.Json.JsonValueKind.String => element.GetString(),
            System.Text.Json.JsonValueKind.Number => element.TryGetInt64(out var longValue)
                ? longValue
                : element.TryGetDecimal(out var decimalValue)
                    ? decimalValue
                    : element.GetDouble(),
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.Object => element.EnumerateObject().ToDictionary(
                static item => item.Name,
                static item => NormalizeJsonElement(item.Value),
                StringComparer.OrdinalIgnoreCase),
            System.Text.Json.JsonValueKind.Array => element.EnumerateArray().Select(NormalizeJsonElement).ToList(),
            _ => element.ToString()
        };
    }

    /// <summary>
    /// Trims each tag, drops null or blank ones and removes case-insensitive duplicates, keeping
    /// the first spelling. For example, [" a ", "A", ""] gives ["a"].
    /// </summary>
    public static List<string>? NormalizeTags(IEnumerable<string>? tags)
    {
        if (tags is null) return null;
        var normalized = tags
            .Select(static tag => tag?.Trim())
            .Where(static tag => !string.IsNullOrWhiteSpace(tag))
            .Select(static tag => tag!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A list with no usable tags is reported as null, the same as a missing list.
        return normalized.Count == 0 ? null : normalized;
    }
}
