/*
 * Holds a live strategy bot's account figures, open trade, counters, recent history and cooldown
 * and protection flags as one immutable value. Callers build it through the constructor, whose
 * first 30 parameters are required and last 20 optional. They read it through init-only
 * properties, derive changed copies with `with` expressions, and take it apart with Deconstruct,
 * which returns the same 50 values in constructor order. Nothing is computed or validated here:
 * each property holds exactly what the constructor or a `with` initializer stored.
 */
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Trading;
using System.Text.Json.Serialization;

namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// As a record, the type gets value equality over all 50 properties, each compared with its type's
/// default equality comparer. List properties holding different array or List&lt;T&gt; instances
/// with identical items therefore make two states unequal, and a `with` copy shares the same list
/// instances as its source. Being sealed, it cannot be derived from, so no subtype can add members
/// to that equality.
/// </summary>
public sealed record LiveStrategyBotRuntimeState
{
    /// <summary>
    /// Parameter names match property names exactly, including case, so named arguments and
    /// positional order line up one to one with the properties and with Deconstruct. New optional
    /// parameters belong at the end: inserting one before an existing parameter would shift the
    /// positional arguments of existing callers, and this stays silent whenever the types happen to
    /// match.
    /// </summary>
    public LiveStrategyBotRuntimeState(
        decimal Cash,
        decimal RealizedPnl,
        decimal TotalFees,
        decimal PeakEquity,
        decimal MaxDrawdownRatio,
        decimal PositionQuantity,
        decimal PositionAveragePrice,
        decimal ActiveTradeRealizedGrossPnl,
        decimal ActiveTradeAccumulatedFees,
        string? ActiveTradeId,
        string? ActiveTradeDirection,
        decimal ActiveTradeEntryQuantity,
        decimal ActiveTradeEntryPrice,
        DateTimeOffset? ActiveTradeOpenedAt,
        string? ActiveTradeOpenReason,
        PositionProtection ActiveTradeProtection,
        long ActiveTradeEpoch,
        int TradeCount,
        int WinCount,
        int LossCount,
        long ClosedCandleCount,
        Candle? LastClosedCandle,
        Candle? LastStreamingCandle,
        IReadOnlyList<Candle> History,
        IReadOnlyList<LiveTradeJournalEntry> RecentTrades,
        IReadOnlyList<LiveTradeJournalEntry> JournalTrades,
        IReadOnlyList<LiveOrderSnapshot> RecentOrders,
        IReadOnlyList<LiveStrategyBotEvent> RecentEvents,
        IReadOnlyList<StrategyBehaviorEvent> RecentBehaviorEvents,
        string? Symbol,
        int CurrentMoneyStep = 0,
        decimal LastTradePnL = 0m,
        string LastTradeResult = "None",
        decimal LastCalculatedOrderSize = 0m,
        decimal CumulativeRoundingShortfall = 0m,
        decimal CumulativeSequenceCost = 0m,
        IReadOnlyList<OrderIdempotencyState>? OrderIdempotencyStates = null,
        DateTimeOffset? ConsecutiveLossCooldownExpiresAt = null,
        DateTimeOffset? AfterMaxStepCooldownUntilUtc = null,
        string? LastAfterMaxStepAction = null,
        DateTimeOffset? LastAfterMaxStepTriggeredAtUtc = null,
        string? LastAfterMaxStepReason = null,
        string? ConfiguredAfterMaxStepAction = null,
        bool IsTradeProtected = false,
        string? ProtectionKind = null,
        string? ProtectionReason = null,
        bool ProtectionCanResume = false,
        int SchemaVersion = 0,
        long? ActiveTradeEntryClosedCandleCount = null,
        int ConsecutiveLossPauseLossCount = 0)
    {
        // Each argument is stored as given, with no null checks, range checks or copies. A caller
        // that passes a mutable list and later changes it therefore changes what this state
        // exposes.
        this.Cash = Cash;
        this.RealizedPnl = RealizedPnl;
        this.TotalFees = TotalFees;
        this.PeakEquity = PeakEquity;
        this.MaxDrawdownRatio = MaxDrawdownRatio;
        this.PositionQuantity = PositionQuantity;
        this.PositionAveragePrice = PositionAveragePrice;
        this.ActiveTradeRealizedGrossPnl = ActiveTradeRealizedGrossPnl;
        this.ActiveTradeAccumulatedFees = ActiveTradeAccumulatedFees;
        this.ActiveTradeId = ActiveTradeId;
        this.ActiveTradeDirection = ActiveTradeDirection;
        this.ActiveTradeEntryQuantity = ActiveTradeEntryQuantity;
        this.ActiveTradeEntryPrice = ActiveTradeEntryPrice;
        this.ActiveTradeOpenedAt = ActiveTradeOpenedAt;
        this.ActiveTradeOpenReason = ActiveTradeOpenReason;
        this.ActiveTradeProtection = ActiveTradeProtection;
        this.ActiveTradeEpoch = ActiveTradeEpoch;
        this.TradeCount = TradeCount;
        this.WinCount = WinCount;
        this.LossCount = LossCount;
        this.ClosedCandleCount = ClosedCandleCount;
        this.LastClosedCandle = LastClosedCandle;
        this.LastStreamingCandle = LastStreamingCandle;
        this.History = History;
        this.RecentTrades = RecentTrades;
        this.JournalTrades = JournalTrades;
        this.RecentOrders = RecentOrders;
        this.RecentEvents = RecentEvents;
        this.RecentBehaviorEvents = RecentBehaviorEvents;
        this.Symbol = Symbol;
        this.CurrentMoneyStep = CurrentMoneyStep;
        this.LastTradePnL = LastTradePnL;
        this.LastTradeResult = LastTradeResult;
        this.LastCalculatedOrderSize = LastCalculatedOrderSize;
        this.CumulativeRoundingShortfall = CumulativeRoundingShortfall;
        this.CumulativeSequenceCost = CumulativeSequenceCost;
        this.OrderIdempotencyStates = OrderIdempotencyStates;
        this.ConsecutiveLossCooldownExpiresAt = ConsecutiveLossCooldownExpiresAt;
        this.AfterMaxStepCooldownUntilUtc = AfterMaxStepCooldownUntilUtc;
        this.LastAfterMaxStepAction = LastAfterMaxStepAction;
        this.LastAfterMaxStepTriggeredAtUtc = LastAfterMaxStepTriggeredAtUtc;
        this.LastAfterMaxStepReason = LastAfterMaxStepReason;
        this.ConfiguredAfterMaxStepAction = ConfiguredAfterMaxStepAction;
        this.IsTradeProtected = IsTradeProtected;
        this.ProtectionKind = ProtectionKind;
        this.ProtectionReason = ProtectionReason;
        this.ProtectionCanResume = ProtectionCanResume;
        this.SchemaVersion = SchemaVersion;
        this.ActiveTradeEntryClosedCandleCount = ActiveTradeEntryClosedCandleCount;
        this.ConsecutiveLossPauseLossCount = ConsecutiveLossPauseLossCount;
    }

