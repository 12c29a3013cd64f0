/*
 * Registers, supervises and tears down live strategy bots keyed by bot id, running each id's
 * register, emergency-stop and unregister calls one at a time through a per-id semaphore.
 * Registration freezes the money-management config, builds and preflight-checks a strategy
 * pipeline, and derives the warm-up depth. It then records a run-history start, builds a single-
 * or multi-symbol bot, restores saved state, binds the bot to a user-data stream shared per
 * exchange and credential, reconciles, and hands it to the runtime, undoing all of it if any step
 * throws. Warm-up candles come from exchange REST endpoints and are trimmed to a gap-free tail.
 * Shutdown persists state, emergency-stops and then unregisters every bot, in that order.
 */
using System.Collections.Concurrent;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.StrategyAst;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;
using Dalnono.LiveTrading.Execution;
using Dalnono.LiveTrading.Portfolio;
using Dalnono.LiveTrading.Streams;

using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Dalnono.LiveTrading;

namespace Dalnono.Host.LiveTrading;

/// <summary>
/// Holds the registered bots in _bots together with the run ids, gates and shared streams that
/// surround them. Queries look bots up by id without locking; only the lifecycle calls take the
/// id's gate.
/// </summary>
public sealed class LiveStrategyBotManager : IAsyncDisposable
{
    // Safety ceiling for engine warm-up. Template-specific requirements are
    // calculated from their concrete strategy at registration.
    private const int MaxWarmupCandles = 1000;
    private readonly ILiveTradingRuntime _runtime;
    private readonly ILiveOrderExecutorResolver _orderExecutorResolver;
    private readonly LiveTradeJournalStore _tradeJournalStore;
    private readonly PendingOrderStore _pendingOrderStore;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly BotStateStore _botStateStore;
    private readonly SymbolPrecisionCache _precisionCache;
    private readonly ITimeProvider _timeProvider;
    private readonly IOptionsMonitor<LiveTradingExecutionOptions> _executionOptions;
    private readonly LiveTradingSafetySettingsStore _safetySettingsStore;
    private readonly ILiveExecutionCredentialProvider? _credentialProvider;
    private readonly ILogger<LiveStrategyBotManager> _logger;
    private readonly EventLogWriter? _eventLog;
    private readonly IRobotRunHistoryStore? _runHistoryStore;
    private readonly ILiveUserDataStreamFactory? _userDataStreamFactory;
    /// <summary>
    /// Uses the default ordinal, case-sensitive string comparer. _activeRunIds and _lifecycleGates
    /// ignore case, so ids that differ only in case share one gate and one run-id slot but can
    /// still be two separate bots here.
    /// </summary>
    private readonly ConcurrentDictionary<string, ILiveStrategyRuntimeBot> _bots = new();

    /// <summary>
    /// Robot instance ID generated for each currently registered bot. The value is kept
    /// separately from the running bot object so Stop and shutdown paths can close the run
    /// without touching exchange-specific runtime code.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _activeRunIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One SemaphoreSlim(1, 1) per bot id. RegisterAsync, EmergencyStopAsync or UnregisterAsync
    /// creates it on first use, and it stays until DisposeAsync. It lets only one lifecycle call
    /// per id run at a time; calls for different ids run in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _lifecycleGates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by "&lt;exchange&gt;:&lt;credentialId&gt;", built the same way in
    /// GetOrCreateUserDataStreamAsync and BindBotToUserDataStream. The two key builders must stay
    /// identical, or bots bind to no stream.
    /// </summary>
    private readonly ConcurrentDictionary<string, UserDataStreamEntry> _userDataStreams = new();

    /// <summary>
    /// Pairs one shared stream with the bots bound to it, keyed by bot id. RemoveFromUserDataStream
    /// disposes the stream and drops the entry once the last binding leaves.
    /// </summary>
    private sealed class UserDataStreamEntry
    {
        public ILiveUserDataStream Stream { get; init; } = null!;
        public ConcurrentDictionary<string, BotStreamBinding> Bots { get; } = new();
    }

    /// <summary>
    /// What a stream entry keeps per bot: the running bot and the definition it was registered
    /// with, after the offline-mode and money-management rewrites.
    /// </summary>
    private sealed class BotStreamBinding
    {
        public ILiveStrategyRuntimeBot Bot { get; init; } = null!;
        public LiveStrategyBotDefinition Definition { get; init; } = null!;
    }

    /// <summary>
    /// Only stores its dependencies. The four optional ones may be null: without a user-data stream
    /// factory no streams are opened, without a credential provider no Binance environment is
    /// resolved from credentials, and without a run-history store no runs are recorded. The event
    /// log is passed to each bot as given.
    /// </summary>
    public LiveStrategyBotManager(
        ILiveTradingRuntime runtime,
        ILiveOrderExecutorResolver orderExecutorResolver,
        LiveTradeJournalStore tradeJournalStore,
        PendingOrderStore pendingOrderStore,
        IHttpClientFactory httpClientFactory,
        BotStateStore botStateStore,
        SymbolPrecisionCache precisionCache,
        ITimeProvider timeProvider,
        IOptionsMonitor<LiveTradingExecutionOptions> executionOptions,
        LiveTradingSafetySettingsStore safetySettingsStore,
        ILogger<LiveStrategyBotManager> logger,
        ILiveUserDataStreamFactory? userDataStreamFactory = null,
        ILiveExecutionCredentialProvider? credentialProvider = null,
        EventLogWriter? eventLog = null,
        IRobotRunHistoryStore? runHistoryStore = null)
    {
        _runtime = runtime;
        _orderExecutorResolver = orderExecutorResolver;
        _tradeJournalStore = tradeJournalStore;
        _pendingOrderStore = pendingOrderStore;
        _httpClientFactory = httpClientFactory;
        _botStateStore = botStateStore;
        _precisionCache = precisionCache;
        _timeProvider = timeProvider;
        _executionOptions = executionOptions;
        _safetySettingsStore = safetySettingsStore;
        _logger = logger;
        _userDataStreamFactory = userDataStreamFactory;
        _credentialProvider = credentialProvider;
        _eventLog = eventLog;
        _runHistoryStore = runHistoryStore;
    }

