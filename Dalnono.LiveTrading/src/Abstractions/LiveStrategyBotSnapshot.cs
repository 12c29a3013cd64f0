using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;

namespace Dalnono.LiveTrading.Abstractions

{
    /// <summary>
    /// Represents a read-model snapshot of a live strategy bot instance.
    /// </summary>
    /// <param name="BotId">Stable runtime identifier for the live bot instance.</param>
    /// <param name="State">Current lifecycle state of the live bot runtime.</param>
    /// <param name="Subscription">Primary market-data subscription associated with the bot instance.</param>
    /// <param name="StrategyTemplateId">Identifier of the strategy template used to compile this bot.</param>
    /// <param name="StrategyConfig">Strategy-specific configuration snapshot.</param>
    /// <param name="RiskConfig">Risk-specific resolved configuration snapshot.</param>
    /// <param name="RiskProfile">Structured risk profile used by the runtime.</param>
    /// <param name="PositionProtection">Broker-agnostic position protection settings.</param>
    /// <param name="TradeFilter">Effective optional trade-gate settings.</param>
    /// <param name="ActivePositionProtection">Active bracket targets for the current position.</param>
    /// <param name="CapitalConfig">Capital configuration snapshot.</param>
    /// <param name="CredentialId">Credential identifier associated with this bot runtime configuration.</param>
    /// <param name="CredentialLabel">Human-readable credential label associated with this bot runtime configuration.</param>
    /// <param name="ExecutionMode">Configured execution mode label for operator visibility.</param>
    /// <param name="InitialCash">Initial cash allocation snapshot.</param>
    /// <param name="Cash">Current cash balance.</param>
    /// <param name="Equity">Current equity value.</param>
    /// <param name="OrderQuantity">Effective order quantity resolved for the strategy.</param>
    /// <param name="CurrentMoneyStep">Current money management step index associated with the sizing state.</param>
    /// <param name="LastTradePnL">Last completed trade profit and loss.</param>
    /// <param name="LastTradeResult">Operator-facing classification of the last completed trade result.</param>
    /// <param name="LastCalculatedOrderSize">Last calculated order size value exposed by runtime state.</param>
    /// <param name="MoneyManagement">Explainable money-management decision summary.</param>
    /// <param name="PositionQuantity">Current netted position quantity.</param>
    /// <param name="PositionAveragePrice">Current average position entry price.</param>
    /// <param name="ClosedCandleCount">Total number of closed candles processed by the bot.</param>
    /// <param name="LastSignalType">Last emitted signal type label.</param>
    /// <param name="LastSignalReason">Human-readable reason attached to the last signal.</param>
    /// <param name="LastDecisionAt">Timestamp of the last candle decision processed by the bot.</param>
    /// <param name="LastClosedCandle">Last closed candle observed by the runtime.</param>
    /// <param name="IsTradeProtected">Whether the strategy has requested trading protection.</param>
    /// <param name="ProtectionKind">Operator-facing protection classification.</param>
    /// <param name="ProtectionReason">Human-readable protection reason.</param>
    /// <param name="ProtectionCanResume">Whether the runtime has enough information to suggest a safe resume path.</param>
    /// <param name="Statistics">Aggregated per-bot trading statistics.</param>
    /// <param name="DailyPnl">Grouped daily pnl history.</param>
    /// <param name="WeeklyPnl">Grouped weekly pnl history.</param>
    /// <param name="RecentTrades">Recent executed trade journal entries.</param>
    /// <param name="TradeSummaries">Detailed completed trade summaries.</param>
    /// <param name="RecentEvents">Recent runtime events for the bot instance.</param>
    /// <param name="RecentBehaviorEvents">Recent explainable strategy behavior events for bot-side UI surfaces.</param>
    /// <param name="OrderSummaries">Detailed order lifecycle summaries grouped by exchange-assigned trade id.</param>
    /// <param name="RecentOrders">Recent lightweight order snapshots.</param>
    /// <param name="LastReconciliation">Last execution reconciliation result associated with the bot's linked trades.</param>
    /// <param name="StrategyName">Operator-facing strategy name.</param>
    /// <param name="StrategyVersion">Operator-facing strategy version.</param>
    /// <param name="StrategySummary">Short operator-facing strategy summary.</param>
    /// <param name="LastDecisionReason">Operator-facing reason for the last decision or no-trade state.</param>
    /// <param name="ActiveTradeId">Exchange-neutral active broker trade id when a live position is open.</param>
    /// <param name="ActiveTradeEpoch">Increments each time a new trade id becomes active for the bot.</param>
    /// <param name="PositionDiagnostic">Explainable current-position diagnostic string from the symbol runtime.</param>
    /// <param name="Subscriptions">Every subscribed timeframe / symbol pair managed by this bot.</param>
    /// <param name="SymbolStates">Per-symbol multi-symbol / multi-TF runtime lines.</param>
    /// <param name="CurrentPositions">Concurrent positions (one per symbol with open size).</param>
    /// <param name="LastTickBySymbol">Latest tick price aggregated per symbol for dashboard surfaces.</param>
    /// <param name="FeedStatusBySymbol">Latest feed reconciliation health line per symbol (gap / duplicate).</param>
    /// <param name="StrategyEntrySummary">Customer-visible entry rules summary propagated from Management Center entry blocks.</param>
    /// <param name="StrategyExitSummary">Customer-visible exit rules summary propagated from Management Center logic.</param>
    /// <param name="ConfiguredAfterMaxStepAction">Configured money-management action at the configured maximum step.</param>
    public sealed record LiveStrategyBotSnapshot(
        string BotId,
        LiveBotState State,
        LiveCandleSubscription Subscription,
        string StrategyTemplateId,
        IReadOnlyDictionary<string, object?> StrategyConfig,
        IReadOnlyDictionary<string, object?> RiskConfig,
        RiskProfile RiskProfile,
        PositionProtectionSettings PositionProtection,
        TradeFilterOptions TradeFilter,
        PositionProtection ActivePositionProtection,
        IReadOnlyDictionary<string, object?> CapitalConfig,
        string CredentialId,
        string CredentialLabel,
        string ExecutionMode,
        decimal InitialCash,
        decimal Cash,
        decimal Equity,
        decimal OrderQuantity,
        int CurrentMoneyStep,
        decimal LastTradePnL,
        string LastTradeResult,
        decimal LastCalculatedOrderSize,
        MoneyManagementSummary MoneyManagement,
        decimal PositionQuantity,
        decimal PositionAveragePrice,
        long ClosedCandleCount,
        string? LastSignalType,
        string? LastSignalReason,
        DateTimeOffset? LastDecisionAt,
        Candle? LastClosedCandle,
        bool IsTradeProtected,
        string ProtectionKind,
        string ProtectionReason,
        bool ProtectionCanResume,
        LiveStrategyBotStatistics Statistics,
        IReadOnlyList<LivePnlPeriodSummary> DailyPnl,
        IReadOnlyList<LivePnlPeriodSummary> WeeklyPnl,
        IReadOnlyList<LiveTradeJournalEntry> RecentTrades,
        IReadOnlyList<TradeSummary> TradeSummaries,
        IReadOnlyList<LiveStrategyBotEvent> RecentEvents,
        IReadOnlyList<StrategyBehaviorEvent> RecentBehaviorEvents,
        IReadOnlyList<OrderSummary> OrderSummaries,
        IReadOnlyList<LiveOrderSnapshot> RecentOrders,
        LiveExecutionReconciliation LastReconciliation,
        string StrategyName,
        string StrategyVersion,
        string StrategySummary,
        PipelineNodeRuntimeState PipelineState,
        PipelineNodeRuntimeState FilterState,
        PipelineNodeRuntimeState SignalState,
        PipelineNodeRuntimeState RiskState,
        PipelineNodeRuntimeState PositionSizingState,
        string? LastDecision,
        string? LastDecisionReason,
        DateTimeOffset? LastEvaluatedAt,
        string? ActiveTradeId = null,
        long ActiveTradeEpoch = 0,
        string? PositionDiagnostic = null,
        IReadOnlyList<LiveCandleSubscription>? Subscriptions = null,
        IReadOnlyList<LiveSymbolRuntimeSnapshot>? SymbolStates = null,
        IReadOnlyList<LiveCurrentPositionSnapshot>? CurrentPositions = null,
        IReadOnlyDictionary<string, decimal?>? LastTickBySymbol = null,
        IReadOnlyDictionary<string, string>? FeedStatusBySymbol = null,
        string? StrategyEntrySummary = null,
        string? StrategyExitSummary = null,
        string? ConfiguredAfterMaxStepAction = null)
    {
        // Declared outside the positional parameter list, so the generated constructor and
        // Deconstruct do not include it; callers set it with an object initializer or a with
        // expression. When a producer never sets it, the snapshot carries
        // LiveMarketHealthSnapshot.HealthyDefault rather than null, so readers can always
        // dereference it. That also means a missing assignment is reported as the default value,
        // not as absent data. As a record member it still takes part in value equality and is
        // carried over by with expressions unless overridden there.
        public LiveMarketHealthSnapshot MarketHealth { get; init; } = LiveMarketHealthSnapshot.HealthyDefault;
    }
}
