/*
 * Builds a live trading bot for one market subscription from a definition and keeps the bot's
 * runtime state: position, cash, trade statistics, order tracking and exchange updates. The
 * constructor checks the definition and copies its config maps with case-insensitive keys. It then
 * resolves the strategy source and money-management config, each of which can stop startup.
 * Strategy, risk, protection and filter settings are taken from the resolved pipeline first and
 * from the definition second. It wires the user data stream handlers, sets the starting position
 * and cash, runs a derivative safety check and replays past trades into the statistics and
 * loss-pause state.
 */
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Signals;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;
using Dalnono.LiveTrading.Execution;
using Dalnono.LiveTrading.Portfolio;
using Dalnono.LiveTrading.Streams;
using Dalnono.Strategies.Abstractions;
using Dalnono.Strategies.BuiltIn;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace Dalnono.LiveTrading;

public sealed partial class LiveStrategyBot : ILiveStrategyRuntimeBot, ILiveTradingBot, IMarketHealthAwareBot
{
    private const long WeakBehaviorThrottleCandles = 6;
    /// <summary>
    /// Starts with one free slot, so only one caller holds the gate at a time as long as every Wait
    /// is paired with one Release. The count can rise to 10 before Release throws
    /// SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(initialCount: 1, maxCount: 10);
    private readonly CancellationTokenSource _orderCts = new();
    /// <summary>
    /// Order ids compare without regard to case, so "ABC" and "abc" count as one id here.
    /// </summary>
    private readonly HashSet<string> _submittingOrderIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly IStrategy _strategy;
    /// <summary>
    /// Stays null unless shadow mode is enabled and a strategy pipeline was resolved in the
    /// constructor.
    /// </summary>
    private readonly IStrategy? _astShadowStrategy;
    private readonly ILiveOrderExecutor _orderExecutor;
    private readonly IMarginCalculator _marginCalculator;
    /// <summary>
    /// Starts with zero values for this subscription's market type and symbol.
    /// </summary>
    private Position _position;
    private decimal _exchangeAveragePrice; // 交易所实际均价
    private readonly List<Candle> _history = new();
    private readonly List<LiveStrategyBotEvent> _recentEvents = new();
    private readonly List<StrategyBehaviorEvent> _recentBehaviorEvents = new();
    private readonly List<LiveOrderSnapshot> _recentOrders = new();
    private readonly List<LiveTradeJournalEntry> _recentTrades = new();
    private readonly List<LiveTradeJournalEntry> _journalTrades = new();
    private readonly Dictionary<string, object?> _strategyConfig;
    private readonly Dictionary<string, object?> _riskConfig;
    private readonly RiskManager _riskManager;
    private readonly RiskProfile _riskProfile;
    private PortfolioRiskCheckResult? _portfolioRiskDecision;
    private readonly TradeFilterOptions _tradeFilterOptions;
    private readonly IPositionManager _positionManager;
    private readonly PositionProtectionSettings? _positionProtectionSettings;
    private readonly Dictionary<string, object?> _capitalConfig;
    private readonly Money.RobotMoneyResolution _moneyResolution;
    private readonly MoneyManagementConfig _moneyManagementConfig;
    private readonly MoneyManagementState _moneyManagementState = new();
    /// <summary>
    /// Placeholder only: the constructor replaces it with SyncConfig against the frozen
    /// money-management config before the bot can run.
    /// </summary>
    private MoneyManagementSummary _moneyManagementSummary = new(
        default,
        default,
        0m,
        0m,
        1m,
        0,
        0,
        0m,
        false,
        false,
        false,
        false,
        0m,
        0m,
        0m,
        default,
        false,
        null,
        null,
        null,
        default,
        null,
        null);
    private readonly IMoneyManagementService _moneyManagementService = new MoneyManagementService(null);
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, and [..12] keeps the first 12 of them as
    /// a short id.
    /// </summary>
    private string _martingaleSequenceId = Guid.NewGuid().ToString("N")[..12];
    // Per-sequence statistics
    private int _martingaleSequenceTradeCount; // number of trades in current sequence
    private decimal _martingaleCumulativeSequencePnl; // cumulative PnL for current sequence
    // Martingale decision traces (ring buffer, max 64)
    private readonly List<MartingaleDecisionTrace> _martingaleTraces = new List<MartingaleDecisionTrace>(64);
    private IndicatorCache? _currentIndicators;
    private IndicatorSeriesCache? _currentSeriesCache;