    /// <summary>
    /// True for the two modes that must NEVER open a Binance listenKey stream:
    /// "paper" (NoopLiveOrderExecutor) and "replay" (BacktestAccountOrderExecutor).
    /// Both run against synthetic fills so a UserDataStream would be meaningless
    /// and would also trigger spurious PositionClosed/OrderRejected broadcasts.
    /// </summary>
    private static bool IsOfflineExecutionMode(string? executionMode)
    {
        // The comparison ignores case, and a null mode matches neither value, so a bot with no
        // mode is treated as live and later needs a credential.
        return string.Equals(executionMode, "paper", StringComparison.OrdinalIgnoreCase)
            || string.Equals(executionMode, "replay", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Public entry point. It waits on the id's gate, so a register that races a stop or unregister
    /// for the same id runs before or after it, never alongside. The gate is released whether
    /// registration returns or throws, and a cancelled wait throws before anything is touched.
    /// </summary>
    public async ValueTask<LiveStrategyBotSnapshot> RegisterAsync(
        LiveStrategyBotDefinition definition,
        CancellationToken cancellationToken = default)
    {
        var lifecycleGate = _lifecycleGates.GetOrAdd(definition.BotId, _ => new SemaphoreSlim(1, 1));
        await lifecycleGate.WaitAsync(cancellationToken);
        try
        {
            return await RegisterCoreAsync(definition, cancellationToken);
        }
        finally
        {
            lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Runs the whole registration under the caller's gate. Validation happens first and throws
    /// before any side effect. Then come run history, bot construction, the _bots entry, state
    /// restore, stream binding, reconciliation and runtime registration, and the catch block undoes
    /// whichever of these already happened.
    /// </summary>
    private async ValueTask<LiveStrategyBotSnapshot> RegisterCoreAsync(
        LiveStrategyBotDefinition definition,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "[register:{BotId}] enter RegisterAsync Mode={Mode} Subs={SubCount}",
            definition.BotId,
            definition.ExecutionMode,
            definition.Subscriptions?.Count ?? 0);

        // Rewriting the definition here means every later step, including
        // GetOrCreateUserDataStreamAsync and BindBotToUserDataStream, sees streaming switched off
        // for paper and replay bots.
        if (IsOfflineExecutionMode(definition.ExecutionMode))
        {
            definition = definition with { EnableUserDataStream = false };
            _logger.LogInformation(
                "[register:{BotId}] forced EnableUserDataStream=false for offline execution mode {Mode}",
                definition.BotId, definition.ExecutionMode);
        }

        // Resolve reports a config, its source and whether it was already frozen. A non-executable
        // result or a null config is turned into an exception before any run history or bot
        // exists.
        var moneyResolution = Dalnono.LiveTrading.Money.RobotMoneyResolver.Resolve(definition);
        if (!moneyResolution.IsExecutable || moneyResolution.Config == null)
        {
            throw Dalnono.LiveTrading.Money.RobotMoneyResolver.ToException(moneyResolution, definition.BotId);
        }
        // Persist the resolved config back to the definition exactly once. From now
        // on the engine reads `EffectiveMoneyManagement` and never falls through to
        // CapitalConfig / TradeFilter.MoneyManagement, so a mid-run template mutation
        // cannot reach this Robot.
        if (!moneyResolution.FromFrozen)
        {
            definition = definition with
            {
                EffectiveMoneyManagement = Dalnono.LiveTrading.Money.RobotMoneyResolver.FreezeConfig(moneyResolution.Config!),
                MoneyManagementSource = moneyResolution.Source.ToString(),
            };
            // The local resolution is marked frozen with the stored config, so the run-history
            // record below receives the same config the definition now carries.
            moneyResolution = moneyResolution with { Config = definition.EffectiveMoneyManagement, FromFrozen = true };
        }

        // Captured once and recorded as the start time of this run.
        var warmupBoundaryUtc = _timeProvider.UtcNow;
        // Merges the primary Subscription and the Subscriptions list into one normalized list.
        // Later code treats a count of one or fewer as a single-symbol bot and takes its first
        // element.
        var subscriptions = LiveStrategySymbolNormalizer.NormalizeSubscriptions(
            definition.Subscription,
            definition.Subscriptions);
        // Prefers a ready pipeline on the definition, then a strategy AST, then the legacy
        // template; see ResolveStrategyPipeline.
        var strategyPipeline = ResolveStrategyPipeline(definition, subscriptions);
        // Preflight gets the subscription symbols, protection and risk settings. An initial cash
        // of zero or less is checked as 10,000 instead.
        var preflightReport = new Dalnono.Domain.Validation.StrategyPreflightChecker()
            .Check(strategyPipeline, new Dalnono.Domain.Validation.StrategyPreflightContext
            {
                InitialCash = definition.InitialCash > 0m ? definition.InitialCash : 10_000m,
                Symbols = subscriptions.Select(item => item.Symbol).ToArray(),
                PositionProtection = definition.PositionProtection,
                RiskProfile = definition.RiskProfile,
            });
        // Only Error-severity issue codes go into the message, joined with ", ". Warnings never
        // block registration.
        if (preflightReport.HasErrors)
        {
            var issues = string.Join(", ", preflightReport.Issues
                .Where(issue => issue.Severity == Dalnono.Domain.Validation.PreflightSeverity.Error)
                .Select(issue => issue.Code));
            throw new InvalidOperationException($"Strategy preflight check failed: {issues}");
        }
        // Paper and replay bots may run without a credential. Every other mode, including a null
        // mode, needs a non-blank CredentialId.
        if (!IsOfflineExecutionMode(definition.ExecutionMode)
            && string.IsNullOrWhiteSpace(definition.CredentialId))
        {
            throw new InvalidOperationException(
                "liveCredentialRequired: live trading bots must specify a CredentialId.");
        }
        var orderExecutor = _orderExecutorResolver.Resolve(definition.ExecutionMode);
        // The depth comes from the strategy's indicators and occurrence lookbacks and is clamped
        // to 2..1000; see ResolveRequiredWarmupCandles.
        var requiredWarmupCandles = ResolveRequiredWarmupCandles(strategyPipeline);
        // Resolve the Binance environment once; both the warmup loader and the
        // bot instance share this so a strategy that points its request at
        // testnet doesn't connect its WebSocket to production, and vice versa.
        var binanceWarmupEnvironment = ResolveBinanceWarmupEnvironment(definition);
        // Every subscription takes the credential's environment, so the kline stream and the
        // warm-up REST calls target the same environment.
        if (binanceWarmupEnvironment is not null)
        {
            subscriptions = subscriptions
                .Select(sub => sub with { Environment = binanceWarmupEnvironment.Value })
                .ToArray();
        }
        else if (string.Equals(definition.ExecutionMode, "binance", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(definition.CredentialId))
        {
            // Real Binance bot with a credential ID but no credential provider —
            // this is almost always a misconfiguration. Warn loudly so the operator
            // sees it before the bot silently connects to the wrong environment.
            _logger.LogWarning(
                "Binance bot {BotId} has a credential ID but the environment could not be resolved. " +
                "Real-time kline subscriptions will fall back to the legacy global UseTestnet flag. " +
                "Verify that the ILiveExecutionCredentialProvider is registered and the credential exists.",
                definition.BotId);
        }
        // This check runs under the gate but before run history is written, so a duplicate id
        // fails without leaving a history row. The TryAdd further down guards the same case again.
        if (_bots.ContainsKey(definition.BotId))
        {
            throw new BotAlreadyRegisteredException(definition.BotId);
        }

        // Run history is optional. When a store exists, a new run id is generated as 32 hex digits
        // (Guid format "N") and recorded with the frozen money config and the warm-up boundary as
        // the start time. The id the store returns is then remembered for stop and abort.
        RobotRunHistoryRecord? runRecord;
        if (_runHistoryStore is not null)
        {
            var runId = Guid.NewGuid().ToString("N");
            runRecord = await _runHistoryStore.RecordStartedAsync(
                definition,
                moneyResolution,
                warmupBoundaryUtc,
                runId,
                cancellationToken);
            _activeRunIds[definition.BotId] = runRecord.RunId;
        }
        else
        {
            runRecord = null;
        }

        // The catch block reads both to decide how much to undo. A non-null bot may sit in _bots
        // and in a stream binding, and the flag says the runtime accepted the bot.
        ILiveStrategyRuntimeBot? bot = null;
        var runtimeRegistrationStarted = false;
        try
        {
            // The per-(Exchange, CredentialId) UserDataStream is handed to the bot
            // constructor so order update frames can be routed back to this bot even
            // when multiple bots share a credential.
            _logger.LogInformation("[register:{BotId}] step GetOrCreateUserDataStream start", definition.BotId);
            var userDataStreamStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Returns null when streaming is off or no factory exists, and the bot is built with
            // that null stream.
            var userDataStream = await GetOrCreateUserDataStreamAsync(definition, cancellationToken);
            userDataStreamStopwatch.Stop();
            _logger.LogInformation("[register:{BotId}] step GetOrCreateUserDataStream done {ElapsedMs}ms Null={IsNull}",
                definition.BotId, userDataStreamStopwatch.ElapsedMilliseconds, userDataStream is null);

            // Pick the right margin calculator. Exchange routes to the
            // Binance maintenance-margin tier table or the conservative default.
            var marginCalculator = CreateMarginCalculator(definition.Subscription.Exchange);
            var fundingTracker = new FundingCostTracker();
            // The lambda captures the credential's environment, so every warm-up request the bot
            // makes later uses the same Binance environment. OKX requests ignore it.
            var warmupProvider = new Func<LiveCandleSubscription, DateTimeOffset, int, CancellationToken, ValueTask<IReadOnlyList<Candle>>>(
                (sub, beforeOpen, required, ct) =>
                    LoadWarmupCandlesBeforeAsync(sub, beforeOpen, required, ct, binanceWarmupEnvironment));

            // One subscription builds a LiveStrategyBot whose primary Subscription is replaced by
            // the normalized one. Two or more build a LivePortfolioStrategyBot with its own new
            // CapitalReservationManager.
            if (subscriptions.Count <= 1)
            {
                bot = new LiveStrategyBot(
                    definition with { Subscription = subscriptions[0], Subscriptions = subscriptions },
                    orderExecutor,
                    _tradeJournalStore.GetAll(definition.BotId),
                    trade =>
                    {
                        _tradeJournalStore.AppendAsync(definition.BotId, trade, CancellationToken.None).AsTask();
                    },
                    warmupProvider,
                    requiredWarmupCandles,
                    _pendingOrderStore,
                    userDataStream,
                    null,
                    _botStateStore,
                    _safetySettingsStore,
                    _precisionCache,
                    _executionOptions,
                    _timeProvider,
                    marginCalculator,
                    fundingTracker,
                    _eventLog);
            }
            else
            {
                bot = new LivePortfolioStrategyBot(
                    definition with { Subscriptions = subscriptions },
                    orderExecutor,
                    _tradeJournalStore.GetAll(definition.BotId),
                    trade =>
                    {
                        _tradeJournalStore.AppendAsync(definition.BotId, trade, CancellationToken.None).AsTask();
                    },
                    warmupProvider,
                    requiredWarmupCandles,
                    _pendingOrderStore,
                    userDataStream,
                    new CapitalReservationManager(),
                    _botStateStore,
                    _safetySettingsStore,
                    _precisionCache,
                    _executionOptions,
                    _timeProvider,
                    marginCalculator,
                    fundingTracker,
                    _eventLog);
            }

            // Adding the bot before state restore and binding means any later failure is cleaned
            // up by the catch block, which removes this entry.
            if (!_bots.TryAdd(bot.BotId, bot))
            {
                throw new BotAlreadyRegisteredException(bot.BotId);
            }

            // State saved under the bot id wins. Only when none exists does a multi-symbol bot
            // look for per-symbol state. For example, bot "b1" with BTCUSDT and ETHUSDT loads
            // "b1::BTCUSDT" and then "b1::ETHUSDT", restoring each one it finds, in subscription
            // order.
            var savedState = _botStateStore.Load(bot.BotId);
            if (savedState is not null)
            {
                bot.RestoreRuntimeState(savedState);
            }
            else if (subscriptions.Count > 1)
            {
                // Without state under the bot id, fall back to the per-subscription
                // state stored under the compound "<botId>::<symbol>" id.
                foreach (var subscription in subscriptions)
                {
                    var subscriptionStateId = bot.BotId + "::" + subscription.Symbol;
                    var persistedSubscriptionState = _botStateStore.Load(subscriptionStateId);
                    if (persistedSubscriptionState is not null)
                    {
                        bot.RestoreRuntimeState(persistedSubscriptionState);
                    }
                }
            }

            // Binding happens once the bot exists, so stream frames can reach it. The probe is
            // scheduled before reconciliation and runtime registration, and it checks _bots after
            // its delay, so a bot rolled back in the meantime is skipped.
            BindBotToUserDataStream(bot, definition);
            ScheduleFirstCandleProbe(bot, definition);

            LiveStrategyBotSnapshot snapshot;
            _logger.LogInformation("[register:{BotId}] step TryReconcileOnStartupAsync start", bot.BotId);
            var reconcileStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Reconciliation with the exchange runs before the runtime starts driving the bot. If
            // it throws, the rollback skips UnregisterBotAsync because the runtime flag is still
            // false.
            await bot.TryReconcileOnStartupAsync(cancellationToken);
            reconcileStopwatch.Stop();
            _logger.LogInformation("[register:{BotId}] step TryReconcileOnStartupAsync done {ElapsedMs}ms", bot.BotId, reconcileStopwatch.ElapsedMilliseconds);

            _logger.LogInformation("[register:{BotId}] step RegisterBotAsync start", bot.BotId);
            var registerStopwatch = System.Diagnostics.Stopwatch.StartNew();
            await _runtime.RegisterBotAsync(bot, cancellationToken);
            // Set only after RegisterBotAsync returns, so a throw from inside it does not trigger
            // UnregisterBotAsync in the catch block.
            runtimeRegistrationStarted = true;
            registerStopwatch.Stop();
            _logger.LogInformation("[register:{BotId}] step RegisterBotAsync done {ElapsedMs}ms", bot.BotId, registerStopwatch.ElapsedMilliseconds);

            snapshot = bot.GetSnapshot();
            return snapshot;
        }
        catch
        {
            // Registration is intentionally all-or-none.  If state restore,
            // reconciliation or Runtime.Register fails, leave no half-started
            // bot and no UserData binding behind.
            if (bot is not null)
            {
                // The undo runs in order: leave _bots, then leave the stream binding (which
                // disposes the stream if this was its last bot), then leave the runtime if it had
                // accepted the bot.
                _bots.TryRemove(bot.BotId, out _);
                RemoveFromUserDataStream(bot);
                if (runtimeRegistrationStarted)
                {
                    try
                    {
                        // CancellationToken.None lets the rollback finish even when the caller's
                        // token caused the failure. A failure here is only logged, so the original
                        // exception still propagates.
                        await _runtime.UnregisterBotAsync(bot.BotId, CancellationToken.None);
                    }
                    catch (Exception cleanupEx)
                    {
                        _logger.LogError(
                            cleanupEx,
                            "Failed to roll back runtime registration. BotId={BotId}",
                            bot.BotId);
                    }
                }
            }

            // Marks the run aborted at the current time and frees the run-id slot, so a later
            // MarkActiveRunStoppedAsync finds nothing for this failed attempt.
            if (runRecord is not null && _runHistoryStore is not null)
            {
                try
                {
                    await _runHistoryStore.MarkAbortedAsync(
                        definition.BotId,
                        runRecord.RunId,
                        _timeProvider.UtcNow,
                        CancellationToken.None);
                }
                catch (Exception historyEx)
                {
                    _logger.LogError(
                        historyEx,
                        "Failed to mark aborted Robot run history. BotId={BotId} RunId={RunId}",
                        definition.BotId,
                        runRecord.RunId);
                }

                _activeRunIds.TryRemove(definition.BotId, out _);
            }
            // Rethrows the original exception with its stack once all cleanup is done.
            throw;
        }
    }

    /// <summary>
    /// Sixty seconds after launch, checks whether the bot has seen a closed candle. If not,
    /// it tries to push REST history into the bot and logs the outcome for operators.
    /// </summary>
    private void ScheduleFirstCandleProbe(ILiveStrategyRuntimeBot bot, LiveStrategyBotDefinition definition)
    {
        // Copies the id so the detached task logs the id the bot had at registration.
        var botId = bot.BotId;
        // Runs detached, and nothing awaits it. The delay and the REST fallback use no caller
        // token, so the probe cannot be cancelled. Its OperationCanceledException handler only
        // catches cancellations raised inside, such as an HTTP timeout, which are dropped without
        // a log line.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(60));
                // Skips a bot that was unregistered or rolled back during the wait.
                if (!_bots.ContainsKey(botId))
                {
                    return;
                }

                // Any closed candle counts as a pass, whatever the symbol of a multi-symbol bot.
                if (bot.ClosedCandleCount > 0)
                {
                    _logger.LogInformation(
                        "[probe:{BotId}] first-candle probe passed after 60s: closedCandleCount={Count} exchange={Exchange} marketType={MarketType} symbol={Symbol} timeframe={Timeframe}",
                        botId, bot.ClosedCandleCount, bot.Exchange, bot.MarketType, bot.Symbol, bot.Timeframe);
                    return;
                }

                _logger.LogError(
                    "[probe:{BotId}] NO CANDLE within 60s of launch. exchange={Exchange} marketType={MarketType} symbol={Symbol} timeframe={Timeframe}. Attempting REST warmup fallback.",
                    botId, bot.Exchange, bot.MarketType, bot.Symbol, bot.Timeframe);
                try
                {
                    // Uses the first listed subscription, or the primary one when the list is null
                    // or empty, and asks for 200 candles that opened before now.
                    var subscription = definition.Subscriptions?.FirstOrDefault() ?? definition.Subscription;
                    var candles = await LoadWarmupCandlesBeforeAsync(subscription, _timeProvider.UtcNow, 200, CancellationToken.None);
                    // An empty list also covers the case where fewer than 200 contiguous closed
                    // candles exist, because the loaders return nothing rather than a short list.
                    if (candles.Count > 0)
                    {
                        bot.WarmUpHistory(candles, null);
                        _logger.LogInformation(
                            "[probe:{BotId}] REST warmup fallback pushed {Count} historical candles. The next closed candle should clear the probe.",
                            botId, candles.Count);
                        return;
                    }

                    _logger.LogError(
                        "[probe:{BotId}] REST warmup fallback returned 0 candles. The live WebSocket for {Exchange}/{MarketType}/{Symbol} is not delivering data and the REST endpoint is not reachable either. Operator action required.",
                        botId, bot.Exchange, bot.MarketType, bot.Symbol);
                }
                catch (Exception fallbackEx)
                {
                    _logger.LogError(
                        fallbackEx,
                        "[probe:{BotId}] REST warmup fallback threw. The live WebSocket is not delivering data and the REST endpoint is failing too. Operator action required.",
                        botId);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[probe:{BotId}] first-candle probe crashed", botId);
            }
        });
    }

    /// <summary>
    /// Returns the Binance environment resolved from this bot's credential. Used by the
    /// warmup fetcher and the bot instance itself so the two always agree. Returns
    /// <c>null</c> for non-Binance bots, when no credential provider is registered, or
    /// when the provider doesn't know this credential ID.
    /// </summary>
    private ExchangeEnvironment? ResolveBinanceWarmupEnvironment(LiveStrategyBotDefinition definition)
    {
        // Every null return leaves the subscriptions' environments as they are.
        // LoadBinanceWarmupCandlesAsync then resolves the environment from options alone.
        if (!string.Equals(definition.ExecutionMode, "binance", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (_credentialProvider is null)
        {
            return null;
        }

        // Looks the credential up by id and mode. An unknown id gives null, which falls back to
        // configuration.
        var credential = _credentialProvider.GetCredential(definition.CredentialId, definition.ExecutionMode);
        if (credential is null)
        {
            return null;
        }

        // Combines the configured Binance options with the credential to pick the environment.
        return Dalnono.LiveTrading.Configuration.BinanceEndpointResolver.ResolveEnvironment(
            _executionOptions.CurrentValue.Binance,
            credential);
    }

    private async ValueTask<IReadOnlyList<Candle>> LoadWarmupCandlesBeforeAsync(
        LiveCandleSubscription subscription,
        DateTimeOffset beforeOpenTime,
        int requiredCandles,
        CancellationToken cancellationToken,
        ExchangeEnvironment? binanceEnvironmentOverride = null)
    {
        // Exchange names are matched ignoring case. Any exchange other than binance or okx gets an
        // empty list, the same result as a failed fetch.
        if (string.Equals(subscription.Exchange, "binance", StringComparison.OrdinalIgnoreCase))
        {
            return await LoadBinanceWarmupCandlesAsync(
                subscription,
                beforeOpenTime,
                requiredCandles,
                cancellationToken,
                binanceEnvironmentOverride);
        }

        if (string.Equals(subscription.Exchange, "okx", StringComparison.OrdinalIgnoreCase))
        {
            return await LoadOkxWarmupCandlesAsync(
                subscription,
                beforeOpenTime,
                requiredCandles,
                cancellationToken);
        }

        return Array.Empty<Candle>();
    }

    /// <summary>
    /// Loads the most recent <paramref name="requiredCandles"/> closed candles for the requested
    /// subscription that are strictly older than <paramref name="beforeOpenTime"/>, using a single
    /// Binance REST page ending just before the boundary.
    ///
    /// Closed-candle filtering uses <paramref name="beforeOpenTime"/> as the boundary
    /// (<c>OpenTime &lt; beforeOpenTime</c>) so a candle that opens at the boundary is
    /// treated as "the first live candle" rather than retro-counted as warmup. Returns an
    /// empty list when fewer contiguous candles than required are available.
    /// </summary>
    private async ValueTask<IReadOnlyList<Candle>> LoadBinanceWarmupCandlesAsync(
        LiveCandleSubscription subscription,
        DateTimeOffset beforeOpenTime,
        int requiredCandles,
        CancellationToken cancellationToken,
        ExchangeEnvironment? environmentOverride = null)
    {
        // Clamping keeps the request between 2 and 1000 rows. A request for 1 still fetches 2
        // rows, but the final trim returns exactly one. A request above 1000 can never be met and
        // always yields an empty list.
        var safeLimit = Math.Clamp(requiredCandles, 2, MaxWarmupCandles);
        var http = _httpClientFactory.CreateClient();
        // The warmup boundary is exclusive, so the page ends 1 ms before it.
        var endTimeMs = Math.Max(0, beforeOpenTime.ToUnixTimeMilliseconds() - 1);
        var executionOptions = _executionOptions.CurrentValue.Binance;
        // Prefer the per-request override resolved from the bot's credential;
        // fall back to the configured environment.
        var environment = environmentOverride
            ?? Dalnono.LiveTrading.Configuration.BinanceEndpointResolver.ResolveEnvironment(executionOptions);

        // A null market type counts as spot. "cm" selects the coin-margined futures path, and
        // every other non-spot value selects the USD-margined path.
        var normalizedMarket = subscription.MarketType?.ToLowerInvariant() ?? "spot";
        string restBase;
        if (normalizedMarket == "spot")
        {
            restBase = Dalnono.LiveTrading.Configuration.BinanceEndpointResolver.ResolveSpotPublicRestBaseUrl(environment, executionOptions);
            restBase = restBase + "/api/v3/klines";
        }
        else
        {
            var marketType = normalizedMarket == "cm"
                ? Dalnono.LiveTrading.Abstractions.ExchangeMarketType.CoinmFutures
                : Dalnono.LiveTrading.Abstractions.ExchangeMarketType.UsdmFutures;
            restBase = Dalnono.LiveTrading.Configuration.BinanceEndpointResolver.ResolveFuturesRestBaseUrl(environment, marketType, executionOptions);
            restBase = restBase + (marketType == Dalnono.LiveTrading.Abstractions.ExchangeMarketType.CoinmFutures ? "/dapi/v1/klines" : "/fapi/v1/klines");
        }
        // Symbol and interval are URL-escaped. The query asks for at most safeLimit rows whose
        // page ends at endTimeMs.
        var url = $"{restBase}?symbol={Uri.EscapeDataString(subscription.Symbol)}&interval={Uri.EscapeDataString(subscription.Timeframe)}&limit={safeLimit}&endTime={endTimeMs}";
        using var response = await http.GetAsync(url, cancellationToken);
        // A non-success status yields an empty list instead of an exception. Transport errors and
        // malformed JSON still throw to the caller.
        if (!response.IsSuccessStatusCode)
        {
            return Array.Empty<Candle>();
        }

        var snapshotAt = DateTimeOffset.UtcNow;  // boundary for candles that have not closed yet.
        var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        try
        {
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

            // Binance returns the page oldest-first; the result is sorted by open-time
            // before trimming to the requested count.
            var allCandles = new List<Candle>();
            foreach (var element in document.RootElement.EnumerateArray())
            {
                // Rows that are not arrays or have fewer than 11 fields are skipped, because
                // fields 0 through 10 are read below.
                if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() < 11)
                {
                    continue;
                }

                // Drop the open kline (if any) whose close hasn't happened yet.
                var candleCloseTimeMs = element[6].GetInt64();
                var candleCloseTime = DateTimeOffset.FromUnixTimeMilliseconds(candleCloseTimeMs);
                // A kline whose close time is after the snapshot is still open. For example, a 1m
                // candle opening at 12:00:00 closes at 12:00:59.999 and is dropped if the response
                // was read at 12:00:30.
                if (candleCloseTime > snapshotAt) continue;

                var candleOpenTime = DateTimeOffset.FromUnixTimeMilliseconds(element[0].GetInt64());
                // Also drops candles that open at or after the boundary, which keeps the exclusive
                // rule even if the page reaches past endTime.
                if (candleOpenTime >= beforeOpenTime)
                {
                    continue;
                }

                // Binance REST klines carry trade count and taker-buy base/quote
                // volumes; keep them on warmup candles.
                allCandles.Add(new Candle
                {
                    Market = subscription.MarketType,
                    Symbol = subscription.Symbol,
                    Interval = subscription.Timeframe,
                    OpenTime = candleOpenTime,
                    Open = ParseDecimal(element[1]),
                    High = ParseDecimal(element[2]),
                    Low = ParseDecimal(element[3]),
                    Close = ParseDecimal(element[4]),
                    Volume = ParseDecimal(element[5]),
                    CloseTime = candleCloseTime,
                    QuoteAssetVolume = ParseDecimal(element[7]),
                    TradeCount = element[8].GetInt64(),
                    TakerBuyBaseAssetVolume = ParseDecimal(element[9]),
                    TakerBuyQuoteAssetVolume = ParseDecimal(element[10])
                });
            }

            // Sorting first means the gap check walks back from the newest candle. For example, a
            // request for 50 against a page of 100 with a gap 30 candles from the end leaves a
            // tail of 30, so nothing is returned rather than a partial history.
            var contiguous = TakeContiguousTail(allCandles.OrderBy(candle => candle.OpenTime).ToList(), ResolveInterval(subscription.Timeframe));
            return contiguous.Count >= requiredCandles
                ? contiguous.TakeLast(requiredCandles).ToList()
                : Array.Empty<Candle>();
        }
        finally
        {
            // The stream is disposed in the finally block, so a JSON parse failure does not leave
            // it open.
            await stream.DisposeAsync();
        }
    }

    private async ValueTask<IReadOnlyList<Candle>> LoadOkxWarmupCandlesAsync(
        LiveCandleSubscription subscription,
        DateTimeOffset beforeOpenTime,
        int requiredCandles,
        CancellationToken cancellationToken)
    {
        // OKX REST `GET /api/v5/market/candles` caps a single fetch at 300 candles,
        // so this pages until enough candles have been collected.
        var safeLimit = Math.Clamp(requiredCandles, 2, 300);
        // Same 2 to 300 clamp as the page limit. A request above 300 is served across several
        // pages.
        var http = _httpClientFactory.CreateClient();
        var instrumentId = NormalizeOkxInstrumentId(subscription.Symbol, subscription.MarketType);
        var interval = ResolveInterval(subscription.Timeframe);
        var now = DateTimeOffset.UtcNow;
        var allCandles = new List<Candle>();
        var seenOpenTimes = new HashSet<long>();
        // The cursor starts at the boundary in epoch milliseconds and moves to the oldest accepted
        // open time of each page.
        var before = beforeOpenTime.ToUnixTimeMilliseconds();
        // OKX bar names are case-sensitive: minutes (and months) as given, hours, days and weeks in upper case (1h -> 1H).
        var bar = subscription.Timeframe.EndsWith('m') || subscription.Timeframe.EndsWith('M') ? subscription.Timeframe : subscription.Timeframe.ToUpperInvariant();

        // Loops until enough candles are collected, a page comes back empty or short, or a request
        // fails. A failed request discards everything collected so far and returns an empty list.
        while (allCandles.Count < requiredCandles)
        {
            // OKX's "after" cursor asks for rows older than the given open time ("before" would ask for newer ones).
            var url = $"{_executionOptions.CurrentValue.Okx.BaseUrl.TrimEnd('/')}/api/v5/market/candles?instId={Uri.EscapeDataString(instrumentId)}&bar={Uri.EscapeDataString(bar)}&limit={safeLimit}&after={before}";
            using var response = await http.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return Array.Empty<Candle>();
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            // A response without a non-empty "data" array ends paging but keeps the candles
            // already collected.
            if (!document.RootElement.TryGetProperty("data", out var data)
                || data.ValueKind != JsonValueKind.Array
                || data.GetArrayLength() == 0)
            {
                break;
            }

            var pageOldestMs = 0L;
            foreach (var row in data.EnumerateArray())
            {
                // Rows that are not arrays or have fewer than 9 fields are skipped. Fields 0
                // through 5 and 7 are read below.
                if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() < 9)
                {
                    continue;
                }

                // Open times arrive as millisecond strings in field 0. A non-numeric value makes
                // long.Parse throw out of the method.
                var openTime = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(row[0].GetString()!));
                if (openTime >= beforeOpenTime)
                {
                    continue;
                }

                var openTimeKey = openTime.ToUnixTimeMilliseconds();
                // Open times already collected are skipped, so overlapping pages never add a
                // candle twice.
                if (!seenOpenTimes.Add(openTimeKey))
                {
                    continue;
                }

                // Rows carry no close time, so it is derived as open plus interval minus one tick.
                // A 1h bar opening at 10:00 closes at 10:59:59.9999999, and it is skipped while
                // that moment is still after now.
                var closeTimeCandidate = openTime.Add(interval).AddTicks(-1);
                if (closeTimeCandidate > now)
                {
                    continue;
                }

                allCandles.Add(new Candle
                {
                    Market = subscription.MarketType,
                    Symbol = subscription.Symbol,
                    Interval = subscription.Timeframe,
                    OpenTime = openTime,
                    Open = ParseDecimal(row[1]),
                    High = ParseDecimal(row[2]),
                    Low = ParseDecimal(row[3]),
                    Close = ParseDecimal(row[4]),
                    Volume = ParseDecimal(row[5]),
                    CloseTime = closeTimeCandidate,
                    QuoteAssetVolume = ParseDecimal(row[7])
                });

                // Tracks the smallest open time accepted on this page, which becomes the cursor
                // for the next request.
                if (pageOldestMs == 0 || openTimeKey < pageOldestMs)
                {
                    pageOldestMs = openTimeKey;
                }
            }

            // OKX returning fewer rows than the request limit means we've hit the
            // start of available history; no point in paginating further.
            if (data.GetArrayLength() < safeLimit)
            {
                break;
            }

            before = pageOldestMs;
        }

        // Same gap-free tail and all-or-nothing rule as the Binance loader, using the parsed
        // interval as the gap limit.
        var contiguous = TakeContiguousTail(allCandles.OrderBy(candle => candle.OpenTime).ToList(), interval);
        return contiguous.Count >= requiredCandles
            ? contiguous.TakeLast(requiredCandles).ToList()
            : Array.Empty<Candle>();
    }

    // OKX's `/api/v5/market/candles` expects OKX-native instIds — `BTC-USDT` for
    // spot, `BTC-USDT-SWAP` for swap — while the rest of the system uses symbols
    // like `BTCUSDT` without a hyphen.
    private static string NormalizeOkxInstrumentId(string symbol, string marketType)
    {
        // Examples: "btc-usdt" becomes "BTC-USDT". "BTCUSDT" becomes "BTC-USDT-SWAP" on market
        // "swap" and "BTC-USDT" on any other market. "ETHUSDC" on swap becomes "ETH-USDC-SWAP".
        // Other quote suffixes are only upper-cased.
        if (symbol.Contains('-'))
        {
            // Already OKX-formatted; only normalise the case.
            return symbol.ToUpperInvariant();
        }

        // Market type is compared ignoring case. Only "swap" gets the -SWAP suffix, and a swap
        // symbol with some other quote falls through to the rules below.
        if (string.Equals(marketType, "swap", StringComparison.OrdinalIgnoreCase))
        {
            if (symbol.EndsWith("USDT", StringComparison.OrdinalIgnoreCase))
            {
                return symbol[..^4].ToUpperInvariant() + "-USDT-SWAP";
            }
            if (symbol.EndsWith("USDC", StringComparison.OrdinalIgnoreCase))
            {
                return symbol[..^4].ToUpperInvariant() + "-USDC-SWAP";
            }
        }

        if (symbol.EndsWith("USDT", StringComparison.OrdinalIgnoreCase))
        {
            return symbol[..^4].ToUpperInvariant() + "-USDT";
        }
        if (symbol.EndsWith("USDC", StringComparison.OrdinalIgnoreCase))
        {
            return symbol[..^4].ToUpperInvariant() + "-USDC";
        }
        return symbol.ToUpperInvariant();
    }

    /// <summary>
    /// Adds the largest indicator need to the largest occurrence lookback across all signal and
    /// filter conditions. For example, an indicator with period 14 needs 15, and an occurrence with
    /// LookbackBars 5 adds 5, giving 20. With no indicators and no occurrences the result is 1 + 1
    /// = 2.
    /// </summary>
    private static int ResolveRequiredWarmupCandles(StrategyPipelineDefinition strategy)
    {
        var indicatorRequirement = EnumerateIndicators(strategy)
            .Select(ResolveIndicatorWarmupPeriod)
            .DefaultIfEmpty(1)
            .Max();
        // Lookbacks below 1 count as 1, so an occurrence condition always adds at least one
        // candle.
        var recentOccurrenceBasis = EnumerateConditions(strategy)
            .OfType<OccurrenceConditionAst>()
            .Select(condition => Math.Max(1, condition.LookbackBars))
            .DefaultIfEmpty(1)
            .Max();
        var required = indicatorRequirement + recentOccurrenceBasis;
        // The clamp caps at 1000, the same ceiling the Binance loader applies to its page size.
        return Math.Clamp(required, 2, MaxWarmupCandles);
    }

    /// <summary>
    /// Keeps only the newest contiguous block of candles, rejecting exchange ranges that
    /// look full in count but have gaps.
    /// </summary>
    private static IReadOnlyList<Candle> TakeContiguousTail(IReadOnlyList<Candle> candles, TimeSpan interval)
    {
        // Walks back from the newest candle and stops at the first step longer than one interval
        // plus one second of slack. With 1m candles at 10:00, 10:01, 10:03 and 10:04, it keeps
        // 10:03 and 10:04, because 10:01 to 10:03 is two minutes. Input must already be sorted by
        // open time.
        if (candles.Count <= 1)
        {
            return candles;
        }

        var startIndex = candles.Count - 1;
        // Every pair within the limit extends the kept block one candle further back. A list of
        // zero or one candles is returned unchanged.
        for (var index = candles.Count - 1; index > 0; index--)
        {
            if (candles[index].OpenTime - candles[index - 1].OpenTime > interval.Add(TimeSpan.FromSeconds(1)))
            {
                break;
            }

            startIndex = index - 1;
        }

        return candles.Skip(startIndex).ToList();
    }

    /// <summary>
    /// Yields the conditions of every signal rule, then the filter's. Each nested node comes from
    /// the recursive overload below.
    /// </summary>
    private static IEnumerable<ConditionNodeAst> EnumerateConditions(StrategyPipelineDefinition strategy)
    {
        foreach (var rule in strategy.Signal.Rules)
        {
            foreach (var condition in EnumerateConditions(rule.Condition))
            {
                yield return condition;
            }
        }

        foreach (var condition in EnumerateConditions(strategy.Filter.Condition))
        {
            yield return condition;
        }
    }

    /// <summary>
    /// Pre-order walk: yields the node itself, then recurses into group children and into the inner
    /// condition of an occurrence node. Other node kinds are leaves, and a null node yields
    /// nothing.
    /// </summary>
    private static IEnumerable<ConditionNodeAst> EnumerateConditions(ConditionNodeAst? condition)
    {
        if (condition is null)
        {
            yield break;
        }

        yield return condition;
        switch (condition)
        {
            case ConditionGroupAst group:
                foreach (var child in group.Conditions)
                {
                    foreach (var item in EnumerateConditions(child))
                    {
                        yield return item;
                    }
                }
                break;
            case OccurrenceConditionAst occurrence:
                foreach (var item in EnumerateConditions(occurrence.Condition))
                {
                    yield return item;
                }
                break;
        }
    }

    /// <summary>
    /// The condition walk already reaches every nested node, so this only reads each node's own
    /// operands, and an indicator inside a group is found exactly once.
    /// </summary>
    private static IEnumerable<IndicatorValueAst> EnumerateIndicators(StrategyPipelineDefinition strategy)
    {
        foreach (var condition in EnumerateConditions(strategy))
        {
            foreach (var indicator in EnumerateIndicators(condition))
            {
                yield return indicator;
            }
        }
    }

    /// <summary>
    /// Only comparison and cross nodes carry value operands, and Upper is optional on comparisons.
    /// Every other node kind contributes nothing.
    /// </summary>
    private static IEnumerable<IndicatorValueAst> EnumerateIndicators(ConditionNodeAst condition)
    {
        switch (condition)
        {
            case ComparisonConditionAst comparison:
                foreach (var indicator in EnumerateIndicators(comparison.Left)) yield return indicator;
                foreach (var indicator in EnumerateIndicators(comparison.Right)) yield return indicator;
                if (comparison.Upper is not null)
                {
                    foreach (var indicator in EnumerateIndicators(comparison.Upper)) yield return indicator;
                }
                break;
            case CrossConditionAst cross:
                foreach (var indicator in EnumerateIndicators(cross.Left)) yield return indicator;
                foreach (var indicator in EnumerateIndicators(cross.Right)) yield return indicator;
                break;
        }
    }

    /// <summary>
    /// Only a direct indicator operand is yielded. Any other value node yields nothing.
    /// </summary>
    private static IEnumerable<IndicatorValueAst> EnumerateIndicators(ValueNodeAst value)
    {
        if (value is IndicatorValueAst indicator)
        {
            yield return indicator;
        }
    }

    private static int ResolveIndicatorWarmupPeriod(IndicatorValueAst indicator)
    {
        // With default periods: MACD is max(12, 26, 9) + 1 = 27, and KDJ is max(9, 3, 3) +
        // 1 = 10. ParabolicSar with period 5 needs 15. Ichimoku with period 9 needs max(9, 26, 52)
        // + 1 = 53. Any other kind with period 14 needs 15, and with period 0 needs 2.
        return indicator.Indicator switch
        {
            // MACD needs the longest of its fast, slow and signal periods.
            IndicatorKind.Macd => Math.Max(
                Math.Max(indicator.FastPeriod ?? 12,
                    indicator.SlowPeriod ?? 26),
                indicator.SignalPeriod ?? 9) + 1,
            IndicatorKind.Kdj => Math.Max(indicator.KPeriod ?? 9,
                Math.Max(indicator.DPeriod ?? 3, indicator.Slowing ?? 3)) + 1,
            IndicatorKind.ParabolicSar => Math.Max(1, indicator.Period) * 3,
            IndicatorKind.SuperTrend => 2,
            // Ichimoku only needs the longest single period.
            IndicatorKind.Ichimoku => Math.Max(indicator.Period,
                Math.Max(indicator.FastPeriod ?? 26, indicator.SlowPeriod ?? 52)) + 1,
            // Others use the resolved simple period requirement.
            _ => Math.Max(1, indicator.Period) + 1
        };
    }

    /// <summary>
    /// Strings are parsed with invariant culture and NumberStyles.Number. An unparsable string, a
    /// null or any other JSON kind becomes 0 instead of throwing.
    /// </summary>
    private static decimal ParseDecimal(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String when decimal.TryParse(element.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) => value,
            JsonValueKind.Number => element.GetDecimal(),
            _ => 0m
        };
    }