    /// <summary>
    /// Init-only, so a value changes only by building a new instance: either through the
    /// constructor or through a `with` expression that copies every other property unchanged.
    /// </summary>
    public decimal Cash { get; init; }
    public decimal RealizedPnl { get; init; }
    public decimal TotalFees { get; init; }
    public decimal PeakEquity { get; init; }
    public decimal MaxDrawdownRatio { get; init; }
    public decimal PositionQuantity { get; init; }
    public decimal PositionAveragePrice { get; init; }
    public decimal ActiveTradeRealizedGrossPnl { get; init; }
    public decimal ActiveTradeAccumulatedFees { get; init; }
    public string? ActiveTradeId { get; init; }
    public string? ActiveTradeDirection { get; init; }
    public decimal ActiveTradeEntryQuantity { get; init; }
    public decimal ActiveTradeEntryPrice { get; init; }
    public DateTimeOffset? ActiveTradeOpenedAt { get; init; }
    public string? ActiveTradeOpenReason { get; init; }
    public PositionProtection ActiveTradeProtection { get; init; }
    public long ActiveTradeEpoch { get; init; }
    public int TradeCount { get; init; }
    public int WinCount { get; init; }
    public int LossCount { get; init; }
    public long ClosedCandleCount { get; init; }
    public Candle? LastClosedCandle { get; init; }
    public Candle? LastStreamingCandle { get; init; }
    /// <summary>
    /// History through RecentBehaviorEvents are six non-nullable lists that come from required
    /// constructor arguments. OrderIdempotencyStates differs: it is nullable and falls back to null
    /// when omitted.
    /// </summary>
    public IReadOnlyList<Candle> History { get; init; }
    public IReadOnlyList<LiveTradeJournalEntry> RecentTrades { get; init; }
    public IReadOnlyList<LiveTradeJournalEntry> JournalTrades { get; init; }
    public IReadOnlyList<LiveOrderSnapshot> RecentOrders { get; init; }
    public IReadOnlyList<LiveStrategyBotEvent> RecentEvents { get; init; }
    public IReadOnlyList<StrategyBehaviorEvent> RecentBehaviorEvents { get; init; }
    public string? Symbol { get; init; }
    /// <summary>
    /// Properties from here down come from optional parameters and take their defaults when the
    /// caller leaves them out. For example, a state built from only the 30 required arguments has
    /// CurrentMoneyStep 0, LastTradePnL 0, LastTradeResult "None", IsTradeProtected false and
    /// SchemaVersion 0. It also has null for OrderIdempotencyStates, for all three timestamps and
    /// for ActiveTradeEntryClosedCandleCount.
    /// </summary>
    public int CurrentMoneyStep { get; init; }
    public decimal LastTradePnL { get; init; }
    /// <summary>
    /// The only non-nullable string among the optional members. Omitting it yields the literal
    /// "None" rather than null, so readers can compare it without a null check unless a caller
    /// passes null explicitly.
    /// </summary>
    public string LastTradeResult { get; init; }
    public decimal LastCalculatedOrderSize { get; init; }
    public decimal CumulativeRoundingShortfall { get; init; }
    public decimal CumulativeSequenceCost { get; init; }
    /// <summary>
    /// Null here is what an omitted argument gives, and it is distinct from an empty list. Code
    /// reading the state can use that difference to tell "never supplied" apart from "supplied with
    /// no entries".
    /// </summary>
    public IReadOnlyList<OrderIdempotencyState>? OrderIdempotencyStates { get; init; }
    public DateTimeOffset? ConsecutiveLossCooldownExpiresAt { get; init; }
    public DateTimeOffset? AfterMaxStepCooldownUntilUtc { get; init; }
    public string? LastAfterMaxStepAction { get; init; }
    public DateTimeOffset? LastAfterMaxStepTriggeredAtUtc { get; init; }
    public string? LastAfterMaxStepReason { get; init; }
    public string? ConfiguredAfterMaxStepAction { get; init; }
    public bool IsTradeProtected { get; init; }
    public string? ProtectionKind { get; init; }
    public string? ProtectionReason { get; init; }
    public bool ProtectionCanResume { get; init; }
    public int SchemaVersion { get; init; }
    /// <summary>
    /// Nullable, unlike ClosedCandleCount, so null and 0 stay distinct values: a stored 0 is a
    /// count the caller passed, while null is what omitting the argument gives.
    /// </summary>
    public long? ActiveTradeEntryClosedCandleCount { get; init; }
    public int ConsecutiveLossPauseLossCount { get; init; }

