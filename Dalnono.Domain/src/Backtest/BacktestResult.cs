/*
 * Collects the outcome of one backtest run: the finished trades, events, traces, timelines,
 * capital curve, warnings, counters set by the engine, and the risk, filter and protection
 * settings in force. Totals such as trade count, profit sums, success rate and data period are
 * computed from Trades on every read and are never stored, so they always match the current list.
 * BacktestCapitalPoint is one sample of the capital curve. BacktestStrategySettings carries the
 * sizing, fee, bet and stop settings, and its Validate method checks only the sizing fields.
 */
using System.Linq;
using Dalnono.Domain.Backtest.Enums;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Validation;

namespace Dalnono.Domain.Backtest;

public class BacktestResult
{
    public string Symbol { get; set; } = string.Empty;
    public List<BackTestTradeResult> Trades { get; set; } = new();
    /// <summary>
    /// Rebuilt on every read. Each id joins the result's Symbol, the UtcTicks of the trade's begin
    /// and end dates and its list index, so two trades with equal dates still get distinct ids. The
    /// summary's own symbol field comes from trade.Symbol, and its reason text joins the trade's
    /// OpenInfos.
    /// </summary>
    public List<TradeSummary> TradeSummaries => Trades
        .Select((trade, index) => new TradeSummary(
            $"bt-{Symbol}-{trade.BeginDate.UtcTicks}-{trade.EndDate.UtcTicks}-{index}",
            trade.Symbol,
            TradeSummarySemantics.NormalizeDirection(trade.TradeDirection),
            trade.Quantity,
            trade.OpenRate,
            trade.CloseRate,
            trade.Leverage,
            trade.BeginDate,
            trade.EndDate,
            trade.Duration,
            trade.Profit,
            trade.ProfitPercentage,
            trade.Fees,
            TradeSummarySemantics.JoinReasonParts(trade.OpenInfos),
            TradeSummarySemantics.NormalizeCloseReason(trade.CloseTradeReason)))
        .ToList();
    public List<TradeEvent> TradeEvents { get; set; } = new();
    public List<DecisionTrace> DecisionTraces { get; set; } = new();
    public List<TradeTimeline> TradeTimelines { get; set; } = new();
    public List<BacktestCapitalPoint> CapitalCurve { get; set; } = new(); 
    public List<string> DataWarnings { get; set; } = new();
    public List<StrategyExecutionCompatibilityIssue> CompatibilityWarnings { get; set; } = new();

    public int SellSignalCount { get; set; } = 0;
    public int StopLossCount { get; set; } = 0;
    public int TakeProfitCount { get; set; } = 0;
    public int TrailingStopCount { get; set; } = 0;
    public int TimeStopCount { get; set; } = 0;
    
    public DateTimeOffset CompletionTime { get; set; }
    public decimal FinalEquity { get; set; } = 0;
    public MoneyManagementSummary MoneyManagement { get; set; }
    public RiskProfile? RiskProfile { get; set; }
    public PositionProtectionSettings? PositionProtection { get; set; }
    public TradeFilterOptions? TradeFilter { get; set; }
    public int BlockedSignalCount { get; set; } = 0;
    public int RiskTriggeredCount { get; set; } = 0;
    public int FilterBlockedSignalCount { get; set; } = 0;
    public int InsufficientCashCount { get; set; } = 0;
    public bool MaxDrawdownProtectionTriggered { get; set; } = false;
    public bool DailyLossProtectionTriggered { get; set; } = false;
    public int? MaxConcurrentPositions { get; set; }
    public string? RiskTriggerReason { get; set; }
    public DateTimeOffset? RiskTriggerTime { get; set; }

    /// <summary>单次运行的 K线数据覆盖摘要.</summary>
    public BacktestDataUsageSummary? DataUsageSummary { get; set; }
    
    /// <summary>
    /// Enumerable.Average over int durations yields a double, which is cast to decimal; for
    /// example, durations 3 and 4 give 3.5. The count check returns zero first because Average
    /// throws on an empty sequence.
    /// </summary>
    public decimal AverageDuration => Trades.Count > 0 ? (decimal)Trades.Average(x => x.Duration) : decimal.Zero;
    public int AmountOfTrades => Trades.Count;
    
    /// <summary>
    /// Counts only trades whose ProfitPercentage is strictly above zero, so a break-even trade
    /// counts as not profitable.
    /// </summary>
    public int AmountOfProfitableTrades => Trades.Count > 0
        ? Trades?.Count(x => x.ProfitPercentage > decimal.Zero) ?? 0
        : 0;
    
    /// <summary>
    /// Plain sum of each trade's Profit; an empty list gives zero.
    /// </summary>
    public decimal TotalProfit => Trades.Count > 0 ? Trades?.Sum(x => x.Profit) ?? decimal.Zero : 0;
    
    /// <summary>
    /// Adds the per-trade percentages without compounding: two trades at 10 each give 20, not 21.
    /// </summary>
    public decimal TotalProfitPercentage => Trades.Count > 0 ? Trades?.Sum(x => x.ProfitPercentage) ?? decimal.Zero : 0;
    
