/*
 * Runs a single-symbol backtest over a candle list, one closed bar at a time. The public RunAsync
 * overloads all funnel into RunWithEvaluatorAsync: it checks the candles, runs the startup gate,
 * builds the position sizer, strategy and TradeStateMachine, then walks the bars. On each bar it
 * evaluates the strategy on the history so far, applies the trading window, the strategy filter
 * and the risk rules to new entries, and hands the signal to the state machine. At the end it
 * force-closes any open position and derives final equity and the capital curve. The local
 * functions share the run's mutable locals (result, peakEquity, the loss-streak state and the last
 * reported percent), so they only make sense inside a single run.
 */
using Dalnono.Application.Backtest.Abstractions;
using Dalnono.Backtest.Backtest;
using Dalnono.Domain.Backtest;
using Dalnono.Domain.Backtest.Enums;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Signals;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;
using Dalnono.Domain.Validation;
using Dalnono.Infrastructure.Backtest.CapitalManager;
using Dalnono.Strategies;
using Dalnono.Strategies.Abstractions;

using Microsoft.Extensions.Logging;

using Ulid = System.Ulid;

namespace Dalnono.Infrastructure.Backtest;

/// <summary>
///     提供 <see cref="IBacktestEngine" /> 的默认回测执行实现。
/// </summary>
/// <remarks>
///     当前实现以收盘后一根完整 K 线为决策依据，信号、风控与订单生命周期均复用领域层实现。
/// </remarks>
public sealed class BacktestEngine : IBacktestEngine
{
    /// <summary>
    /// Drops intervals whose End is before Start and sorts the rest by Start; overlaps are kept as
    /// they are. Null or empty input gives an empty list, which IsTradingAllowed reads as no
    /// interval restriction. Example: [10:00–09:00, 08:00–09:00] becomes [08:00–09:00].
    /// </summary>
    private static IReadOnlyList<BacktestActiveInterval> NormalizeActiveIntervals(
        IReadOnlyList<BacktestActiveInterval>? activeIntervals)
    {
        if (activeIntervals is null || activeIntervals.Count == 0)
        {
            return [];
        }

        return activeIntervals
               .Where(interval => interval.End >= interval.Start)
               .OrderBy(interval => interval.Start)
               .ToArray();
    }

    /// <summary>
    /// When any interval survived normalization, intervals decide alone and tradeStartTime is
    /// ignored; both interval bounds are inclusive. If every supplied interval was invalid, the
    /// list is empty and the check falls back to tradeStartTime.
    /// </summary>
    private static bool IsTradingAllowed(
        DateTimeOffset candleTime,
        DateTimeOffset? tradeStartTime,
        IReadOnlyList<BacktestActiveInterval> activeIntervals)
    {
        if (activeIntervals.Count > 0)
        {
            return activeIntervals.Any(
                interval =>
                    candleTime >= interval.Start &&
                    candleTime <= interval.End);
        }

        return !tradeStartTime.HasValue || candleTime >= tradeStartTime.Value;
    }

    private static string ResolveTraceReason(
        Signal signal,
        BackTestTradeResult? tradeResult)
    {
        // A filled trade takes priority over whatever reason the signal carried.
        if (tradeResult is not null)
        {
            return $"OrderFilled: {tradeResult.CloseTradeReason}";
        }

        return signal.Type == SignalType.NoAction
            ? signal.Reason ?? "NoAction: 条件未满足或指标仍在 Warmup/IndicatorUnavailable。"
            : signal.Reason ?? $"Signal: {signal.Type}";
    }

    private static string DescribePosition(decimal quantity)
    {
        // Only the sign of the quantity matters: 2.5 gives "Long", -1 gives "Short", 0 gives
        // "Flat".
        return quantity > 0m ? "Long" : quantity < 0m ? "Short" : "Flat";
    }