    /// <summary>
    /// Lets callers write var (cash, realizedPnl, ...) = state; the tuple must list all 50
    /// positions, with discards for unwanted ones, in constructor order. Adding a property means
    /// adding it here at the matching position. Otherwise deconstruction no longer mirrors
    /// construction, and the new value cannot be reached this way.
    /// </summary>
    public void Deconstruct(
        out decimal Cash,
        out decimal RealizedPnl,
        out decimal TotalFees,
        out decimal PeakEquity,
        out decimal MaxDrawdownRatio,
        out decimal PositionQuantity,
        out decimal PositionAveragePrice,
        out decimal ActiveTradeRealizedGrossPnl,
        out decimal ActiveTradeAccumulatedFees,
        out string? ActiveTradeId,
        out string? ActiveTradeDirection,
        out decimal ActiveTradeEntryQuantity,
        out decimal ActiveTradeEntryPrice,
        out DateTimeOffset? ActiveTradeOpenedAt,
        out string? ActiveTradeOpenReason,
        out PositionProtection ActiveTradeProtection,
        out long ActiveTradeEpoch,
        out int TradeCount,
        out int WinCount,
        out int LossCount,
        out long ClosedCandleCount,
        out Candle? LastClosedCandle,
        out Candle? LastStreamingCandle,
        out IReadOnlyList<Candle> History,
        out IReadOnlyList<LiveTradeJournalEntry> RecentTrades,
        out IReadOnlyList<LiveTradeJournalEntry> JournalTrades,
        out IReadOnlyList<LiveOrderSnapshot> RecentOrders,
        out IReadOnlyList<LiveStrategyBotEvent> RecentEvents,
        out IReadOnlyList<StrategyBehaviorEvent> RecentBehaviorEvents,
        out string? Symbol,
        out int CurrentMoneyStep,
        out decimal LastTradePnL,
        out string LastTradeResult,
        out decimal LastCalculatedOrderSize,
        out decimal CumulativeRoundingShortfall,
        out decimal CumulativeSequenceCost,
        out IReadOnlyList<OrderIdempotencyState>? OrderIdempotencyStates,
        out DateTimeOffset? ConsecutiveLossCooldownExpiresAt,
        out DateTimeOffset? AfterMaxStepCooldownUntilUtc,
        out string? LastAfterMaxStepAction,
        out DateTimeOffset? LastAfterMaxStepTriggeredAtUtc,
        out string? LastAfterMaxStepReason,
        out string? ConfiguredAfterMaxStepAction,
        out bool IsTradeProtected,
        out string? ProtectionKind,
        out string? ProtectionReason,
        out bool ProtectionCanResume,
        out int SchemaVersion,
        out long? ActiveTradeEntryClosedCandleCount,
        out int ConsecutiveLossPauseLossCount)
    {
        // Copies each property into its out parameter; list properties hand back the same
        // instances, not copies.
        Cash = this.Cash;
        RealizedPnl = this.RealizedPnl;
        TotalFees = this.TotalFees;
        PeakEquity = this.PeakEquity;
        MaxDrawdownRatio = this.MaxDrawdownRatio;
        PositionQuantity = this.PositionQuantity;
        PositionAveragePrice = this.PositionAveragePrice;
        ActiveTradeRealizedGrossPnl = this.ActiveTradeRealizedGrossPnl;
        ActiveTradeAccumulatedFees = this.ActiveTradeAccumulatedFees;
        ActiveTradeId = this.ActiveTradeId;
        ActiveTradeDirection = this.ActiveTradeDirection;
        ActiveTradeEntryQuantity = this.ActiveTradeEntryQuantity;
        ActiveTradeEntryPrice = this.ActiveTradeEntryPrice;
        ActiveTradeOpenedAt = this.ActiveTradeOpenedAt;
        ActiveTradeOpenReason = this.ActiveTradeOpenReason;
        ActiveTradeProtection = this.ActiveTradeProtection;
        ActiveTradeEpoch = this.ActiveTradeEpoch;
        TradeCount = this.TradeCount;
        WinCount = this.WinCount;
        LossCount = this.LossCount;
        ClosedCandleCount = this.ClosedCandleCount;
        LastClosedCandle = this.LastClosedCandle;
        LastStreamingCandle = this.LastStreamingCandle;
        History = this.History;
        RecentTrades = this.RecentTrades;
        JournalTrades = this.JournalTrades;
        RecentOrders = this.RecentOrders;
        RecentEvents = this.RecentEvents;
        RecentBehaviorEvents = this.RecentBehaviorEvents;
        Symbol = this.Symbol;
        CurrentMoneyStep = this.CurrentMoneyStep;
        LastTradePnL = this.LastTradePnL;
        LastTradeResult = this.LastTradeResult;
        LastCalculatedOrderSize = this.LastCalculatedOrderSize;
        CumulativeRoundingShortfall = this.CumulativeRoundingShortfall;
        CumulativeSequenceCost = this.CumulativeSequenceCost;
        // OrderIdempotencyStates and the three timestamp values may come back null, so
        // deconstructed variables need the same null handling as the properties.
        OrderIdempotencyStates = this.OrderIdempotencyStates;
        ConsecutiveLossCooldownExpiresAt = this.ConsecutiveLossCooldownExpiresAt;
        AfterMaxStepCooldownUntilUtc = this.AfterMaxStepCooldownUntilUtc;
        LastAfterMaxStepAction = this.LastAfterMaxStepAction;
        LastAfterMaxStepTriggeredAtUtc = this.LastAfterMaxStepTriggeredAtUtc;
        LastAfterMaxStepReason = this.LastAfterMaxStepReason;
        ConfiguredAfterMaxStepAction = this.ConfiguredAfterMaxStepAction;
        IsTradeProtected = this.IsTradeProtected;
        ProtectionKind = this.ProtectionKind;
        ProtectionReason = this.ProtectionReason;
        ProtectionCanResume = this.ProtectionCanResume;
        SchemaVersion = this.SchemaVersion;
        ActiveTradeEntryClosedCandleCount = this.ActiveTradeEntryClosedCandleCount;
        ConsecutiveLossPauseLossCount = this.ConsecutiveLossPauseLossCount;
    }
}