    // Generic executable pipeline snapshot retained for startup diagnostics only.
    private readonly ExecutableStrategyPipeline _executablePipeline;
    private readonly StrategyPipelineDefinition? _strategyPipeline;
    private readonly BotRuntimeConfig _runtimeConfig;
    private readonly Func<LiveCandleSubscription, DateTimeOffset, int, CancellationToken, ValueTask<IReadOnlyList<Candle>>>? _warmupLoader;
    private readonly int _requiredWarmupCandles;
    private decimal _cash;
    private decimal _realizedPnl;
    private decimal _totalFees;
    private decimal _peakEquity;
    private decimal _maxDrawdownRatio;
    private decimal _activeTradeRealizedGrossPnl;
    private decimal _activeTradeAccumulatedFees;
    private string? _activeTradeId;
    private string? _activeTradeDirection;
    private decimal _activeTradeEntryQuantity;
    private decimal _activeTradeEntryPrice;
    private DateTimeOffset? _activeTradeOpenedAt;
    private string? _activeTradeOpenReason;
    private PositionProtection? _activeTradeProtection;
    private long? _activeTradeEntryClosedCandleCount;
    private long _activeTradeEpoch;
    private long _behaviorEventSequence;
    private int _tradeCount;
    private int _winCount;
    private int _lossCount;
    private long _closedCandleCount;
    private Signal? _lastSignal;
    private DateTimeOffset? _lastDecisionAt;
    /// <summary>
    /// "IDLE" is the decision text shown until a decision is recorded.
    /// </summary>
    private string _lastDecision = "IDLE";
    private string? _lastDecisionReason;
    private DateTimeOffset? _lastEvaluatedAt;
    private PipelineNodeRuntimeState _pipelineState = PipelineNodeRuntimeState.Idle();
    private PipelineNodeRuntimeState _filterState = PipelineNodeRuntimeState.Idle();
    private PipelineNodeRuntimeState _signalState = PipelineNodeRuntimeState.Idle();
    private PipelineNodeRuntimeState _riskState = PipelineNodeRuntimeState.Idle();
    private PipelineNodeRuntimeState _positionSizingState = PipelineNodeRuntimeState.Idle();
    private Candle? _lastClosedCandle;
    private Candle? _lastStreamingCandle; // 流式缓冲：未收盘的 live 快照
    private LiveExecutionReconciliation? _lastReconciliation;
    private DateTimeOffset? _lastRiskCheckAt;
    private bool _isTradeProtected;
    private bool _timeStopImminentEventRaised;
    private int _protectionCloseRejectionCount;
    private string? _lastRejectedProtectionKind;
    private string? _lastWeakBehaviorKey;
    /// <summary>
    /// Starts at -1, below the zero that _closedCandleCount starts from, so it cannot match the
    /// counter's starting value.
    /// </summary>
    private long _lastWeakBehaviorClosedCandleCount = -1;
    private string? _protectionKind;
    private string? _protectionReason;
    private bool _protectionCanResume;
    private readonly ConsecutiveLossPauseState _consecutiveLossPauseState = new();
    /// <summary>
    /// Set to Error inside the constructor when the derivative safety check blocks trading.
    /// Otherwise it stays Starting.
    /// </summary>
    private LiveBotState _state = LiveBotState.Starting;
    /// <summary>
    /// Marked volatile, so a read always sees the latest snapshot reference written, even when it
    /// is read without taking _gate.
    /// </summary>
    private volatile LiveMarketHealthSnapshot _marketHealth = LiveMarketHealthSnapshot.HealthyDefault;
    private readonly Action<LiveTradeJournalEntry>? _onTradeClosed;
    private readonly PendingOrderStore? _pendingOrderStore;
    private readonly ILiveUserDataStream? _userDataStream;

