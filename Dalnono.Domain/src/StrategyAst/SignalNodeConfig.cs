/*
 * Node settings for a strategy graph: signal and risk nodes each hold a rule list that starts
 * empty, while the sizing node pairs a sizing AST with money-management config.
 */
using System.Collections.Generic;

namespace Dalnono.Domain.StrategyAst;

/// <summary>DAG 節點「輸入訊號」的設定與參數模型</summary>
/// <remarks>用於將策略規則捆綁為一個獨立且可獨立運算的 Graph Node 配置。</remarks>
public sealed record SignalNodeConfig
{
    public List<RuleAst> Rules { get; init; } = new();
}

/// <summary>DAG 節點「風控條件」的設定與參數模型</summary>
public sealed record RiskNodeConfig
{
    public List<RiskRuleAst> Rules { get; init; } = new();
}

/// <summary>DAG 節點「倉位與資金管理」的設定與參數模型</summary>
public sealed record PositionSizingNodeConfig
{
    public PositionSizingAst PositionSizing { get; init; }
    public Trading.MoneyManagementConfig MoneyManagement { get; init; }
}