    /// <summary>
    /// An unparsable timeframe falls back to one minute, and that value then sets both the gap
    /// tolerance and OKX close times.
    /// </summary>
    private static TimeSpan ResolveInterval(string timeframe)
    {
        return Dalnono.Domain.Market.ValueObjects.IntervalParser.TryParse(timeframe) ?? TimeSpan.FromMinutes(1);
    }

    /// <summary>
    /// Order of preference: a ready pipeline on the definition, then the AST, then the legacy
    /// template id with its config.
    /// </summary>
    private static StrategyPipelineDefinition ResolveStrategyPipeline(
        LiveStrategyBotDefinition definition,
        IReadOnlyList<LiveCandleSubscription> subscriptions)
    {
        if (definition.StrategyDefinition is not null)
        {
            return definition.StrategyDefinition;
        }

        // With no subscriptions, the definition's primary Subscription supplies the market
        // context.
        var subscription = subscriptions.Count > 0 ? subscriptions[0] : definition.Subscription;
        // A strategy AST is converted here, filling in the market context from the
        // first subscription when the AST carries none.
        if (definition.StrategyAst is not null)
        {
            // An order quantity below 1 is raised to 1 when the capital-based money config is
            // built; for example, 0.5 becomes 1.
            var pipeline = StrategyPipelineAdapter.FromAst(
                    definition.StrategyAst with
                    {
                        MarketContext = definition.StrategyAst.MarketContext ?? new MarketContextAst
                        {
                            MarketType = subscription.MarketType,
                            Symbol = subscription.Symbol,
                            Timeframe = subscription.Timeframe
                        }
                    },
                    definition.TradeFilter,
                    Dalnono.Domain.Trading.MoneyManagementConfig.FromCapitalConfig(
                        definition.CapitalConfig,
                        Math.Max(1m, definition.OrderQuantity)));
            return pipeline;
        }

        // Otherwise build the pipeline from the legacy template and its config.
        var strategyConfig = definition.StrategyConfig?.ToDictionary(
            item => item.Key,
            item => item.Value,
            StringComparer.OrdinalIgnoreCase);
        return StrategyPipelineAdapter.FromLegacy(
            definition.StrategyTemplateId,
            strategyConfig,
            definition.RiskProfile,
            definition.PositionProtection,
            definition.TradeFilter,
            Dalnono.Domain.Trading.MoneyManagementConfig.FromCapitalConfig(
                definition.CapitalConfig,
                Math.Max(1m, definition.OrderQuantity)),
            definition.StrategyTemplateId,
            new MarketContextAst
            {
                MarketType = subscription.MarketType,
                Symbol = subscription.Symbol,
                Timeframe = subscription.Timeframe
            });
    }