    public decimal ProfitPercentageRelativeToTotal => Trades.Count > 0 ? Trades?.Sum(x => x.ProfitPercentageRelativeToTotal) ?? decimal.Zero : 0;
    
    /// <summary>
    /// Percentage of profitable trades: 3 profitable out of 4 gives 3 / 4 * 100 = 75; with no
    /// trades it is zero.
    /// </summary>
    public decimal SuccessRate => Trades.Count > 0 ? AmountOfTrades > 0 ? (decimal)AmountOfProfitableTrades / AmountOfTrades * 100 : 0 : 0;

    /// <summary>
    /// Span in fractional days from the earliest BeginDate to the latest EndDate across all trades.
    /// For example, if the first trade begins at hour 0 and the last ends 36 hours later, the
    /// result is 1.5.
    /// </summary>
    public decimal DataPeriod => Trades.Count > 0 ? ((decimal)((Trades?.Max(x => x.EndDate) - Trades?.Min(x => x.BeginDate)) ?? TimeSpan.Zero).TotalDays) : decimal.Zero;
}

/// <summary>
/// 资金曲线数据点.
/// 向后兼容: Money 保持 == Equity (用于图表或简单绘制).
/// </summary>
public class BacktestCapitalPoint
{
    public DateTimeOffset Time { get; set; }
    /// <summary>当前账户总价值 (== Equity)，兼容旧逻辑.</summary>
    public decimal Money { get; set; }
    /// <summary>现金余额.</summary>
    public decimal? Cash { get; set; }
    /// <summary>权益= Cash + UnrealizedPnl.</summary>
    public decimal? Equity { get; set; }
    /// <summary>已实现盈亏 (截至该点).</summary>
    public decimal? RealizedPnl { get; set; }
    /// <summary>未实现盈亏.</summary>
    public decimal? UnrealizedPnl { get; set; }
    /// <summary>当前开仓数量.</summary>
    public int? OpenPositionCount { get; set; }
}

/// <summary>Объединенные все策略Конфигурация (слой Domain)</summary>
public sealed class BacktestStrategySettings
{
    public TradeAmountManagerType CapitalManagementType { get; set; }
    public MoneyManagementConfig MoneyManagement { get; set; }
    public MoneyManagementSummary MoneyManagementSummary { get; set; }
    public decimal FixedAmount { get; set; }
    public decimal Percentage { get; set; }
    public decimal InitialCapital { get; set; }
    public int Leverage { get; set; }
    public decimal FeeRate { get; set; }
    public decimal SlippageRate { get; set; }
    public int MaxTradeCount { get; set; }
    public bool EnableExecutionTrace { get; set; } = false;

    public BetStrategy BetType { get; set; } = BetStrategy.Standard;
    public double MartingaleNumber { get; set; }
    public int MaxFailedCount { get; set; } = 0;
    
    /// <summary>
    /// Включить止损
    /// </summary>
    public bool EnableStopLoss { get; set; }
    
    /// <summary>
    /// Типы止损: Процентное止损 иATR止损
    /// </summary>
    public StopLossType StopLossType { get; set; } = StopLossType.Percentage;
    
    /// <summary>
    /// Процентное止损: 固定止损Процентное比 (0.001 = 0.1%)
    /// </summary>
    public decimal StopLossPercentage { get; set; }
    
    /// <summary>
    /// ATR止损: ATR周期
    /// </summary>
    public int StopLossAtrLength { get; set; }
    
    /// <summary>
    /// ATR止损: ATR倍数
    /// </summary>
    public double StopLossAtrScale { get; set; }
    
    /// <summary>
    /// Включить止盈
    /// </summary>
    public bool EnableTakeProfit { get; set; } = false;
    
    /// <summary>
    /// 止盈Процентное比 (0.001 = 0.1%)
    /// </summary>
    public decimal TakeProfitPercentage { get; set; }
    
    /// <summary>
    /// Включить移动止损
    /// </summary>
    public bool EnableTrailingStopLoss { get; set; } = false;
    
    /// <summary>
    /// Активировать移动止损的盈Процентное比
    /// </summary>
    public decimal TrailingStopActivePercentage { get; set; }
    
    /// <summary>
    /// 移动止损的вернуть撤Процентное比
    /// </summary>
    public decimal TrailingStopOffsetPercentage { get; set; }
    
    /// <summary>
    /// проверка配置是否合法
    /// </summary>
    public void Validate()
    {
        // Only the FixedAmount and Percentage sizing types are checked. Kelly, VolatilityBased and
        // RiskPerTrade pass without any check, and the stop-loss, take-profit and trailing fields
        // are not checked here.
        if (CapitalManagementType == TradeAmountManagerType.FixedAmount && FixedAmount <= 0)
            throw new InvalidOperationException("FixedAmount must be > 0");
            
        // Percentage is a fraction of capital in (0, 1]: 0.25 and 1 pass, while 0 or 25 throw.
        if (CapitalManagementType == TradeAmountManagerType.Percentage && (Percentage <= 0 || Percentage > 1))
            throw new InvalidOperationException("Percentage must be between 0 and 1");
    }
}