    /// <summary>
    /// Builds the snapshot the risk rules see for a prospective entry on this candle. The day's
    /// realized PnL sums completed trades whose UTC end date matches the candle's UTC close date.
    /// Daily loss is measured against initial capital and counts only losses: initial 10000 with
    /// trades of -300 and +100 gives -200, so 2%; a net gain gives 0%. Drawdown uses the running
    /// peak: peak 12000 and current 10800 give 10%. The machine's TradingCount is passed both as-is
    /// and plus one.
    /// </summary>
    private static RiskContext BuildRiskContext(
        string symbol,
        Candle candle,
        BacktestStrategySettings settings,
        TradeStateMachine machine,
        BacktestResult result,
        decimal currentEquity,
        decimal peakEquity,
        ConsecutiveLossPauseState consecutiveLossPauseState)
    {
        var tradeDate = candle.CloseTime.UtcDateTime.Date;
        var realizedPnlOfDay = result.Trades.Where(item => item.EndDate.UtcDateTime.Date == tradeDate)
                .Sum(item => item.Profit);
        // A zero or negative initial capital yields 0% instead of dividing by zero.
        var dailyLossPercent = settings.InitialCapital <= 0m
            ? 0m
            : Math.Max(0m, -realizedPnlOfDay / settings.InitialCapital * 100m);
        var currentDrawdownPercent = peakEquity <= 0m
            ? 0m
            : (peakEquity - currentEquity) / peakEquity * 100m;

        return new RiskContext(
            "backtest",
            candle.Market,
            symbol,
            candle.CloseTime,
            settings.InitialCapital,
            currentEquity,
            peakEquity,
            currentDrawdownPercent,
            machine.TradingCount,
            machine.TradingCount + 1,
            realizedPnlOfDay,
            dailyLossPercent,
            consecutiveLossPauseState.ConsecutiveLosses,
            result.Trades.Count,
            consecutiveLossPauseState.CooldownExpiresAt);
    }

    /// <summary>
    /// Only adjacent pairs are compared. A repeated or earlier open time throws and stops the run,
    /// while a gap only produces a warning. The expected step comes from the first candle's
    /// Interval, and index 0 is safe because the caller rejects empty input first.
    /// </summary>
    private static List<string> ValidateCandleQuality(string symbol, IReadOnlyList<Candle> candles)
    {
        List<string> warnings = [];
        var intervalStep = ResolveIntervalStep(candles[0].Interval);

        for (var i = 1; i < candles.Count; i++)
        {
            var previous = candles[i - 1];
            var current = candles[i];

            if (current.OpenTime == previous.OpenTime)
            {
                throw new InvalidOperationException(
                    $"Duplicate candle open time detected for {symbol}: {current.OpenTime:O}.");
            }

            if (current.OpenTime < previous.OpenTime)
            {
                throw new InvalidOperationException(
                    $"Out-of-order candles detected for {symbol}: {previous.OpenTime:O} then {current.OpenTime:O}.");
            }

            // Example with a 1h step: previous 10:00 and current 12:00 warns that 11:00 was
            // expected. A bar closer than one step, such as 10:30 after 10:00, passes silently. An
            // unparseable interval disables this check.
            if (intervalStep is not null && current.OpenTime > previous.OpenTime.Add(intervalStep.Value))
            {
                warnings.Add(
                    $"Missing candle gap detected for {symbol}: expected {previous.OpenTime.Add(intervalStep.Value):O}, actual {current.OpenTime:O}.");
            }
        }

        return warnings;
    }

    private static TimeSpan? ResolveIntervalStep(string interval)
    {
        if (string.IsNullOrWhiteSpace(interval))
        {
            return null;
        }

        // Format is an integer amount followed by one unit letter. For example "15m" gives 15
        // minutes and "1W" gives 7 days. Months (an uppercase 'M'), seconds or an unknown unit
        // return null, which turns off gap detection.
        if (interval.Trim().EndsWith('M'))
        {
            return null;
        }

        // Lowercasing happens only after the uppercase month check, so "1M" can never be read as
        // one minute.
        var normalized = interval.Trim().ToLowerInvariant();
        // Inputs like "m", "0h", "-5d" or "xh" fail here and disable gap detection.
        if (normalized.Length < 2 ||
            !int.TryParse(normalized[..^1], out var amount) ||
            amount <= 0)
        {
            return null;
        }

        return normalized[^1] switch
        {
            'm' => TimeSpan.FromMinutes(amount),
            'h' => TimeSpan.FromHours(amount),
            'd' => TimeSpan.FromDays(amount),
            'w' => TimeSpan.FromDays(amount * 7),
            _ => null
        };
    }

    /// <summary>
    /// Equity is replayed from initial capital by adding each trade's Profit in EndDate order;
    /// OrderBy is stable, so trades that close together keep their insertion order. There is a
    /// point only at each close, none for the starting capital, and no trades gives an empty curve.
    /// Example: 10000 with +200 then -50 gives points 10200 and 10150.
    /// </summary>
    private static List<BacktestCapitalPoint> BuildCapitalCurve(
        decimal initialCapital,
        IReadOnlyList<BackTestTradeResult> trades)
    {
        var curve = new List<BacktestCapitalPoint>();
        var runningEquity = initialCapital;

        foreach (var trade in trades.OrderBy(item => item.EndDate))
        {
            runningEquity += trade.Profit;
            curve.Add(
                new BacktestCapitalPoint
                {
                    Time = trade.EndDate,
                    Money = runningEquity
                });
        }

        return curve;
    }