    /// <summary>
    /// Nothing is awaited here, so the method finishes synchronously. ConnectAsync is started and
    /// not awaited, so the returned stream may still be connecting, and a connect failure does not
    /// surface to registration.
    /// </summary>
    private async ValueTask<ILiveUserDataStream?> GetOrCreateUserDataStreamAsync(
        LiveStrategyBotDefinition definition,
        CancellationToken ct)
    {
        if (_userDataStreamFactory is null)
        {
            return null;
        }

        if (!definition.EnableUserDataStream)
        {
            return null;
        }

        // One (Exchange, CredentialId) hosts exactly one UserDataStream regardless of
        // how many strategy bots consume it. Each bot registers itself in the entry's
        // Bots so order update events can be routed back by botId.
        var key = definition.Subscription.Exchange + ":" + definition.CredentialId;
        // A new entry is created only when the key is absent. The stream is connected with the
        // first bot's market types and symbols, so later bots sharing the credential do not add
        // theirs.
        var entry = _userDataStreams.TryGetValue(key, out var existing)
            ? existing
            : new UserDataStreamEntry { Stream = _userDataStreamFactory.Create(definition.Subscription.Exchange) };
        if (!_userDataStreams.TryGetValue(key, out _))
        {
            _userDataStreams[key] = entry;
            // Subscribe the stream to every market type and symbol the bot will trade.
            var marketTypes = definition.Subscriptions
                ?.Select(s => s.MarketType)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
                ?? new[] { definition.Subscription.MarketType };
            var symbols = definition.Subscriptions
                ?.Select(s => s.Symbol)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
                ?? new[] { definition.Subscription.Symbol };
            _ = entry.Stream.ConnectAsync(
                definition.CredentialId,
                marketTypes,
                symbols,
                ct);
        }

        return entry.Stream;
    }

