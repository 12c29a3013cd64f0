using Dalnono.Domain.Trading;

namespace Dalnono.Domain.Validation;

/// <summary>
/// 策略在回測、優化、模擬或上線前可用的背景資料。
/// </summary>
public sealed record StrategyPreflightContext
{
    /// <summary>
    /// 起始資金。
    /// </summary>
    public decimal InitialCash { get; init; } = 10000m;

    /// <summary>
    /// 可用歷史 K 線數量；若尚未讀取資料則為 null。
    /// </summary>
    public int? AvailableCandleCount { get; init; }

    /// <summary>
    /// 將執行的標的。
    /// </summary>
    public IReadOnlyList<string> Symbols { get; init; } = [];

    /// <summary>
    /// 各標的可用 K 線數量，key 不區分大小寫。
    /// </summary>
    public IReadOnlyDictionary<string, int> SymbolCandleCounts { get; init; } =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 倉位保護設定。
    /// </summary>
    public PositionProtectionSettings PositionProtection { get; init; } = PositionProtectionSettings.None;

    /// <summary>
    /// 風險設定檔。
    /// </summary>
    public Dalnono.Domain.Risk.RiskProfile RiskProfile { get; init; } = Dalnono.Domain.Risk.RiskProfile.None;
}

/// <summary>
/// 策略執行前的完整檢查結果。
/// </summary>
/// <param name="Issues">檢查發現的問題。</param>
public sealed record PreflightReport(IReadOnlyList<PreflightIssue> Issues)
{
    /// <summary>
    /// 依最嚴重問題判斷的嚴重程度。
    /// </summary>
    public PreflightSeverity Severity =>
        Issues.Any(issue => issue.Severity == PreflightSeverity.Error)
            ? PreflightSeverity.Error
            : Issues.Any(issue => issue.Severity == PreflightSeverity.Warning)
                ? PreflightSeverity.Warning
                : PreflightSeverity.Info;

    /// <summary>
    /// 指示是否存在會阻止策略執行的錯誤。
    /// </summary>
    public bool HasErrors => Severity == PreflightSeverity.Error;
}

/// <summary>
/// 單一執行前檢查問題。
/// </summary>
/// <param name="Severity">問題嚴重程度。</param>
/// <param name="Code">穩定的機器可讀問題代碼。</param>
/// <param name="Message">使用者可讀的問題描述。</param>
/// <param name="Suggestion">建議的修正動作。</param>
/// <param name="RelatedNodeId">相關策略節點識別碼。</param>
/// <param name="RelatedConditionId">相關條件識別碼。</param>
public sealed record PreflightIssue(
    PreflightSeverity Severity,
    string Code,
    string Message,
    string Suggestion,
    string? RelatedNodeId = null,
    string? RelatedConditionId = null);