    private readonly IBackTestTradeAmountManagerFactory _amountManagerFactory;
    private readonly IPositionManager _positionManager;
    /// <summary>
    /// Built in the constructor with a fixed rule set. ValidateRisk matches these rules by class
    /// name when it sets result flags.
    /// </summary>
    private readonly RiskManager _riskManager;
    private readonly ILogger<BacktestEngine> _logger;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Scope used for a run when the caller passes none; see ResolveRunScope.
    /// </summary>
    private readonly BacktestEngineExecutionScope _executionScope;

    /// <summary>
    ///     初始化回测引擎并使用默认执行作用域。
    /// </summary>
    /// <param name="amountManagerFactory">资金规则工厂。</param>
    /// <param name="logger">引擎级日志记录器。</param>
    /// <param name="loggerFactory">用于为子组件（TradeStateMachine）创建类型安全日志记录器的工厂。</param>
    public BacktestEngine(
        IBackTestTradeAmountManagerFactory amountManagerFactory,
        ILogger<BacktestEngine> logger,
        ILoggerFactory loggerFactory)
        : this(amountManagerFactory, logger, loggerFactory, BacktestEngineExecutionScope.Default)
    {
    }

    /// <summary>
    ///     初始化回测引擎并绑定指定的执行作用域。
    /// </summary>
    /// <param name="amountManagerFactory">资金规则工厂。</param>
    /// <param name="logger">引擎级日志记录器。</param>
    /// <param name="loggerFactory">用于为子组件（TradeStateMachine）创建类型安全日志记录器的工厂。</param>
    /// <param name="executionScope">运行该回测引擎实例的默认执行作用域。</param>
    public BacktestEngine(
        IBackTestTradeAmountManagerFactory amountManagerFactory,
        ILogger<BacktestEngine> logger,
        ILoggerFactory loggerFactory,
        BacktestEngineExecutionScope executionScope)
    {
        _amountManagerFactory = amountManagerFactory;
        // The position manager and risk manager are created here, not injected, so every run of
        // this instance uses the same objects.
        _positionManager = new FixedPositionManager();
        // Renaming MaxDrawdownRule, DailyLossLimitRule or MaxConsecutiveLossesRule changes
        // ValidateRisk's nameof comparisons, which decide the protection flags and the cooldown
        // label.
        _riskManager = new RiskManager(
        [
            new MaxPositionRule(),
            new DailyLossLimitRule(),
            new MaxDrawdownRule(),
            new MaxConsecutiveLossesRule()
        ]);
        _logger = logger;
        _loggerFactory = loggerFactory;
        _executionScope = executionScope;
    }

    /// <summary>
    ///     解析本次运行使用的执行作用域：调用方指定时优先，否则使用构造时的默认作用域。
    /// </summary>
    private BacktestEngineExecutionScope ResolveRunScope(BacktestEngineExecutionScope? callSiteScope)
    {
        if (callSiteScope.HasValue)
        {
            return callSiteScope.Value;
        }

        // 解析工厂创建时的默认作用域
        return _executionScope;
    }

    /// <inheritdoc />
    public Task<BacktestResult> RunAsync(
        string symbol,
        IReadOnlyList<Candle> candles,
        string strategyTemplateId,
        IReadOnlyDictionary<string, object?> strategyConfig,
        BacktestStrategySettings settings,
        IReadOnlyList<decimal?>? atrValues,
        RiskProfile? riskProfile,
        PositionProtectionSettings? positionProtection,
        TradeFilterOptions? tradeFilter,
        Action<BacktestExecutionProgress>? progressCallback,
        CancellationToken cancellationToken,
        DateTimeOffset? tradeStartTime = null,
        IReadOnlyList<BacktestActiveInterval>? activeIntervals = null,
        BacktestEngineExecutionScope? scope = null)
    {
        // The legacy-template path runs the gate without a strategy AST and in Legacy mode, before
        // conversion. The report is forwarded as preGatedReport, so RunWithEvaluatorAsync reuses
        // it instead of gating again.
        StrategyExecutionCompatibilityReport gatedReport = StrategyExecutionStartupGate.EnsureCanStart(
            new StrategyExecutionStartupRequest
            {
                Strategy = null,
                EvaluatorMode = StrategyEvaluatorMode.Legacy,
                Environment = StrategyExecutionEnvironment.Backtest,
                SourceKind = StrategyExecutionSourceKind.LegacyTemplate
            });

        // Wraps the template id, config and protection settings into a pipeline definition. The
        // timeframe comes from the first candle; empty candles give a null timeframe here and are
        // rejected only later, in RunWithEvaluatorAsync.
        var strategyDefinition = StrategyPipelineAdapter.FromLegacy(
            strategyTemplateId,
            strategyConfig,
            riskProfile,
            positionProtection,
            tradeFilter,
            settings.MoneyManagement,
            strategyTemplateId,
            new MarketContextAst { Symbol = symbol, Timeframe = candles.FirstOrDefault()?.Interval });

        return RunAsync(
            symbol,
            candles,
            strategyDefinition,
            settings,
            atrValues,
            riskProfile,
            positionProtection,
            tradeFilter,
            progressCallback,
            cancellationToken,
            tradeStartTime,
            activeIntervals,
            gatedReport,
            scope);
    }