    public string BotId { get; }
    public long ClosedCandleCount => _closedCandleCount;
    /// <summary>
    /// Counts closed candles since entry, clamped at zero, and is null when no entry count is
    /// recorded. For example, an entry at count 10 with the count now 14 gives 4.
    /// </summary>
    public long? HeldBars => _activeTradeEntryClosedCandleCount is { } entryClosedCandleCount
        ? Math.Max(0, _closedCandleCount - entryClosedCandleCount)
        : null;
    /// <summary>
    /// All four market identity properties read from Definition.Subscription, which the constructor
    /// requires to be non-null.
    /// </summary>
    public string Exchange => Definition.Subscription.Exchange;
    public string MarketType => Definition.Subscription.MarketType;
    public string Symbol => Definition.Subscription.Symbol;
    public string Timeframe => Definition.Subscription.Timeframe;
    private readonly StrategyExecutionCompatibilityReport _startupReport;
    private readonly StrategyAst? _startupAst;
    private readonly CapitalReservationManager? _capitalReservation;

    /// <summary>机器人状态持久化；为 null 时禁用（测试兼容）。</summary>
    private readonly BotStateStore? _botStateStore;
    private readonly EventLogWriter? _eventLog;

    /// <summary>交易安全设置存储；为 null 时禁用安全检查（测试兼容）。</summary>
    private readonly LiveTradingSafetySettingsStore? _safetySettingsStore;

    /// <summary>交易对精度缓存；为 null 时禁用精度量化（测试兼容）。</summary>
    private readonly SymbolPrecisionCache? _precisionCache;
    private readonly IOptionsMonitor<LiveTradingExecutionOptions>? _executionOptions;
    private readonly ITimeProvider _timeProvider;
    private readonly IPortfolioCashSource? _portfolioCashSource;
    private readonly FundingCostTracker _fundingCostTracker;

    /// <summary>外部推送的最新仓位快照（来自 User Data Stream）。</summary>
    private LivePositionUpdate? _pendingExternalPosition;
    private LiveBalanceUpdate? _pendingExternalBalance;
    /// <summary>
    /// ConcurrentQueue allows enqueue and dequeue from different threads without an outer lock.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<LiveOrderUpdate> _pendingExternalOrders = new();
    private readonly System.Collections.Concurrent.ConcurrentQueue<LiveFundingUpdate> _pendingFundingCosts = new();
    private readonly object _externalUpdateLock = new();
    private readonly Dictionary<string, ActiveBracketOrder> _activeBracketOrders = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, OrderIdempotencyState> _idempotencyCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps broker-side order ids to local ids with case-insensitive lookup.
    /// </summary>
    private readonly Dictionary<string, string> _brokerIdToLocalId = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _processedExternalFillKeys = new(StringComparer.OrdinalIgnoreCase);
    private const int MaxProcessedExternalFillKeys = 50000;
    private readonly Dictionary<string, int> _pendingOrderNotFoundCounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<TradeAuditTrail> _recentAuditTrails = new(MaxRecentAuditTrails);
    private TradeAuditTrail? _currentTrail;

    // Exchange error tracking
    private string? _lastExchangeErrorCode;
    private string? _lastExchangeErrorMessage;
    private string? _lastExchangeErrorCategory;
    private DateTimeOffset? _lastExchangeErrorAt;
    private int _wsReconnectCount;
    private int _consecutiveTimeSyncFailures;

