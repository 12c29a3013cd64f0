namespace Dalnono.Domain.StrategyAst;

/// <summary>
/// 為 customdsl 形式的 StrategyConfig 推導 entrySummary / exitSummary,
/// 並把它寫回 StrategyConfig["entrySummary"] / ["exitSummary"].
///
/// 失敗與空 config 時不產出摘要, 呼叫端可透過 DiagnosticSink 取得診斷訊息.
/// </summary>
public static class CustomDslSummaryEnricher
{
    /// <summary>
    /// Receives a message and, when the failure came from an exception, that exception; otherwise
    /// null.
    /// </summary>
    public delegate void DiagnosticSink(string message, Exception? error);

    /// <summary>
    /// 計算 customdsl StrategyConfig 對應的 entry / exit 摘要. 失敗時回傳 (null, null);
    /// 呼叫端可透過 <paramref name="diagnostics"/> 取得結構化診斷訊息.
    /// </summary>
    public static (string? Entry, string? Exit) Compute(
        IReadOnlyDictionary<string, object>? strategyConfig,
        DiagnosticSink? diagnostics = null)
    {
        // An empty config is treated like null and produces no summaries without reporting a
        // diagnostic.
        if (strategyConfig is null || strategyConfig.Count == 0)
        {
            return (null, null);
        }

        StrategyAst ast;
        try
        {
            // Any conversion exception is swallowed and reported through the sink, so enrichment
            // never throws for a malformed config.
            ast = LegacyStrategyToAstAdapter.Convert("customdsl", strategyConfig, null, null, null, null);
        }
        catch (Exception ex)
        {
            diagnostics?.Invoke(
                "CustomDslSummaryEnricher.Compute: AST conversion failed; entry/exit summary will be empty.",
                ex);
            return (null, null);
        }

        // A config with no trade-action rules has nothing to summarise, so both summaries are
        // null.
        if (ast is null || ast.Rules.Count == 0)
        {
            diagnostics?.Invoke(
                "CustomDslSummaryEnricher.Compute: customdsl config produced no trade-action rules.",
                error: null);
            return (null, null);
        }

        // Blank summaries are normalised to null so callers only need one check before writing a
        // key.
        var (entry, exit) = StrategyAstHumanizer.DescribeEntryExit(ast);
        return (
            string.IsNullOrWhiteSpace(entry) ? null : entry,
            string.IsNullOrWhiteSpace(exit) ? null : exit);
    }

    /// <summary>
    /// 嘗試自 strategyConfig 推導 entry / exit 摘要; strategyConfig 為 null 時回傳 null.
    /// 若計算到摘要, 回傳一份新的 Dictionary 含原本所有 key + 新 key (覆蓋既有的 entrySummary / exitSummary).
    /// 無法產出摘要時原樣回傳來源內容.
    /// </summary>
    public static IDictionary<string, object>? Enrich(
        IReadOnlyDictionary<string, object>? strategyConfig,
        DiagnosticSink? diagnostics = null)
    {
        if (strategyConfig is null)
        {
            return null;
        }

        var (entry, exit) = Compute(strategyConfig, diagnostics);
        if (entry is null && exit is null)
        {
            // 無法產出新摘要時原樣回傳來源內容; 來源不是可寫 Dictionary 時複製一份.
            return strategyConfig as IDictionary<string, object>
                ?? new Dictionary<string, object>(strategyConfig, StringComparer.OrdinalIgnoreCase);
        }

        // The copy uses case-insensitive keys, so an existing "EntrySummary" is overwritten rather
        // than duplicated.
        var dictionary = new Dictionary<string, object>(strategyConfig, StringComparer.OrdinalIgnoreCase);
        if (entry is not null)
        {
            dictionary["entrySummary"] = entry;
        }

        if (exit is not null)
        {
            dictionary["exitSummary"] = exit;
        }

        return dictionary;
    }
}