    /// <inheritdoc />
    public Task<BacktestResult> RunAsync(
        string symbol,
        IReadOnlyList<Candle> candles,
        StrategyPipelineDefinition strategyDefinition,
        BacktestStrategySettings settings,
        IReadOnlyList<decimal?>? atrValues,
        RiskProfile? riskProfile,
        PositionProtectionSettings? positionProtection,
        TradeFilterOptions? tradeFilter,
        Action<BacktestExecutionProgress>? progressCallback,
        CancellationToken cancellationToken,
        DateTimeOffset? tradeStartTime = null,
        IReadOnlyList<BacktestActiveInterval>? activeIntervals = null,
        BacktestEngineExecutionScope? scope = null)
    {
        // Passing null as the pre-gated report makes RunWithEvaluatorAsync run the gate against
        // the definition's executable AST.
        return RunAsync(
            symbol,
            candles,
            strategyDefinition,
            settings,
            atrValues,
            riskProfile,
            positionProtection,
            tradeFilter,
            progressCallback,
            cancellationToken,
            tradeStartTime,
            activeIntervals,
            null,
            scope);
    }

    /// <inheritdoc />
    public Task<BacktestResult> RunAsync(
        string symbol,
        IReadOnlyList<Candle> candles,
        StrategyPipelineDefinition strategyDefinition,
        BacktestStrategySettings settings,
        IReadOnlyList<decimal?>? atrValues,
        RiskProfile? riskProfile,
        PositionProtectionSettings? positionProtection,
        TradeFilterOptions? tradeFilter,
        Action<BacktestExecutionProgress>? progressCallback,
        CancellationToken cancellationToken,
        DateTimeOffset? tradeStartTime,
        IReadOnlyList<BacktestActiveInterval>? activeIntervals,
        StrategyExecutionCompatibilityReport? preGatedReport,
        BacktestEngineExecutionScope? scope = null)
    {
        // These overloads always evaluate with the Legacy evaluator; only RunWithEvaluatorAsync
        // lets the caller choose AstExecutor.
        return RunWithEvaluatorAsync(
            symbol,
            candles,
            strategyDefinition,
            settings,
            atrValues,
            riskProfile,
            positionProtection,
            tradeFilter,
            progressCallback,
            cancellationToken,
            tradeStartTime,
            activeIntervals,
            StrategyEvaluatorMode.Legacy,
            preGatedReport,
            scope);
    }