    /// <summary>
    /// Skips silently when streaming is off or no stream exists for the key. Binding the same bot
    /// id again replaces the earlier binding.
    /// </summary>
    private void BindBotToUserDataStream(ILiveStrategyRuntimeBot bot, LiveStrategyBotDefinition definition)
    {
        if (_userDataStreamFactory is null || !definition.EnableUserDataStream)
        {
            return;
        }

        var key = definition.Subscription.Exchange + ":" + definition.CredentialId;
        if (!_userDataStreams.TryGetValue(key, out var entry))
        {
            return;
        }

        entry.Bots[bot.BotId] = new BotStreamBinding { Bot = bot, Definition = definition };
    }

    /// <summary>
    /// Searches the streams for the bot id and stops at the first entry that held it. If that
    /// leaves the entry empty, the stream is disposed without awaiting and the key removed, so the
    /// next bot on that credential opens a fresh stream.
    /// </summary>
    private void RemoveFromUserDataStream(ILiveStrategyRuntimeBot bot)
    {
        foreach (var entry in _userDataStreams)
        {
            if (entry.Value.Bots.TryRemove(bot.BotId, out _))
            {
                if (entry.Value.Bots.IsEmpty)
                {
                    _ = entry.Value.Stream.DisposeAsync();
                    _userDataStreams.TryRemove(entry.Key, out _);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Runs under the id's gate, and an unknown id throws. Only a fully stopped result closes the
    /// run history. The bot stays in _bots either way; only unregistering removes it.
    /// </summary>
    public async Task<EmergencyStopResult> EmergencyStopAsync(string botId, CancellationToken cancellationToken = default)
    {
        var lifecycleGate = _lifecycleGates.GetOrAdd(botId, _ => new SemaphoreSlim(1, 1));
        await lifecycleGate.WaitAsync(cancellationToken);
        try
        {
            if (!_bots.TryGetValue(botId, out var bot))
            {
                throw new InvalidOperationException($"Bot '{botId}' is not registered.");
            }

            var result = await bot.EmergencyStopAsync(cancellationToken);
            if (result.FullyStopped)

            {
                await MarkActiveRunStoppedAsync(botId);
            }

            return result;
        }
        finally
        {
            lifecycleGate.Release();
        }
    }

    public async Task<EmergencyStopAllResult> EmergencyStopAllAsync(CancellationToken cancellationToken = default)
    {
        // Keys are snapshotted first. Each stop goes through EmergencyStopAsync and its own gate,
        // all started together, and Task.WhenAll rethrows after every stop has finished if any of
        // them threw.
        var tasks = _bots.Keys
            .ToArray()
            .Select(botId => EmergencyStopAsync(botId, cancellationToken));
        var results = await Task.WhenAll(tasks);
        var totalCancelled = results.Sum(r => r.OrdersCancelled);
        var totalFailed = results.Sum(r => r.OrdersFailed);
        // PositionClosed counts bots: three results with true, false and true give 2.
        var positionsClosed = results.Count(r => r.PositionClosed);
        return new EmergencyStopAllResult(results, totalCancelled, totalFailed, positionsClosed);
    }

    public async Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        // Ids are captured once, so bots registered after this point are missed by all three
        // phases. Cancellation rethrows at once and skips the later phases, while other errors are
        // logged per bot and the loop moves on.
        var botIds = _bots.Keys.ToArray();

        // Phase 1: persist runtime state BEFORE emergency stop, so restart can resume safely.
        foreach (var botId in botIds)
        {
            // Bots removed since the snapshot are skipped.
            if (!_bots.TryGetValue(botId, out var bot))
            {
                continue;
            }

            try
            {
                var runtimeState = bot.CaptureRuntimeState();
                // Save with flush-on-exit, then drain the bot's save queue before
                // letting the host shutdown continue.
                await _botStateStore.SaveAsync(botId, runtimeState, force: true, ct: cancellationToken);
                await _botStateStore.FlushStateSaveChannelAsync(botId, cancellationToken);
                _logger.LogInformation("Runtime state persisted during shutdown. BotId={BotId}", botId);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist runtime state during shutdown. BotId={BotId}", botId);
            }
        }

        // Phase 2: emergency stop each bot (cancel orders + close positions).
        foreach (var botId in botIds)
        {
            if (!_bots.TryGetValue(botId, out var bot))
            {
                continue;
            }

            try
            {
                // Goes through the gated EmergencyStopAsync, which also marks the run stopped when
                // the stop completes.
                var stopResult = await EmergencyStopAsync(botId, cancellationToken);
                if (!stopResult.FullyStopped)
                {
                    // Real OMS cleanup failure -- leave the bot registered so operators
                    // see it, log a warning rather than a falsely-confident Information.
                    _logger.LogWarning(
                        "Emergency stop incomplete during shutdown. BotId={BotId} Symbol={Symbol} Exchange={Exchange} OrdersCancelled={OrdersCancelled} OrdersFailed={OrdersFailed} PositionClosed={PositionClosed} PositionCloseFailed={PositionCloseFailed} Errors={Errors} ChildCount={ChildCount}",
                        botId,
                        stopResult.Symbol,
                        stopResult.Exchange,
                        stopResult.OrdersCancelled,
                        stopResult.OrdersFailed,
                        stopResult.PositionClosed,
                        stopResult.PositionCloseFailed,
                        string.Join("; ", stopResult.Errors),
                        stopResult.ChildResults?.Count ?? 0);
                    // An incomplete stop still reaches phase 3, where UnregisterCoreAsync runs the
                    // emergency stop again and keeps the bot if that stop is also incomplete.
                    continue;
                }

                _logger.LogInformation("Emergency stop executed during shutdown. BotId={BotId}", botId);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Emergency stop failed during shutdown. BotId={BotId}", botId);
            }
        }

        // Phase 3: unregister bots.
        foreach (var botId in botIds)
        {
            try
            {
                // UnregisterAsync returns null for ids already gone. It returns the incomplete
                // result, without throwing, for bots it keeps.
                await UnregisterAsync(botId, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to unregister bot during shutdown. BotId={BotId}", botId);
            }
        }
    }

    /// <summary>
    /// Takes the id's gate, so unregistering never overlaps registration or an emergency stop for
    /// the same id.
    /// </summary>
    public async ValueTask<EmergencyStopResult?> UnregisterAsync(string botId, CancellationToken cancellationToken = default)
    {
        var lifecycleGate = _lifecycleGates.GetOrAdd(botId, _ => new SemaphoreSlim(1, 1));
        await lifecycleGate.WaitAsync(cancellationToken);
        try
        {
            return await UnregisterCoreAsync(botId, cancellationToken);
        }
        finally
        {
            lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Stops the bot, then removes it from _bots, the stream bindings and the runtime, and closes
    /// its run history. A stop that is not fully complete leaves all of these untouched.
    /// </summary>
    private async ValueTask<EmergencyStopResult?> UnregisterCoreAsync(string botId, CancellationToken cancellationToken)
    {
        if (!_bots.TryGetValue(botId, out var bot))
        {
            // Bot not found — treat as already unregistered, return null (not an error)
            return null;
        }

        // Emergency-stop the bot before removing it.
        EmergencyStopResult? stopResult;
        try
        {
            stopResult = await bot.EmergencyStopAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Emergency stop threw during unregister. BotId={BotId}", botId);
            // An exception other than cancellation becomes a synthetic result carrying the
            // exception message. Cancellation propagates and leaves the bot registered.
            stopResult = new EmergencyStopResult(botId, 0, 0, false, false, new[] { $"Emergency stop threw: {ex.Message}" });
        }

        // If the emergency stop reports real OMS errors, leave the bot registered and
        // surface the failure to the caller. A partial stop is not "fully stopped".
        if (!stopResult.FullyStopped)
        {
            _logger.LogWarning(
                "Emergency stop incomplete — bot NOT unregistered. BotId={BotId} Symbol={Symbol} Exchange={Exchange} OrdersFailed={OrdersFailed} PositionCloseFailed={PositionCloseFailed} Errors={Errors}",
                botId,
                stopResult.Symbol,
                stopResult.Exchange,
                stopResult.OrdersFailed,
                stopResult.PositionCloseFailed,
                string.Join("; ", stopResult.Errors));
            return stopResult;
        }

        // If the id is already gone, no further teardown happens and the stop result is returned.
        if (!_bots.TryRemove(botId, out _))
        {
            return stopResult;
        }

        // The stream binding is removed first. The finally block closes the run history and frees
        // the run-id slot even when runtime unregistration throws, and that exception then
        // propagates.
        RemoveFromUserDataStream(bot);
        try
        {
            await _runtime.UnregisterBotAsync(botId, cancellationToken);
        }
        finally
        {
            await MarkActiveRunStoppedAsync(botId);
            _activeRunIds.TryRemove(botId, out _);
        }
        return stopResult;
    }

    /// <summary>
    /// Does nothing without a history store or an active run id. Otherwise it records the current
    /// time as the run's end, using CancellationToken.None so shutdown cancellation cannot skip it.
    /// </summary>
    private async ValueTask MarkActiveRunStoppedAsync(string botId)
    {
        if (_runHistoryStore is null || !_activeRunIds.TryGetValue(botId, out var runId))
        {
            return;
        }

        // A stopped bot has no further lifecycle channel on which to write its own end time.
        await _runHistoryStore.MarkStoppedAsync(
            botId,
            runId,
            _timeProvider.UtcNow,
            CancellationToken.None);
    }

    /// <summary>
    /// Runs the full shutdown without cancellation, then disposes and clears every gate. A
    /// lifecycle call made afterwards would create a fresh gate through GetOrAdd.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await ShutdownAsync(CancellationToken.None);
        foreach (var gate in _lifecycleGates.Values)
        {
            gate.Dispose();
        }
        _lifecycleGates.Clear();
    }

    public IReadOnlyList<LiveStrategyBotSnapshot> GetAll()
    {
        // Snapshots every bot and sorts them by id ignoring case, because enumeration order of
        // _bots carries no meaning.
        return _bots.Values
            .Select(bot => bot.GetSnapshot())
            .OrderBy(item => item.BotId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public IReadOnlyList<RunningBotSummary> GetRunningBotSummaries()
    {
        // Summary of running bots used by router filters.
        // Empty-manager fast-path returns a shared empty list without allocating.
        if (_bots.IsEmpty)
        {
            return Array.Empty<RunningBotSummary>();
        }

        var result = new List<RunningBotSummary>(_bots.Count);
        foreach (var entry in _bots.Values)
        {
            var snapshot = entry.GetSnapshot();
            // The exchange is trimmed and lower-cased, and a null or blank value becomes empty. A
            // null execution mode also becomes empty.
            var normalizedExchange = NormalizeExchangeKey(snapshot.Subscription?.Exchange);
            result.Add(new RunningBotSummary(snapshot.BotId, normalizedExchange, snapshot.ExecutionMode ?? string.Empty));
        }

        return result;
    }

    private static string NormalizeExchangeKey(string? exchange)
    {
        if (string.IsNullOrWhiteSpace(exchange))
        {
            return string.Empty;
        }

        return exchange.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Null means the id is unknown. The lookup is case-sensitive like _bots and takes no gate.
    /// </summary>
    public LiveStrategyBotSnapshot? Get(string botId)
    {
        return _bots.TryGetValue(botId, out var bot) ? bot.GetSnapshot() : null;
    }

    /// <summary>
    /// The default limit is 120, and symbol selects one symbol of a multi-symbol bot, passed
    /// through as given. Null means an unknown bot, unlike an empty list.
    /// </summary>
    public IReadOnlyList<Candle>? GetRecentCandles(string botId, int limit = 120, string? symbol = null)
    {
        return _bots.TryGetValue(botId, out var bot) ? bot.GetRecentCandles(limit, symbol) : null;
    }

    /// <summary>
    /// Not gated, so it can run during a stop or unregister for the same bot. An unknown bot gives
    /// null.
    /// </summary>
    public async ValueTask<LiveOrderSnapshot?> CancelOrderAsync(string botId, string localOrderId, CancellationToken cancellationToken = default)
    {
        return _bots.TryGetValue(botId, out var bot)
            ? await bot.CancelOrderAsync(localOrderId, cancellationToken)
            : null;
    }

    /// <summary>
    /// Not gated either, and an unknown bot gives null rather than an exception.
    /// </summary>
    public async ValueTask<LiveExecutionReconciliation?> ReconcileAsync(string botId, CancellationToken cancellationToken = default)
    {
        return _bots.TryGetValue(botId, out var bot) ? await bot.ReconcileAsync(cancellationToken) : null;
    }

    /// <summary>
    /// Returns the snapshot taken after the resume attempt, whether the attempt succeeded or not.
    /// Null only marks an unknown bot.
    /// </summary>
    public async ValueTask<LiveStrategyBotSnapshot?> ResumeProtectionAsync(string botId, CancellationToken cancellationToken = default)
    {
        if (!_bots.TryGetValue(botId, out var bot))
        {
            return null;
        }

        return await bot.ResumeAfterProtectionAsync(cancellationToken)
            ? bot.GetSnapshot()
            : bot.GetSnapshot();
    }

    private static IMarginCalculator CreateMarginCalculator(string? exchange)
    {
        // Binance and OKX use their own margin calculators; every other exchange
        // (and paper/replay) uses the default calculator.
        return (exchange ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "binance" => new BinanceMarginCalculator(),
            "okx" => new OkxMarginCalculator(),
            _ => new DefaultMarginCalculator()
        };
    }
}