    /// <summary>
    /// The order of steps matters. _riskConfig must exist before the risk profile fallback uses it.
    /// The money config is frozen before the pipeline and strategy are resolved. The trade-closed
    /// callback is assigned only after historical trades are replayed.
    /// </summary>
    public LiveStrategyBot(
        LiveStrategyBotDefinition definition,
        ILiveOrderExecutor orderExecutor,
        IEnumerable<LiveTradeJournalEntry>? historicalTrades = null,
        Action<LiveTradeJournalEntry>? onTradeClosed = null,
        Func<LiveCandleSubscription, DateTimeOffset, int, CancellationToken, ValueTask<IReadOnlyList<Candle>>>? warmupLoader = null,
        int requiredWarmupCandles = 0,
        PendingOrderStore? pendingOrderStore = null,
        ILiveUserDataStream? userDataStream = null,
        CapitalReservationManager? capitalReservation = null,
        BotStateStore? botStateStore = null,
        LiveTradingSafetySettingsStore? safetySettingsStore = null,
        SymbolPrecisionCache? precisionCache = null,
        IOptionsMonitor<LiveTradingExecutionOptions>? executionOptions = null,
        ITimeProvider? timeProvider = null,
        IMarginCalculator? marginCalculator = null,
        FundingCostTracker? fundingCostTracker = null,
        EventLogWriter? eventLog = null)
    {
        // Argument errors throw before any state is built, so a bad definition never yields a
        // partly set-up bot.
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(definition.Subscription);
        ArgumentNullException.ThrowIfNull(orderExecutor);
        if (string.IsNullOrWhiteSpace(definition.BotId))
            throw new ArgumentException("BotId is required.", nameof(definition));
        if (string.IsNullOrWhiteSpace(definition.StrategyTemplateId))
            throw new ArgumentException("StrategyTemplateId is required.", nameof(definition));
        if (definition.InitialCash <= 0m)
            throw new ArgumentOutOfRangeException(nameof(definition), "InitialCash must be greater than zero.");
        if (definition.OrderQuantity <= 0m)
            throw new ArgumentOutOfRangeException(nameof(definition), "OrderQuantity must be greater than zero.");

        // The trimmed id replaces the original in the stored Definition, so every later use of
        // Definition.BotId sees it without surrounding whitespace.
        BotId = definition.BotId.Trim();
        // The `with` copy gives the bot its own dictionaries with OrdinalIgnoreCase keys, so later
        // changes to the caller's dictionaries do not reach it. A missing TradeFilter becomes
        // TradeFilterOptions.Default.
        Definition = definition with
        {
            BotId = BotId,
            StrategyConfig = definition.StrategyConfig is null
                ? null
                : new Dictionary<string, object?>(definition.StrategyConfig, StringComparer.OrdinalIgnoreCase),
            RiskConfig = definition.RiskConfig is null
                ? null
                : new Dictionary<string, object?>(definition.RiskConfig, StringComparer.OrdinalIgnoreCase),
            RiskProfile = definition.RiskProfile?.Normalize(),
            PositionProtection = definition.PositionProtection?.Normalize(),
            TradeFilter = definition.TradeFilter?.Normalize() ?? TradeFilterOptions.Default,
            CapitalConfig = definition.CapitalConfig is null
                ? null
                : new Dictionary<string, object?>(definition.CapitalConfig, StringComparer.OrdinalIgnoreCase)
        };
        Subscriptions = [Definition.Subscription];
        // ToDictionary would throw on duplicate keys. The source map already uses
        // OrdinalIgnoreCase, so no two keys can collide here. A null RiskConfig yields an empty
        // map.
        _riskConfig = Definition.RiskConfig?.ToDictionary(
            static x => x.Key,
            static x => x.Value,
            StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        var executableDefinition = Definition.StrategyDefinition;
        // A StrategyDefinition takes priority and is resolved through the pipeline adapter. Only
        // when it is absent does the raw StrategyAst from the definition apply.
        var resolvedExecutableAst = executableDefinition is null
            ? Definition.StrategyAst
            : StrategyPipelineAdapter.ResolveExecutableStartupAst(executableDefinition);
        // The kind is StrategyAst whenever a StrategyDefinition exists, even if resolving it
        // returned null. LegacyStrategy is chosen only when both sources are null.
        var sourceKind = resolvedExecutableAst is not null || executableDefinition is not null
            ? StrategyExecutionSourceKind.StrategyAst
            : StrategyExecutionSourceKind.LegacyStrategy;
        _startupAst = resolvedExecutableAst;
        // The returned compatibility report is kept for startup diagnostics, built from the
        // resolved AST, the evaluator mode, the startup environment and the source kind.
        _startupReport = StrategyExecutionStartupGate.EnsureCanStart(
            new StrategyExecutionStartupRequest
            {
                Strategy = resolvedExecutableAst,
                EvaluatorMode = Definition.EvaluatorMode,
                Environment = Definition.StartupEnvironment,
                SourceKind = sourceKind
            });
        // The rule set is fixed here and is not read from the definition's config.
        _riskManager = new RiskManager([
            new MaxPositionRule(),
            new DailyLossLimitRule(),
            new MaxDrawdownRule(),
            new MaxConsecutiveLossesRule(),
            new FundingCostLimitRule()
        ]);
        _positionManager = new FixedPositionManager();
        _capitalConfig = Definition.CapitalConfig?.ToDictionary(
            static x => x.Key,
            static x => x.Value,
            StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        _moneyResolution = Money.RobotMoneyResolver.Resolve(Definition);
        // Startup fails with the resolver's own exception when the resolution is not executable or
        // has no config, so no bot exists without a usable money config.
        if (!_moneyResolution.IsExecutable || _moneyResolution.Config is null)
        {
            throw Money.RobotMoneyResolver.ToException(_moneyResolution, Definition.BotId);
        }

        // The summary is synced from the frozen config, not the resolution's config, so both refer
        // to the same settings.
        _moneyManagementConfig = Money.RobotMoneyResolver.FreezeConfig(_moneyResolution.Config);
        _moneyManagementSummary = _moneyManagementSummary.SyncConfig(_moneyManagementConfig);
        _executablePipeline = ResolveExecutablePipeline();
        _strategyPipeline = _executablePipeline.Definition;
        var legacyExecution = _executablePipeline.LegacyExecution;
        // Precedence: the pipeline's legacy strategy config, then the definition's, then an empty
        // case-insensitive map.
        _strategyConfig = legacyExecution.StrategyConfig?.ToDictionary(
            static x => x.Key,
            static x => x.Value,
            StringComparer.OrdinalIgnoreCase)
            ?? Definition.StrategyConfig?.ToDictionary(
                static x => x.Key,
                static x => x.Value,
                StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Falls back to a profile built from _riskConfig when neither the pipeline nor the
        // definition supplies one, so _riskProfile is set on every path.
        _riskProfile = legacyExecution.RiskProfile?.Normalize()
            ?? Definition.RiskProfile?.Normalize()
            ?? RiskProfile.FromDictionary(_riskConfig);
        // May remain null when neither source gives protection settings.
        _positionProtectionSettings = legacyExecution.PositionProtection?.Normalize() ?? Definition.PositionProtection?.Normalize();
        // A market filter from the pipeline wins over the definition's filter, and
        // TradeFilterOptions.Default closes the chain, so this field is never null.
        _tradeFilterOptions = _strategyPipeline?.Filter.MarketFilter?.Normalize()
            ?? Definition.TradeFilter?.Normalize()
            ?? TradeFilterOptions.Default;
        _runtimeConfig = Definition.RuntimeConfig ?? BotRuntimeConfig.FromDefinition(Definition);
        _warmupLoader = warmupLoader;
        // Negative counts are clamped, so -5 becomes 0.
        _requiredWarmupCandles = Math.Max(0, requiredWarmupCandles);
        _pendingOrderStore = pendingOrderStore;
        _userDataStream = userDataStream;
        _capitalReservation = capitalReservation;
        _botStateStore = botStateStore;
        _eventLog = eventLog;
        _safetySettingsStore = safetySettingsStore;
        _precisionCache = precisionCache;
        _executionOptions = executionOptions;
        _timeProvider = timeProvider ?? SystemTimeProvider.Instance;
        // Handlers are attached only when a stream was passed in. Without one, no external
        // position, balance, order, funding or reconnect updates reach the bot this way.
        if (_userDataStream is not null)
        {
            _userDataStream.OnPositionChanged += OnExternalPositionChanged;
            _userDataStream.OnBalanceChanged += OnExternalBalanceChanged;
            _userDataStream.OnOrderUpdate += OnExternalOrderUpdate;
            _userDataStream.OnFundingCost += OnExternalFundingCost;
            _userDataStream.OnReconnected += OnUserDataStreamReconnected;
        }
        // Selection draws on the pipeline's legacy execution, the resolved strategy config and the
        // pipeline, so it runs after all three are set.
        _strategy = SelectStrategyForBot(Definition, legacyExecution, _strategyConfig, _strategyPipeline);

        // 影子模式
        if (Definition.EnableAstShadowMode && _strategyPipeline is not null)
        {
            _astShadowStrategy = new AstStrategy(_strategyPipeline);
        }

        _orderExecutor = orderExecutor;
        _marginCalculator = marginCalculator ?? new DefaultMarginCalculator();
        _fundingCostTracker = fundingCostTracker ?? new FundingCostTracker();
        // Null when the executor does not implement IPortfolioCashSource.
        _portfolioCashSource = orderExecutor as IPortfolioCashSource;
        _position = new Position(
            Definition.Subscription.MarketType,
            Definition.Subscription.Symbol,
            0m,
            0m);
        // Cash starts from AllocatedCapital when given, while peak equity always starts from
        // InitialCash. With InitialCash 1000 and AllocatedCapital 400, cash is 400 and the peak is
        // 1000.
        _cash = Definition.AllocatedCapital ?? Definition.InitialCash;
        _peakEquity = Definition.InitialCash;

        // 影子模式启动时配置错误检测
        if (Definition.EnableAstShadowMode && _strategyPipeline is null)
        {
            AddEvent("shadow_misconfigured", LiveTradingMessages.AstShadowModeMisconfigured, DateTimeOffset.UtcNow);
        }

        // 启动时安全检查：衍生品交易是否被允许
        if (IsDerivativeMarket() && _orderExecutor.ExecutionMode != "paper")
        {
            var derivativeSafety = _safetySettingsStore?.Get();
            if (derivativeSafety?.AllowDerivativeTrading == false)
            {
                // The bot is still constructed, but it starts in Error with a recorded event
                // rather than throwing.
                _state = LiveBotState.Error;
                AddEvent("safety_derivative_trading_blocked", LiveTradingMessages.DerivativeTradingDisabled, _timeProvider.UtcNow);
            }
        }


        if (historicalTrades is not null)
        {
            // Trades are sorted by close time before trimming, so the 500 newest are kept. With
            // 800 past trades, the journal gets 500 and the recent list gets the last 50 of those.
            var orderedHistory = historicalTrades.OrderBy(static item => item.ClosedAt).TakeLast(500).ToList();
            _journalTrades.AddRange(orderedHistory);
            _recentTrades.AddRange(orderedHistory.TakeLast(50));
            RehydrateHistoricalTradeStats(orderedHistory);
            RehydrateMoneyManagementState(orderedHistory);
            // Replays trades oldest first with the resolved profile's loss limit and cooldown, so
            // the consecutive-loss state matches their real order.
            foreach (var trade in orderedHistory)
            {
                _consecutiveLossPauseState.RecordCompletedTrade(trade.RealizedPnl, trade.ClosedAt, _riskProfile?.MaxConsecutiveLosses, _riskProfile?.CooldownMinutes);
            }
        }

        // Assigned after the replay, so replaying past trades never invokes the callback.
        _onTradeClosed = onTradeClosed;
    }
    internal IStrategy Strategy => _strategy;
}