    /// <inheritdoc />
    public Task<BacktestResult> RunWithEvaluatorAsync(
        string symbol,
        IReadOnlyList<Candle> candles,
        StrategyPipelineDefinition strategyDefinition,
        BacktestStrategySettings settings,
        IReadOnlyList<decimal?>? atrValues,
        RiskProfile? riskProfile,
        PositionProtectionSettings? positionProtection,
        TradeFilterOptions? tradeFilter,
        Action<BacktestExecutionProgress>? progressCallback,
        CancellationToken cancellationToken,
        DateTimeOffset? tradeStartTime = null,
        IReadOnlyList<BacktestActiveInterval>? activeIntervals = null,
        StrategyEvaluatorMode evaluatorMode = StrategyEvaluatorMode.Legacy,
        StrategyExecutionCompatibilityReport? preGatedReport = null,
        BacktestEngineExecutionScope? scope = null)
    {
        // Runs before any strategy or sizer is built, so bad input fails before any run state
        // exists.
        if (candles == null || candles.Count == 0)
        {
            throw new ArgumentException("Candles cannot be empty.", nameof(candles));
        }

        // ATR values are read by bar index in the loop, so they must line up one-to-one with
        // candles; null means no ATR on any bar.
        if (atrValues != null && atrValues.Count != candles.Count)
        {
            throw new InvalidOperationException("ATR values count must match candles count.");
        }

        // Throws on duplicate or out-of-order bars; gap warnings go into result.DataWarnings.
        List<string> dataWarnings = ValidateCandleQuality(symbol, candles);

        var executableStrategy = StrategyPipelineAdapter.ResolveExecutableStartupAst(strategyDefinition);
        // Only Warning-severity issues from this report are copied into the result's
        // CompatibilityWarnings.
        var report = preGatedReport ?? StrategyExecutionStartupGate.EnsureCanStart(
            new StrategyExecutionStartupRequest
            {
                Strategy = executableStrategy,
                EvaluatorMode = evaluatorMode,
                Environment = StrategyExecutionEnvironment.Backtest,
                SourceKind = StrategyExecutionSourceKind.StrategyDefinition
            });

        // The sizer is created per run from settings, and its balance is the equity the loop, the
        // risk context and FinalEquity all read.
        IBacktestPositionSizer fundManagement = _amountManagerFactory.Create(settings);
        // If the definition resolves to an executable AST, the pipeline is built from both;
        // otherwise from the definition alone. Only its template id and config are used, and only
        // on the Legacy path.
        var legacyExecution = (executableStrategy is null
            ? ExecutableStrategyPipelineFactory.Default.Create(strategyDefinition)
            : ExecutableStrategyPipelineFactory.Default.CreateFromDefinition(strategyDefinition, executableStrategy))
            .LegacyExecution;
        var strategy = evaluatorMode == StrategyEvaluatorMode.AstExecutor
            ? StrategyFactory.CreateAstStrategy(strategyDefinition)
            : StrategyFactory.Create(
                legacyExecution.StrategyTemplateId,
                legacyExecution.StrategyConfig);
        // CompletionTime is stamped when this object is created, before any bar runs. The trade
        // filter recorded is the definition's market filter if present, else the tradeFilter
        // argument, else TradeFilterOptions.Default.
        BacktestResult result = new()
        {
            Symbol = symbol,
            CompletionTime = DateTimeOffset.UtcNow,
            MoneyManagement = settings.MoneyManagementSummary,
            RiskProfile = riskProfile?.Normalize(),
            PositionProtection = positionProtection?.Normalize(),
            TradeFilter = strategyDefinition.Filter.MarketFilter?.Normalize()
                          ?? tradeFilter?.Normalize() ?? TradeFilterOptions.Default,
            DataWarnings = dataWarnings,
            CompatibilityWarnings = report.Issues
                .Where(i => i.Severity == StrategyExecutionCompatibilitySeverity.Warning)
                .ToList()
        };

        // A null normalized profile turns off every risk check in the loop and in ValidateRisk.
        var normalizedRiskProfile = result.RiskProfile;
        // Shared between the trade callback, which records each completed trade's profit and time,
        // and BuildRiskContext, which reads the streak and cooldown expiry.
        var consecutiveLossPauseState = new ConsecutiveLossPauseState();
        var traceLogger = _loggerFactory.CreateLogger<TradeStateMachine>();
        // The callback runs for each completed trade the machine reports. It appends the trade
        // before updating the loss streak, so later risk contexts see both.
        var machine = new TradeStateMachine(
            settings,
            fundManagement,
            _positionManager,
            positionProtection?.Normalize(),
            traceLogger,
            trade =>
            {
                result.Trades.Add(trade);
                consecutiveLossPauseState.RecordCompletedTrade(
                    trade.Profit,
                    trade.EndDate,
                    normalizedRiskProfile?.MaxConsecutiveLosses,
                    normalizedRiskProfile?.CooldownMinutes);

                // Close reasons without a case here increment no counter, though the trade is
                // still recorded.
                switch (trade.CloseTradeReason)
                {
                    case CloseTradeReason.StopLoss:
                        result.StopLossCount++;
                        break;
                    case CloseTradeReason.TakeProfit:
                        result.TakeProfitCount++;
                        break;
                    case CloseTradeReason.TrailingStop:
                        result.TrailingStopCount++;
                        break;
                    case CloseTradeReason.TimeStop:
                        result.TimeStopCount++;
                        break;
                    case CloseTradeReason.SellSignal:
                        result.SellSignalCount++;
                        break;
                }
            },
            ResolveRunScope(scope));
        FilterNodeConfig strategyFilter = strategyDefinition.Filter;
        IReadOnlyList<BacktestActiveInterval> normalizedActiveIntervals = NormalizeActiveIntervals(activeIntervals);

        // Peak equity starts at initial capital and only rises. It is raised at the start of each
        // bar and again inside ValidateRisk, so drawdown uses the latest balance.
        var peakEquity = settings.InitialCapital;
        // Starting below any real percent guarantees that the initial 0% report is delivered.
        var lastReportedExecutionPercent = -1;
        ReportExecutionProgress(0);

        // History grows by one bar per iteration and includes the current bar, so the strategy on
        // bar i sees bars 0..i. The series cache lives for the whole run, while the per-bar
        // IndicatorCache below is fresh for each bar.
        var rollingHistory = new List<Candle>(candles.Count);
        var indicatorCache = new IndicatorSeriesCache();

        for (var i = 0; i < candles.Count; i++)
        {
            // Cancellation is checked once per bar and surfaces as an OperationCanceledException
            // thrown straight to the caller.
            cancellationToken.ThrowIfCancellationRequested();

            var candle = candles[i];
            rollingHistory.Add(candle);
            decimal? atr = atrValues?[i];
            // Snapshot taken before any processing, used as PositionBefore in every trace written
            // for this bar.
            var positionBefore = machine.GetStrategyPositionSnapshot(symbol);
            var currentBalance = fundManagement.GetBalance();
            if (currentBalance > peakEquity)
            {
                peakEquity = currentBalance;
            }

            var indicators = new IndicatorCache();
            // The strategy is evaluated on every bar, including bars outside the trading window,
            // so indicators warm up on them.
            var signal = strategy.Evaluate(
                new Dalnono.Backtest.Backtest.StrategyContext
                {
                    CurrentBar = candle,
                    History = rollingHistory,
                    CurrentPosition = machine.GetStrategyPositionSnapshot(symbol),
                    Cash = fundManagement.GetBalance(),
                    Equity = currentBalance,
                    BarIndex = i,
                    Indicators = indicators,
                    SeriesCache = indicatorCache
                });

            // The window is tested on the candle's close time. Skipped bars never reach
            // ProcessSignal, so the machine handles nothing for them, including any open position.
            if (!IsTradingAllowed(candle.CloseTime, tradeStartTime, normalizedActiveIntervals))
            {
                AppendTraceIfEnabled(
                    i,
                    candle,
                    positionBefore,
                    machine.GetStrategyPositionSnapshot(symbol),
                    DecisionTraceType.NoAction,
                    normalizedActiveIntervals.Count > 0
                        ? "InactiveInterval: 当前 K 线不在 activeIntervals 内，仅用于指标预热，不允许产生交易。"
                        : "WarmupOnly: tradeStartTime 之前仅用于指标预热，不允许产生交易。",
                    signal);
                ReportExecutionProgress(i + 1);
                continue;
            }

            var hasReverseOpportunity = machine.WouldReversePosition(symbol, signal);
            var filterPassed = true;

            // Filter and risk gating apply only to new exposure: opening from flat, or a reversal.
            // A signal that only exits or manages an existing position goes straight to
            // ProcessSignal.
            if ((!machine.HasActivePosition(symbol) && machine.WouldOpenPosition(signal)) || hasReverseOpportunity)
            {
                // Skipped when the filter is disabled or has no condition. It is evaluated on the
                // same history, per-bar indicators and series cache the strategy just used.
                if (strategyFilter.Enabled &&
                    strategyFilter.Condition is not null &&
                    !StrategyConditionEvaluator.Evaluate(strategyFilter.Condition, rollingHistory, indicators,
                        indicatorCache))
                {
                    result.BlockedSignalCount++;
                    result.FilterBlockedSignalCount++;
                    // The rejected event's direction is Sell only for a Sell signal; every other
                    // type is recorded as Buy.
                    result.TradeEvents.Add(new TradeEvent
                    {
                        Id = Ulid.NewUlid(),
                        Symbol = symbol,
                        Price = candle.Close,
                        Time = candle.CloseTime,
                        EventType = TradeEventType.Rejected,
                        Direction = signal.Type == SignalType.Sell
                            ? TradeDirection.Sell
                            : TradeDirection.Buy,
                        Reason = "策略过滤节点未放行，跳过本次开仓。",
                        Candle = candle
                    });
                    AppendTraceIfEnabled(
                        i,
                        candle,
                        positionBefore,
                        machine.GetStrategyPositionSnapshot(symbol),
                        DecisionTraceType.NoAction,
                        "FilterConditionFailed: 策略过滤节点未放行，跳过本次开仓。",
                        signal,
                        filterResult: "False");

                    // A plain entry is dropped for this bar. A reversal continues with
                    // filterPassed false, so the signal still reaches ProcessSignal and the
                    // machine decides how to treat it.
                    if (!hasReverseOpportunity)
                    {
                        continue;
                    }

                    filterPassed = false;
                }

                // Plain entries are risk-checked here, and failing skips ProcessSignal entirely.
                // Reversals are checked later through riskValidator.
                if (filterPassed && normalizedRiskProfile is not null && !hasReverseOpportunity)
                {
                    if (!ValidateRisk(candle, signal, positionBefore, i))
                    {
                        continue;
                    }
                }
            }

            // For a reversal that passed the filter, the machine receives a callback that runs the
            // risk check against the candle it supplies and the position at call time. Failed
            // filters and non-reversals get null.
            Func<Candle, bool>? riskValidator = hasReverseOpportunity && filterPassed
                ? entryCandle => ValidateRisk(entryCandle, signal, machine.GetStrategyPositionSnapshot(symbol), i)
                : null;

            var tradeResult = machine.ProcessSignal(
                symbol,
                candle,
                signal,
                i,
                candles,
                atr,
                filterPassed,
                riskValidator);

            // filterResult reads True whenever the filter is enabled, and riskResult True whenever
            // a risk profile exists. The trade id joins symbol, begin ticks and end ticks, for
            // example "bt-BTCUSDT-638400000000000000-638400036000000000".
            AppendTraceIfEnabled(
                i,
                candle,
                positionBefore,
                machine.GetStrategyPositionSnapshot(symbol),
                ResolveDecisionType(signal, tradeResult),
                ResolveTraceReason(signal, tradeResult),
                signal,
                filterResult: strategyFilter.Enabled ? "True" : null,
                riskResult: normalizedRiskProfile is null ? null : "True",
                tradeId: tradeResult is null ? null : $"bt-{tradeResult.Symbol}-{tradeResult.BeginDate.UtcTicks}-{tradeResult.EndDate.UtcTicks}");

            ReportExecutionProgress(i + 1);
        }

        // Closes any remaining position on the last candle, so it is not left open when
        // FinalEquity and the capital curve are computed.
        if (candles.Count > 0 && machine.HasActivePosition(symbol))
        {
            machine.ForceClosePosition(symbol, candles[^1], "Force close on final candle");
        }

        // Machine events are appended after the filter rejections that were added during the loop,
        // so TradeEvents holds all rejections first rather than in time order.
        result.TradeEvents.AddRange(machine.Events);
        result.FinalEquity = fundManagement.GetBalance();
        result.CapitalCurve = BuildCapitalCurve(settings.InitialCapital, result.Trades);

        // For a money-management sizer, the summary captured at start is replaced with its state
        // after the run.
        if (fundManagement is MoneyManagementPositionSizer moneyManagementPositionSizer)
        {
            result.MoneyManagement = moneyManagementPositionSizer.CurrentSummary;
        }

        // All work runs synchronously; the method is not async, so validation and cancellation
        // exceptions are thrown to the caller directly, not through the returned task.
        return Task.FromResult(result);

        // Local risk gate shared by plain entries and the reversal callback. It refreshes
        // peakEquity, builds a RiskContext and asks the risk manager. A block increments the
        // counters, overwrites the last trigger rule and time, sets the drawdown or daily-loss
        // flag by rule name, logs a warning and always writes a trace, even when tracing is off.
        bool ValidateRisk(Candle entryCandle, Signal entrySignal, Position tracePositionBefore, int barIndex)
        {
            if (normalizedRiskProfile is null)
            {
                return true;
            }

            var currentEquity = fundManagement.GetBalance();
            if (currentEquity > peakEquity)
            {
                peakEquity = currentEquity;
            }

            var riskContext = BuildRiskContext(
                symbol,
                entryCandle,
                settings,
                machine,
                result,
                currentEquity,
                peakEquity,
                consecutiveLossPauseState);
            var decision = _riskManager.Check(riskContext, normalizedRiskProfile);
            if (decision.IsAllowed)
            {
                consecutiveLossPauseState.CanEnterAt(entryCandle.CloseTime);
                return true;
            }

            result.BlockedSignalCount++;
            result.RiskTriggeredCount++;
            result.RiskTriggerReason = decision.RuleName;
            result.RiskTriggerTime = entryCandle.CloseTime;

            if (string.Equals(decision.RuleName, nameof(MaxDrawdownRule), StringComparison.Ordinal))
            {
                result.MaxDrawdownProtectionTriggered = true;
            }

            if (string.Equals(decision.RuleName, nameof(DailyLossLimitRule), StringComparison.Ordinal))
            {
                result.DailyLossProtectionTriggered = true;
            }

            // The consecutive-loss rule is labelled "consecutive_loss_cooldown", other rules use
            // their name, and a null name becomes "risk_blocked".
            var normalizedBlockedReason = string.Equals(decision.RuleName, nameof(MaxConsecutiveLossesRule),
                StringComparison.Ordinal)
                ? "consecutive_loss_cooldown"
                : decision.RuleName ?? "risk_blocked";
            // Appends the cooldown expiry in round-trip format only when the context carries one,
            // for example "; CooldownExpiresAt=2024-01-01T12:00:00.0000000+00:00".
            var cooldownSuffix = riskContext.CooldownExpiresAt is null
                ? string.Empty
                : $"; CooldownExpiresAt={riskContext.CooldownExpiresAt:O}";

            _logger.LogWarning(
                "[Risk] 拦截信号：{Reason}. Symbol={Symbol}, Time={Time}",
                decision.Reason,
                symbol,
                entryCandle.CloseTime);
            AppendTraceIfEnabled(
                barIndex,
                entryCandle,
                tracePositionBefore,
                machine.GetStrategyPositionSnapshot(symbol),
                DecisionTraceType.NoAction,
                $"RiskCheckFailed: {normalizedBlockedReason}; Signal={entrySignal.Type}{cooldownSuffix}",
                entrySignal,
                riskResult: "False",
                force: true);
            return false;
        }

        // Writes a trace only when execution tracing is enabled or force is set. Entry and exit
        // results come from the signal type alone: Buy marks entry True, while Sell, Close and
        // CancelAll mark exit True. CreatedAt is the candle close time rather than wall-clock
        // time.
        void AppendTraceIfEnabled(
            int barIndex,
            Candle candle,
            Position positionBefore,
            Position positionAfter,
            DecisionTraceType decisionType,
            string? reason,
            Signal signal,
            string? filterResult = null,
            string? riskResult = null,
            string? tradeId = null,
            bool force = false)
        {
            if (!settings.EnableExecutionTrace && !force)
            {
                return;
            }

            result.DecisionTraces.Add(new DecisionTrace
            {
                TraceId = Ulid.NewUlid().ToString(),
                Symbol = symbol,
                Interval = candle.Interval,
                BarIndex = barIndex,
                CandleOpenTime = candle.OpenTime,
                CandleCloseTime = candle.CloseTime,
                Open = candle.Open,
                High = candle.High,
                Low = candle.Low,
                Close = candle.Close,
                Volume = candle.Volume,
                PositionBefore = DescribePosition(positionBefore.Quantity),
                PositionAfter = DescribePosition(positionAfter.Quantity),
                EntryConditionResult = signal.Type == SignalType.Buy ? "True" : "False",
                ExitConditionResult = signal.Type is SignalType.Sell or SignalType.Close or SignalType.CancelAll
                    ? "True"
                    : "False",
                FilterConditionResult = filterResult,
                RiskCheckResult = riskResult,
                DecisionType = decisionType,
                Reason = reason,
                TradeId = tradeId,
                CreatedAt = candle.CloseTime
            });
        }

        // Clamps the bar count to the candle total and rounds it to a whole percent. Unchanged
        // percents are suppressed, except the final bar, which is always reported. Example with
        // 250 candles: bar 1 is 0.4%, which rounds to 0 and is suppressed after the initial 0; bar
        // 2 is 0.8%, which rounds to 1 and is reported.
        void ReportExecutionProgress(int processedBars)
        {
            if (progressCallback is null)
            {
                return;
            }

            var clampedProcessedBars = Math.Clamp(processedBars, 0, candles.Count);
            var executionPercent = candles.Count <= 0
                ? 100
                : (int)Math.Round(clampedProcessedBars / (double)candles.Count * 100d);

            if (clampedProcessedBars < candles.Count && executionPercent == lastReportedExecutionPercent)
            {
                return;
            }

            lastReportedExecutionPercent = executionPercent;
            progressCallback(new BacktestExecutionProgress(clampedProcessedBars, candles.Count));
        }
    }

    /// <summary>
    /// A filled trade maps StopLoss and TakeProfit to their own types and any other close reason to
    /// PositionClosed. Without a trade, Buy maps to BuySignal, the exit signals to SellSignal, and
    /// everything else to NoAction.
    /// </summary>
    private static DecisionTraceType ResolveDecisionType(Signal signal, BackTestTradeResult? tradeResult)
    {
        if (tradeResult is not null)
        {
            return tradeResult.CloseTradeReason switch
            {
                CloseTradeReason.StopLoss => DecisionTraceType.StopLoss,
                CloseTradeReason.TakeProfit => DecisionTraceType.TakeProfit,
                _ => DecisionTraceType.PositionClosed
            };
        }

        return signal.Type switch
        {
            SignalType.Buy => DecisionTraceType.BuySignal,
            SignalType.Sell or SignalType.Close or SignalType.CancelAll => DecisionTraceType.SellSignal,
            _ => DecisionTraceType.NoAction
        };
    }
}
