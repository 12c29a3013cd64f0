/*
 * Serves the api/live/bots endpoints that list, create, edit, delete, check and launch bot
 * definitions. It joins definitions saved in BotDefinitionStore with the snapshots that
 * LiveStrategyBotManager holds for registered bots. Create, Update, Launch and GetPreflight run
 * overlapping gates: feature access, symbol quota, device binding, credential and exchange
 * binding, live-trading safety, money resolution, quantity unit and running-bot quota. The write
 * and launch paths return at the first gate that fails, as a 400, 403 or 409 body with a stable
 * code. Launch and BatchLaunch also probe exchange connectivity, then freeze the resolved money
 * config onto the stored definition before registering the bot. Credentials can be shared by id
 * across bots, so each credential deletion first checks that no other stored definition refers to
 * it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Validation;
using Dalnono.LiveTrading;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Connectivity;
using Dalnono.Host.Features;
using Dalnono.Host.LiveTrading;
using Dalnono.Host.Cloud.Abstractions;
using Dalnono.LiveTrading.Money;

namespace Dalnono.Host.Controllers;

/// <summary>
/// The controller keeps only its injected dependencies in readonly fields. Each action reads the
/// stores afresh, so requests see each other's changes only through those stores.
/// </summary>
[ApiController]
[Route("api/live/bots")]
public sealed class LiveBotsController : ControllerBase
{
    /// <summary>
    /// Saved bot definitions, looked up by bot id. A definition must exist here before it can be
    /// read, edited, checked or launched; every gate below reads the stored record rather than
    /// runtime state.
    /// </summary>
    private readonly BotDefinitionStore _definitionStore;
    private readonly ProtectedExchangeCredentialStore _credentialStore;
    /// <summary>
    /// Registered bots. Throughout this controller a non-null Get(botId) is taken to mean the bot
    /// is running, which blocks critical edits and deletion and makes GetAll and Get attach a
    /// snapshot.
    /// </summary>
    private readonly LiveStrategyBotManager _runtimeBotManager;
    /// <summary>
    /// Source of AllowRealTrading, AllowDerivativeTrading and the expected confirmation phrase,
    /// read by ValidateExecutionSafety and by GetPreflight.
    /// </summary>
    private readonly LiveTradingSafetySettingsStore _safetySettingsStore;
    /// <summary>
    /// Persisted closed trades per bot id, read by GetRecords when a bot has no runtime snapshot to
    /// take trades from.
    /// </summary>
    private readonly LiveTradeJournalStore _tradeJournalStore;
    private readonly IFeatureAccessService _featureAccessService;
    /// <summary>
    /// Applies the plan's limits on running bots and running exchanges; Launch, the batch item
    /// check and the live preflight all call it.
    /// </summary>
    private readonly LiveBotQuotaValidator _quotaValidator;
    /// <summary>
    /// Runs the exchange connectivity probes used by Launch, BatchLaunch and
    /// BatchConnectivityCheck.
    /// </summary>
    private readonly IExchangeConnectivityChecker _connectivityChecker;
    /// <summary>
    /// Checks the device behind the current request; reached through EnsureCurrentDeviceBoundAsync
    /// whenever an action has set requiresDevice.
    /// </summary>
    private readonly IDeviceEntitlementService _deviceEntitlementService;
    /// <summary>
    /// Optional; when it is null, GetRecords reports an empty recentRuns list for every bot.
    /// </summary>
    private readonly IRobotRunHistoryStore? _runHistoryStore;

    /// <summary>
    /// runHistoryStore defaults to null, so the controller can be built without a run-history
    /// store; every other dependency is required.
    /// </summary>
    public LiveBotsController(
        BotDefinitionStore definitionStore,
        ProtectedExchangeCredentialStore credentialStore,
        LiveStrategyBotManager runtimeBotManager,
        LiveTradingSafetySettingsStore safetySettingsStore,
        LiveTradeJournalStore tradeJournalStore,
        IFeatureAccessService featureAccessService,
        LiveBotQuotaValidator quotaValidator,
        IExchangeConnectivityChecker connectivityChecker,
        IDeviceEntitlementService deviceEntitlementService,
        IRobotRunHistoryStore? runHistoryStore = null)
    {
        _definitionStore = definitionStore;
        _credentialStore = credentialStore;
        _runtimeBotManager = runtimeBotManager;
        _safetySettingsStore = safetySettingsStore;
        _tradeJournalStore = tradeJournalStore;
        _featureAccessService = featureAccessService;
        _quotaValidator = quotaValidator;
        _connectivityChecker = connectivityChecker;
        _deviceEntitlementService = deviceEntitlementService;
        _runHistoryStore = runHistoryStore;
    }

    /// <summary>
    /// Returns every stored definition shaped by ToResponse, with the runtime snapshot attached
    /// when the bot is registered.
    /// </summary>
    [HttpGet]
    public IActionResult GetAll()
    {
        // ToDictionary throws on a repeated key, so this relies on the runtime manager listing
        // each bot id at most once when ids are compared case-insensitively.
        var running = _runtimeBotManager.GetAll().ToDictionary(item => item.BotId, item => item, StringComparer.OrdinalIgnoreCase);
        var responses = _definitionStore.GetAll()
            .Select(item =>
            {
                // Each item is guarded on its own, so a definition whose money resolution or
                // response shaping throws becomes a flagged row instead of failing the whole list.
                try
                {
                    // Casting both branches to object? lets the two different anonymous types come
                    // out of one Select.
                    return (object?)ToResponse(item, running.TryGetValue(item.BotId, out var snapshot) ? snapshot : null);
                }
                catch (Exception exception)
                {
                    // One malformed definition must not fail the whole management page.
                    return (object?)new
                    {
                        // The fallback row repeats only plain stored fields that need no
                        // resolution, plus isMalformed and the exception's type name and message,
                        // so the UI can show what went wrong.
                        botId = item.BotId,
                        name = item.Name,
                        exchange = item.Exchange,
                        marketType = item.MarketType,
                        symbol = item.Symbol,
                        timeframe = item.Timeframe,
                        executionMode = item.ExecutionMode,
                        credentialId = item.CredentialId,
                        isMalformed = true,
                        errorType = exception.GetType().Name,
                        errorMessage = exception.Message
                    };
                }
            })
            .ToList();

        // The list is materialized before returning, so any exception from ToResponse is caught
        // above rather than during serialization.
        return Ok(responses);
    }

    [HttpGet("{botId}")]
    public IActionResult Get(string botId)
    {
        // The lookup goes to the stored definition, so a registered bot whose definition is gone
        // answers 404.
        var definition = _definitionStore.Get(botId);
        if (definition is null)
        {
            return NotFound();
        }

        // The snapshot is looked up by the path id; null means the bot is not registered and
        // IsRunning comes out false.
        return Ok(ToResponse(definition, _runtimeBotManager.Get(botId)));
    }

    /// <summary>
    /// Builds the records panel for each stored bot. A registered bot takes trades, summaries and
    /// PnL from its snapshot; a stopped bot falls back to the trade journal.
    /// </summary>
    [HttpGet("records")]
    public IActionResult GetRecords()
    {
        var running = _runtimeBotManager.GetAll().ToDictionary(item => item.BotId, item => item, StringComparer.OrdinalIgnoreCase);
        // The whole journal is read once and looked up per bot, instead of one store read per
        // definition.
        var storedTrades = _tradeJournalStore.GetAll();
        var responses = _definitionStore.GetAll()
            .Select(definition =>
            {
                var snapshot = running.TryGetValue(definition.BotId, out var runtimeSnapshot) ? runtimeSnapshot : null;
                // A bot with no journal entry gets an empty array, so the summaries below run on
                // empty input and produce empty lists.
                var trades = storedTrades.TryGetValue(definition.BotId, out var storedList) ? storedList : Array.Empty<LiveTradeJournalEntry>();
                // Each ?? falls back only when the snapshot or that snapshot property is null. The
                // journal preview is its first 20 entries in the order the store returns them.
                var previewTrades = snapshot?.RecentTrades ?? trades.Take(20).ToList();
                var tradeSummaries = snapshot?.TradeSummaries ?? BuildTradeSummaries(trades.Take(20), definition);
                // Order summaries exist only in a runtime snapshot; a stopped bot reports none.
                var orderSummaries = snapshot?.OrderSummaries ?? Array.Empty<Dalnono.Domain.Trading.OrderSummary>();
                // A stopped bot's PnL covers its full journal, not just the 20-entry preview. For
                // a registered bot whose snapshot has no PnL, the fallback uses the preview trades
                // instead.
                var pnlTrades = snapshot is null ? trades : previewTrades;
                // The daily summary keeps the 7 most recent UTC dates that have trades; the weekly
                // one keeps the 8 most recent Monday-based weeks.
                var dailyPnl = snapshot?.DailyPnl ?? BuildDailyPnlSummary(pnlTrades);
                var weeklyPnl = snapshot?.WeeklyPnl ?? BuildWeeklyPnlSummary(pnlTrades);
                return new
                {
                    botId = definition.BotId,
                    name = definition.Name,
                    exchange = definition.Exchange,
                    marketType = definition.MarketType,
                    symbol = definition.Symbol,
                    symbols = definition.Symbols,
                    timeframe = definition.Timeframe,
                    strategyTemplateId = definition.StrategyTemplateId,
                    strategyConfig = definition.StrategyConfig,
                    strategyAst = definition.StrategyAst,
                    riskProfile = definition.RiskProfile,
                    positionProtection = definition.PositionProtection,
                    capitalConfig = definition.CapitalConfig,
                    executionMode = definition.ExecutionMode,
                    credentialLabel = definition.CredentialLabel,
                    isRunning = snapshot is not null,
                    recentTrades = previewTrades,
                    tradeSummaries,
                    orderSummaries,
                    dailyPnl,
                    weeklyPnl,
                    // Persisted per-bot run events, independent of the snapshot so the panel
                    // still works after the bot is stopped.
                    recentRuns = _runHistoryStore?.GetAll(definition.BotId) ?? Array.Empty<RobotRunHistoryRecord>()
                };
            });

        // The Select is not materialized, so each item, including its run-history read, is
        // produced while the response is serialized.
        return Ok(responses);
    }

    /// <summary>
    /// Creates a definition after a fixed order of gates: feature access, symbol quota, paper-bot
    /// count, device binding, exchange binding, credential storage, indicator parameters and
    /// quantity unit. The first failure returns.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] UpsertBotDefinitionRequest request, CancellationToken cancellationToken)
    {
        // Set by any gate that needs a bound device; the device check then runs once, after all
        // feature gates have passed.
        var requiresDevice = false;
        // Advanced strategies need the AdvancedStrategies feature; when it is granted, the request
        // also needs a bound device.
        if (FeatureAccessHelpers.IsAdvancedStrategyRequest(request.StrategyTemplateId, request.StrategyConfig))
        {
            var featureCheck = await _featureAccessService.CheckAsync(FeatureGate.AdvancedStrategies, cancellationToken);
            if (!featureCheck.Allowed)
            {
                return StatusCode(403, new
                {
                    code = featureCheck.Code,
                    message = featureCheck.Message
                });
            }
            requiresDevice = true;
        }

        // More than one normalized symbol needs the MultiSymbolBot feature; how many symbols the
        // plan allows is checked separately just below.
        if (LiveStrategySymbolNormalizer.Normalize(request.Symbol, request.Symbols).Count > 1)
        {
            var featureCheck = await _featureAccessService.CheckAsync(FeatureGate.MultiSymbolBot, cancellationToken);
            if (!featureCheck.Allowed)
            {
                return StatusCode(403, new
                {
                    code = featureCheck.Code,
                    message = featureCheck.Message
                });
            }
            requiresDevice = true;
        }

        // Returns 403 when the symbol count exceeds the plan limit, even when the MultiSymbolBot
        // feature itself was granted above.
        var boundSymbolQuotaRejection = await ValidateBotSymbolQuotaAsync(request.Symbol, request.Symbols, cancellationToken);
        if (boundSymbolQuotaRejection is not null)
        {
            return boundSymbolQuotaRejection;
        }

        // A null or blank execution mode is treated as paper here; any other value is trimmed and
        // compared case-insensitively.
        if (string.Equals((string.IsNullOrWhiteSpace(request.ExecutionMode) ? "paper" : request.ExecutionMode.Trim()), "paper", StringComparison.OrdinalIgnoreCase))
        {
            // The first paper bot needs no extra feature. Once a stored paper definition exists,
            // another needs MultiSimBots; for example, with one stored paper bot existingPaperBots
            // is 1 and the gate runs.
            var existingPaperBots = _definitionStore.GetAll()
                .Count(item => string.Equals(item.ExecutionMode, "paper", StringComparison.OrdinalIgnoreCase));
            if (existingPaperBots >= 1)
            {
                var featureCheck = await _featureAccessService.CheckAsync(FeatureGate.MultiSimBots, cancellationToken);
                if (!featureCheck.Allowed)
                {
                    return StatusCode(403, new
                    {
                        code = featureCheck.Code,
                        message = featureCheck.Message
                    });
                }

                requiresDevice = true;
            }
        }
        else
        {
            // Any mode other than paper requires a bound device, whatever the feature gates
            // decided.
            requiresDevice = true;
        }

        if (requiresDevice)
        {
            // Device rejections come back as their own 403 body with device counts, before any
            // validation of the request content.
            var deviceRejection = await EnsureCurrentDeviceBoundAsync(cancellationToken);
            if (deviceRejection is not null)
            {
                return deviceRejection;
            }
        }

        // Rejects an unsupported exchange and market pair, or a live mode that differs from the
        // exchange, before anything is stored.
        var bindingError = ValidateExecutionBinding(request.Exchange, request.ExecutionMode, request.MarketType);
        if (bindingError is not null)
        {
            return BadRequest(new
            {
                code = bindingError.Code,
                message = bindingError.Message,
                exchange = request.Exchange,
                executionMode = request.ExecutionMode ?? "paper",
                marketType = request.MarketType
            });
        }

        // One timestamp for both fields, so a new record starts with CreatedAt equal to UpdatedAt.
        var now = DateTimeOffset.UtcNow;
        var definition = request.ToRecord(createdAt: now, updatedAt: now);
        // There is no existing record on create, so the credential is new, reused by id, or
        // absent. The record is then rebuilt with its id and label, both null when none is
        // returned.
        var credential = await UpsertCredentialIfNeededAsync(null, request, definition.BotId, cancellationToken);
        definition = definition with
        {
            CredentialId = credential?.CredentialId,
            CredentialLabel = credential?.Label
        };

        // Validates the indicator and protection parameters of the strategy; any message rejects
        // the write with the full list of errors.
        var indicatorErrors = ValidateBotDefinitionIndicators(definition);
        if (indicatorErrors.Count > 0)
        {
            return BadRequest(new { message = "Invalid indicator parameters.", errors = indicatorErrors });
        }

        // Re-validate at the write endpoint against the same rule the
        // launcher uses, so a problem bot cannot be saved in the first place.
        var writeResolution = Dalnono.LiveTrading.Money.RobotMoneyResolver.Resolve(definition.ToLiveDefinition());
        // When the money-management service handles sizing, an undeclared quantity unit is let
        // through; the range and notional-ceiling checks still apply once a unit is declared.
        var quantityValidation = ValidateQuantityUnitAtWrite(
            definition,
            writeResolution.UsesMoneyManagementService);
        if (quantityValidation is not null)
        {
            return BadRequest(quantityValidation);
        }

        // The response is built from the record the store returns, with a runtime snapshot if one
        // is already registered under that id.
        var saved = await _definitionStore.UpsertAsync(definition, cancellationToken);
        return Ok(ToResponse(saved, _runtimeBotManager.Get(saved.BotId)));
    }

    /// <summary>
    /// Replaces a stored definition under the path id. Unlike Create it has no MultiSimBots gate,
    /// and while the bot is registered only fields other than exchange, market type, mode and
    /// symbol set may change.
    /// </summary>
    [HttpPut("{botId}")]
    public async Task<IActionResult> Update(string botId, [FromBody] UpsertBotDefinitionRequest request, CancellationToken cancellationToken)
    {
        var existing = _definitionStore.Get(botId);
        if (existing is null)
        {
            return NotFound();
        }

        // Reject runtime-critical mutations while the bot is still running. Changing exchange / marketType /
        // executionMode / symbol on a live bot would leave the running instance out of step with its definition.
        if (_runtimeBotManager.Get(botId) is not null && IsRuntimeCriticalMutation(existing, request))
        {
            // 409 asks the client to stop the bot first; edits to strategy, risk or capital
            // settings are still accepted while it is registered.
            return Conflict(new
            {
                code = "bot_running_critical_field_change",
                message = "Stop the running bot before changing exchange, market type, execution mode, or symbol set.",
                botId
            });
        }

        var requiresDevice = false;
        // Feature gates judge the new request, not the stored definition, so an edit that removes
        // an advanced strategy needs no feature.
        if (FeatureAccessHelpers.IsAdvancedStrategyRequest(request.StrategyTemplateId, request.StrategyConfig))
        {
            var featureCheck = await _featureAccessService.CheckAsync(FeatureGate.AdvancedStrategies, cancellationToken);
            if (!featureCheck.Allowed)
            {
                return StatusCode(403, new
                {
                    code = featureCheck.Code,
                    message = featureCheck.Message
                });
            }
            requiresDevice = true;
        }

        if (LiveStrategySymbolNormalizer.Normalize(request.Symbol, request.Symbols).Count > 1)
        {
            var featureCheck = await _featureAccessService.CheckAsync(FeatureGate.MultiSymbolBot, cancellationToken);
            if (!featureCheck.Allowed)
            {
                return StatusCode(403, new
                {
                    code = featureCheck.Code,
                    message = featureCheck.Message
                });
            }
            requiresDevice = true;
        }

        // Same plan symbol limit as Create, applied to the requested symbol set.
        var boundSymbolQuotaRejection = await ValidateBotSymbolQuotaAsync(request.Symbol, request.Symbols, cancellationToken);
        if (boundSymbolQuotaRejection is not null)
        {
            return boundSymbolQuotaRejection;
        }

        // Only a live mode adds the device requirement here; a paper edit goes through without a
        // device unless a feature gate asked for one.
        if (!string.Equals((string.IsNullOrWhiteSpace(request.ExecutionMode) ? "paper" : request.ExecutionMode.Trim()), "paper", StringComparison.OrdinalIgnoreCase))
        {
            requiresDevice = true;
        }

        if (requiresDevice)
        {
            var deviceRejection = await EnsureCurrentDeviceBoundAsync(cancellationToken);
            if (deviceRejection is not null)
            {
                return deviceRejection;
            }
        }

        // Binding is checked on the request values before anything is written.
        var bindingError = ValidateExecutionBinding(request.Exchange, request.ExecutionMode, request.MarketType);
        if (bindingError is not null)
        {
            return BadRequest(new
            {
                code = bindingError.Code,
                message = bindingError.Message,
                exchange = request.Exchange,
                executionMode = request.ExecutionMode ?? "paper",
                marketType = request.MarketType
            });
        }

        // ToRecord keeps the original CreatedAt and falls back to the path id when the body
        // carries none.
        var definition = request.ToRecord(existing.CreatedAt, DateTimeOffset.UtcNow, fallbackBotId: botId);
        // The existing record is passed so that a replaced or dropped credential can be removed
        // when no other bot uses it.
        var credential = await UpsertCredentialIfNeededAsync(existing, request, definition.BotId, cancellationToken);
        definition = definition with
        {
            CredentialId = credential?.CredentialId,
            CredentialLabel = credential?.Label
        };

        // Ids are compared case-insensitively; a body naming another bot is rejected with 400.
        if (!string.Equals(definition.BotId, botId, StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest(new { message = "BotId in path and body must match." });
        }

        // Same indicator validation as Create, run on the rebuilt record including its credential
        // fields.
        var indicatorErrors = ValidateBotDefinitionIndicators(definition);
        if (indicatorErrors.Count > 0)
        {
            return BadRequest(new { message = "Invalid indicator parameters.", errors = indicatorErrors });
        }

        // Explicit quantity unit: refuse the write if the unit is still
        // ambiguous or the value is out of range.
        var updateResolution = Dalnono.LiveTrading.Money.RobotMoneyResolver.Resolve(definition.ToLiveDefinition());
        var quantityValidation = ValidateQuantityUnitAtWrite(
            definition,
            updateResolution.UsesMoneyManagementService);
        if (quantityValidation is not null)
        {
            return BadRequest(quantityValidation);
        }

        // The stored record is replaced as a whole with the rebuilt definition.
        var saved = await _definitionStore.UpsertAsync(definition, cancellationToken);
        return Ok(ToResponse(saved, _runtimeBotManager.Get(saved.BotId)));
    }

    /// <summary>
    /// Deletes a stopped bot's definition and also its credential when no other definition refers
    /// to it.
    /// </summary>
    [HttpDelete("{botId}")]
    public async Task<IActionResult> Delete(string botId, CancellationToken cancellationToken)
    {
        // A bot with a live in-memory snapshot may be replaying candles or holding an open position. Removing the
        // definition while it is running would leave the runtime orphaned and undefined. Require an explicit stop first.
        if (_runtimeBotManager.Get(botId) is not null)
        {
            return Conflict(new
            {
                message = "Stop the running bot before deleting its definition."
            });
        }

        // The running check comes first, so a registered bot answers 409 even when its definition
        // is already gone.
        var definition = _definitionStore.Get(botId);
        if (definition is null)
        {
            return NotFound();
        }

        // Paper bots and bots without a credential go straight to deleting the definition.
        if (!string.IsNullOrWhiteSpace(definition.CredentialId))
        {
            // Credentials can be shared by id, so one still referred to by another stored bot is
            // kept.
            if (!IsCredentialSharedByOtherBot(definition.CredentialId, botId))
            {
                await _credentialStore.DeleteAsync(definition.CredentialId, cancellationToken);
            }
        }

        // The credential is removed before the definition; a false from DeleteAsync answers 404.
        return await _definitionStore.DeleteAsync(botId, cancellationToken)
            ? Ok(new { message = "bot-definition-deleted", botId })
            : NotFound();
    }

    /// <summary>
    /// Launches one saved bot. Checks run in this order: feature gates, symbol quota, credential
    /// binding and trade permission, exchange binding, safety and confirmation phrase,
    /// connectivity, money resolution, quantity unit, running-bot quota, device binding, then
    /// freeze and register.
    /// </summary>
    [HttpPost("{botId}/launch")]
    public async Task<IActionResult> Launch(string botId, [FromBody] LaunchSavedBotRequest request, CancellationToken cancellationToken)
    {
        var definition = _definitionStore.Get(botId);
        if (definition is null)
        {
            return NotFound();
        }

        var requiresDevice = false;
        // Gates read the stored definition, not a request body, so a plan that lost a feature
        // since the bot was saved still blocks launch.
        if (FeatureAccessHelpers.IsAdvancedStrategyRequest(definition.StrategyTemplateId, definition.StrategyConfig))
        {
            var featureCheck = await _featureAccessService.CheckAsync(FeatureGate.AdvancedStrategies, cancellationToken);
            if (!featureCheck.Allowed)
            {
                return StatusCode(403, new
                {
                    code = featureCheck.Code,
                    message = featureCheck.Message,
                    executionMode = definition.ExecutionMode
                });
            }
            requiresDevice = true;
        }

        if (LiveStrategySymbolNormalizer.Normalize(definition.Symbol, definition.Symbols).Count > 1)
        {
            var featureCheck = await _featureAccessService.CheckAsync(FeatureGate.MultiSymbolBot, cancellationToken);
            if (!featureCheck.Allowed)
            {
                return StatusCode(403, new
                {
                    code = featureCheck.Code,
                    message = featureCheck.Message
                });
            }
            requiresDevice = true;
        }

        // The plan symbol limit is checked again at launch, against the stored symbols.
        var boundSymbolQuotaRejection = await ValidateBotSymbolQuotaAsync(definition.Symbol, definition.Symbols, cancellationToken);
        if (boundSymbolQuotaRejection is not null)
        {
            return boundSymbolQuotaRejection;
        }

        if (!string.Equals(definition.ExecutionMode, "paper", StringComparison.OrdinalIgnoreCase))
        {
            requiresDevice = true;
        }

        // A live mode needs a credential id that still exists in the store; paper bots skip this.
        var credentialError = ValidateCredentialBinding(definition);
        if (credentialError is not null)
        {
            return BadRequest(new
            {
                code = credentialError.Code,
                message = credentialError.Message,
                executionMode = definition.ExecutionMode
            });
        }

        // Trade permission is only checked for live modes; a credential missing from the store was
        // already rejected above.
        if (!string.Equals(definition.ExecutionMode, "paper", StringComparison.OrdinalIgnoreCase))
        {
            var credentialSummary = _credentialStore.GetSummary(definition.CredentialId);
            // Blocks both a credential known to lack trade permission and one whose permission
            // could not be determined.
            var tradeCapabilityError = ValidateCredentialTradeCapability(credentialSummary, definition.MarketType);
            if (tradeCapabilityError is not null)
            {
                return BadRequest(new
                {
                    code = tradeCapabilityError.Code,
                    message = tradeCapabilityError.Message,
                    credentialId = definition.CredentialId,
                    marketType = definition.MarketType
                });
            }
        }

        // The stored exchange, mode and market are checked again, since rules may reject pairs
        // that were accepted when the bot was saved.
        var bindingError = ValidateExecutionBinding(definition.Exchange, definition.ExecutionMode, definition.MarketType);
        if (bindingError is not null)
        {
            return BadRequest(new
            {
                code = bindingError.Code,
                message = bindingError.Message,
                exchange = definition.Exchange,
                executionMode = definition.ExecutionMode,
                marketType = definition.MarketType
            });
        }

        // The body may be null; a missing confirmation text is then compared as an empty string,
        // so a live launch without a body fails the phrase check whenever a phrase is configured.
        var executionSafetyError = ValidateExecutionSafety(
            definition.ExecutionMode,
            definition.MarketType,
            request?.ConfirmationText,
            request?.LanguageCode);
        if (executionSafetyError is not null)
        {
            return BadRequest(new
            {
                code = executionSafetyError.Code,
                message = executionSafetyError.Message,
                executionMode = definition.ExecutionMode
            });
        }

        // Build the launch request from the saved definition up-front so we can run a focused
        // exchange connectivity preflight before registering the bot. We intentionally do NOT reuse
        // the (BotId-deduping) batch endpoint here — the single-bot launch path keeps its flat error shape.
        var launchRequest = ToBotLaunchRequest(definition);
        // Only this bot's own launch request is probed, with forceRefresh set to true, before
        // anything is registered.
        var preflight = await _connectivityChecker.CheckAsync(
            new[] { launchRequest },
            forceRefresh: true,
            cancellationToken);
        // Only results with status failed count here, and the first of them alone decides whether
        // the launch is blocked.
        var failed = preflight.Where(r => r.Status == ConnectivityCheckStatus.failed).ToList();
        if (failed.Count > 0)
        {
            var result = failed[0];
            // Non-paper launches also treat private account and trading channel failures as
            // blocking; paper launches block on public market-data channels and on channel types
            // ShouldBlockLaunch does not list.
            var liveOrigin = !string.Equals(definition.ExecutionMode, "paper", StringComparison.OrdinalIgnoreCase);
            if (ShouldBlockLaunch(result.Key.ChannelType, liveOrigin))
            {
                // The code comes from the failed stage, not the message text; the message prefers
                // the localized variant when one is present.
                return BadRequest(new
                {
                    code = MapFailedStageToErrorCode(result.FailedStage),
                    message = result.LocalizedMessageZh ?? result.Message,
                    executionMode = definition.ExecutionMode,
                    channelType = result.Key.ChannelType.ToString(),
                    failedStage = result.FailedStage?.ToString(),
                    exchange = definition.Exchange,
                    marketType = definition.MarketType
                });
            }
        }

        // Resolved from the stored definition; the result also drives the quantity check and the
        // money freeze further down.
        var moneyResolution = Dalnono.LiveTrading.Money.RobotMoneyResolver.Resolve(definition.ToLiveDefinition());
        if (!moneyResolution.IsExecutable || moneyResolution.Config is null)
        {
            // Fail closed on anything unresolved.
            return BadRequest(new
            {
                code = moneyResolution.RequireErrorCode(),
                message = moneyResolution.Error ?? moneyResolution.RequireErrorCode(),
                executionMode = definition.ExecutionMode
            });
        }

        // Launch rules differ from the write rules: a bot flagged for unit migration is refused
        // here unless the money-management service sizes orders, and no notional ceiling is
        // checked.
        var quantityValidation = ValidateQuantityUnitForLaunch(
            definition,
            moneyResolution.UsesMoneyManagementService);
        if (quantityValidation is not null)
        {
            return BadRequest(quantityValidation);
        }

        // Counts running bots and exchanges against the plan for this bot's exchange and mode.
        var quotaValidation = await _quotaValidator.ValidateAsync(
            definition.BotId,
            definition.Exchange,
            definition.ExecutionMode,
            cancellationToken);
        if (!quotaValidation.Allowed)
        {
            // The 403 body carries current and maximum counts plus plan fields, so the client can
            // show how far over the limit the launch would go.
            return StatusCode(403, ToQuotaErrorResponse(quotaValidation));
        }

        // A device is also required when other bots are registered and this bot is not among them.
        // Example: one other bot running and this one stopped gives Count 1 and a false Any, so
        // requiresDevice becomes true.
        var existingBots = _runtimeBotManager.GetAll();
        var isNewBot = existingBots.Any(item => string.Equals(item.BotId, botId, StringComparison.OrdinalIgnoreCase));
        if (existingBots.Count > 0 && !isNewBot)
        {
            requiresDevice = true;
        }

        // Device binding is checked last, after every business rule and just before the bot is
        // registered.
        if (requiresDevice)
        {
            var deviceRejection = await EnsureCurrentDeviceBoundAsync(cancellationToken);
            if (deviceRejection is not null)
            {
                return deviceRejection;
            }
        }

        try
        {
            var runtimeDefinition = definition;
            // The frozen copy is written to the store before RegisterAsync, so a stored definition
            // can carry a frozen config even when registration then throws.
            runtimeDefinition = await FreezeMoneyForStartAsync(runtimeDefinition, moneyResolution);
            // RegisterAsync receives the definition with the frozen money config, and its snapshot
            // supplies the success body.
            var snapshot = await _runtimeBotManager.RegisterAsync(runtimeDefinition.ToLiveDefinition(), cancellationToken);
            return Ok(new
            {
                message = "bot-launched",
                botId = snapshot.BotId,
                strategyTemplateId = snapshot.StrategyTemplateId,
                state = snapshot.State.ToString(),
                closedCandleCount = snapshot.ClosedCandleCount
            });
        }
        catch (BotAlreadyRegisteredException)
        {
            // A repeated launch of a registered bot answers 200 with bot-already-running and the
            // current snapshot's fields; if the snapshot is gone by then, state defaults to
            // Running and the candle count to 0.
            var existing = _runtimeBotManager.Get(definition.BotId);
            return Ok(new
            {
                message = "bot-already-running",
                botId = definition.BotId,
                strategyTemplateId = existing?.StrategyTemplateId,
                state = existing?.State.ToString() ?? "Running",
                closedCandleCount = existing?.ClosedCandleCount ?? 0L
            });
        }
        catch (Dalnono.LiveTrading.Money.RobotMoneyManagementException exception)
        {
            // Money-management failures thrown by the freeze or by registration carry their own
            // code.
            return BadRequest(new
            {
                code = exception.Code,
                message = exception.Message,
                executionMode = definition.ExecutionMode
            });
        }
        catch (StrategyExecutionCompatibilityException exception)
        {
            // Each compatibility issue is listed with its node and rule ids, so the editor can
            // point at the part of the strategy concerned.
            return BadRequest(new
            {
                code = "strategy_execution_incompatible",
                message = exception.Message,
                executionMode = definition.ExecutionMode,
                evaluatorMode = exception.EvaluatorMode.ToString(),
                issues = exception.Report.Issues.Select(issue => new
                {
                    code = issue.Code,
                    message = issue.Message,
                    relatedNodeId = issue.RelatedNodeId,
                    relatedRuleId = issue.RelatedRuleId
                }).ToArray()
            });
        }
        catch (InvalidOperationException exception) when (MapLaunchValidationError(exception) is { } mappedError)
        {
            // Only messages that MapLaunchValidationError recognises are caught, through the when
            // filter; any other InvalidOperationException leaves the action unhandled.
            return BadRequest(new
            {
                code = mappedError.Code,
                message = mappedError.Message,
                executionMode = definition.ExecutionMode
            });
        }
    }

    // Freeze the resolved money config on the definition at Start time.
    // Definitions whose config is already frozen are left untouched.
    private async Task<BotDefinitionRecord> FreezeMoneyForStartAsync(
        BotDefinitionRecord definition,
        Dalnono.LiveTrading.Money.RobotMoneyResolution moneyResolution)
    {
        // Snapshot-sourced bots (and anything already frozen) keep their
        // resolved config untouched.
        if (moneyResolution.FromFrozen || moneyResolution.Config is null)
        {
            // A config that came from an earlier freeze, or no config at all, leaves nothing new
            // to persist.
            return definition;
        }

        // FreezeConfig gives the stored form of the resolved config, and the source enum is stored
        // by its name.
        var frozen = definition with
        {
            EffectiveMoneyManagement = Dalnono.LiveTrading.Money.RobotMoneyResolver.FreezeConfig(moneyResolution.Config),
            MoneyManagementSource = moneyResolution.Source.ToString()
        };
        // Passing default means this write is not cancelled along with the request.
        await _definitionStore.UpsertAsync(frozen, default);
        return frozen;
    }

    /// <summary>
    /// Launches several saved bots at once. Only an empty list, no known ids, or a failed safety
    /// check rejects the whole batch; every later failure is recorded per bot and the rest carry
    /// on.
    /// </summary>
    [HttpPost("batch-launch")]
    [Dalnono.Host.Filters.RequireCurrentDeviceBound]
    public async Task<IActionResult> BatchLaunch([FromBody] BatchBotLaunchRequest request, CancellationToken cancellationToken)
    {
        if (request.BotIds == null || request.BotIds.Count == 0)
        {
            return BadRequest(new { code = "empty_batch", message = "No bots specified for batch launch." });
        }

        var definitions = new List<BotDefinitionRecord>();
        // Unknown ids are skipped here but still count in the requested total returned at the end.
        foreach (var botId in request.BotIds)
        {
            var def = _definitionStore.Get(botId);
            if (def is not null)
            {
                definitions.Add(def);
            }
        }

        if (definitions.Count == 0)
        {
            return BadRequest(new { code = "no_valid_bots", message = "None of the specified bots were found." });
        }

        // Validate execution safety for every live bot before any preflight runs.
        foreach (var def in definitions)
        {
            // One confirmation text and language code from the request are checked against every
            // live bot; the first live bot that fails rejects the entire batch before any probe
            // runs.
            if (!string.Equals(def.ExecutionMode, "paper", StringComparison.OrdinalIgnoreCase))
            {
                var safetyError = ValidateExecutionSafety(
                    def.ExecutionMode,
                    def.MarketType,
                    request.ConfirmationText,
                    request.LanguageCode);
                
                if (safetyError is not null)
                {
                    return BadRequest(new
                    {
                        code = safetyError.Code,
                        message = safetyError.Message,
                        botId = def.BotId,
                        executionMode = def.ExecutionMode
                    });
                }
            }
        }

        // One connectivity call covers the whole batch; its results are matched back to the bots
        // below by cache key.
        var bots = definitions.Select(ToBotLaunchRequest).ToList();
        var preflight = await _connectivityChecker.CheckAsync(bots, forceRefresh: true, cancellationToken);

        // Exchange connectivity preflight for the whole batch, slotted back per bot.
        var failedByBot = new Dictionary<string, List<ConnectivityCheckResult>>();
        // A bot's failures are the results whose cache key is among the keys derived for that bot,
        // so every bot that shares an endpoint sees that endpoint's failure.
        foreach (var def in definitions)
        {
            // Per-bot subset — only the bot's exact (exchange, channelType, endpointUrl) failures count.
            var botKeys = DeriveKeysForBot(ToBotLaunchRequest(def)).Select(k => k.ToCacheKey()).ToHashSet();
            var failedForBot = preflight
                .Where(r => !r.IsPassed && botKeys.Contains(r.Key.ToCacheKey()))
                .ToList();
            if (failedForBot.Count > 0)
            {
                failedByBot[def.BotId] = failedForBot;
            }
        }

        // launched also counts bots that were already running; preflightFailed counts only bots
        // stopped by a blocking connectivity failure, and failed counts every other refusal.
        var results = new List<BatchBotLaunchItemResult>();
        var launched = 0;
        var failed = 0;
        var preflightFailed = 0;

        foreach (var def in definitions)
        {
            if (failedByBot.TryGetValue(def.BotId, out var botFails))
            {
                var isReal = !string.Equals(def.ExecutionMode, "paper", StringComparison.OrdinalIgnoreCase);
                // Unlike the single launch, any result that did not pass counts here, each is
                // filtered for blocking, and the item reports all of the bot's failures as
                // ConnectivityFailures, blocking or not.
                var blocking = botFails.Where(f => ShouldBlockLaunch(f.Key.ChannelType, isReal)).ToList();
                if (blocking.Count > 0)
                {
                    var first = blocking[0];
                    results.Add(new BatchBotLaunchItemResult(
                        def.BotId,
                        Launched: false,
                        Code: MapFailedStageToErrorCode(first.FailedStage),
                        Message: first.LocalizedMessageZh ?? first.Message,
                        ConnectivityFailures: botFails));
                    preflightFailed++;
                    continue;
                }
            }

            // Each bot runs in its own try, so one bot's exception cannot stop the others.
            try
            {
                // Money resolution comes first, since its result feeds both the item checks and
                // the freeze.
                var moneyResolution = Dalnono.LiveTrading.Money.RobotMoneyResolver.Resolve(def.ToLiveDefinition());
                if (!moneyResolution.IsExecutable || moneyResolution.Config is null)
                {
                    // Never launch a bot the launcher cannot execute; the
                    // per-item result carries the precise typed reason.
                    results.Add(new BatchBotLaunchItemResult(
                        def.BotId,
                        Launched: false,
                        Code: moneyResolution.RequireErrorCode(),
                        Message: moneyResolution.Error ?? moneyResolution.RequireErrorCode(),
                        ConnectivityFailures: null));
                    failed++;
                    continue;
                }

                // Runs the remaining single-launch checks for this bot and returns the first
                // failure as an item result instead of an HTTP error.
                var launchError = await ValidateBatchLaunchItemAsync(def, moneyResolution, cancellationToken);
                if (launchError is not null)
                {
                    results.Add(new BatchBotLaunchItemResult(def.BotId, false, launchError.Code, launchError.Message, null));
                    failed++;
                    continue;
                }

                // Frozen and persisted before registration, as in the single launch.
                var runtimeDef = await FreezeMoneyForStartAsync(def, moneyResolution);

                await _runtimeBotManager.RegisterAsync(runtimeDef.ToLiveDefinition(), cancellationToken);
                results.Add(new BatchBotLaunchItemResult(def.BotId, true, null, null, null));
                launched++;
            }
            catch (BotAlreadyRegisteredException)
            {
                // Counted as launched, with a code so the client can tell it from a fresh start.
                results.Add(new BatchBotLaunchItemResult(def.BotId, true, "bot-already-running", "Bot is already running.", null));
                launched++;
            }
            catch (Dalnono.LiveTrading.Money.RobotMoneyManagementException exception)
            {
                results.Add(new BatchBotLaunchItemResult(def.BotId, false, exception.Code, exception.Message, null));
                failed++;
            }
            catch (InvalidOperationException exception)
            {
                // Unlike the single launch, an unmapped InvalidOperationException is caught here
                // and reported as launch_failed with its raw message.
                var mappedError = MapLaunchValidationError(exception);
                results.Add(new BatchBotLaunchItemResult(
                    def.BotId,
                    false,
                    mappedError?.Code ?? "launch_failed",
                    mappedError?.Message ?? exception.Message,
                    null));
                failed++;
            }
            catch (StrategyExecutionCompatibilityException exception)
            {
                results.Add(new BatchBotLaunchItemResult(
                    def.BotId,
                    Launched: false,
                    Code: "strategy_execution_incompatible",
                    Message: exception.Message,
                    ConnectivityFailures: null));
                failed++;
            }
            catch (Exception exception)
            {
                // Any other exception is reported for this bot as launch_failed so the rest of the
                // batch still runs.
                results.Add(new BatchBotLaunchItemResult(def.BotId, false, "launch_failed", exception.Message, null));
                failed++;
            }
        }

        // The requested total is the raw BotIds count, so ids that were not found make it larger
        // than launched plus failed plus preflightFailed.
        return Ok(new BatchBotLaunchResponse(request.BotIds.Count, launched, failed, preflightFailed, results));
    }

    /// <summary>
    /// The feature-gate, symbol-quota, credential, execution-binding, quantity-unit and running-bot
    /// quota checks that a single launch makes, for one bot of a batch; the first failure is returned.
    /// </summary>
    private async Task<SafetyValidationError?> ValidateBatchLaunchItemAsync(
        BotDefinitionRecord definition,
        Dalnono.LiveTrading.Money.RobotMoneyResolution moneyResolution,
        CancellationToken cancellationToken)
    {
        // The property pattern tests Allowed and binds the result at once; the feature service is
        // only called when the definition needs that feature.
        if (FeatureAccessHelpers.IsAdvancedStrategyRequest(definition.StrategyTemplateId, definition.StrategyConfig)
            && await _featureAccessService.CheckAsync(FeatureGate.AdvancedStrategies, cancellationToken) is { Allowed: false } advancedCheck)
        {
            return new SafetyValidationError(advancedCheck.Code, advancedCheck.Message);
        }

        if (LiveStrategySymbolNormalizer.Normalize(definition.Symbol, definition.Symbols).Count > 1
            && await _featureAccessService.CheckAsync(FeatureGate.MultiSymbolBot, cancellationToken) is { Allowed: false } multiSymbolCheck)
        {
            return new SafetyValidationError(multiSymbolCheck.Code, multiSymbolCheck.Message);
        }

        // ValidateBotSymbolQuotaAsync answers with an ObjectResult holding an anonymous body; its
        // code and message are read back through ToSafetyValidationError.
        if (await ValidateBotSymbolQuotaAsync(definition.Symbol, definition.Symbols, cancellationToken) is ObjectResult { Value: { } symbolQuotaBody })
        {
            return ToSafetyValidationError(symbolQuotaBody);
        }

        var isLive = !string.Equals(definition.ExecutionMode, "paper", StringComparison.OrdinalIgnoreCase);
        // The ?? chain keeps the single-launch order: credential binding, then trade permission
        // for live modes only, then exchange binding; the first non-null error wins.
        var bindingError = ValidateCredentialBinding(definition)
            ?? (isLive ? ValidateCredentialTradeCapability(_credentialStore.GetSummary(definition.CredentialId), definition.MarketType) : null)
            ?? ValidateExecutionBinding(definition.Exchange, definition.ExecutionMode, definition.MarketType);
        if (bindingError is not null)
        {
            return bindingError;
        }

        // Same launch-time quantity rules as the single launch, so migration-flagged bots pass
        // only when the money-management service sizes orders.
        if (ValidateQuantityUnitForLaunch(definition, moneyResolution.UsesMoneyManagementService) is { } quantityBody)
        {
            return ToSafetyValidationError(quantityBody);
        }

        var quotaValidation = await _quotaValidator.ValidateAsync(
            definition.BotId,
            definition.Exchange,
            definition.ExecutionMode,
            cancellationToken);
        // A refused quota result is expected to carry a code and message; the ! operators only
        // silence the compiler.
        return quotaValidation.Allowed
            ? null
            : new SafetyValidationError(quotaValidation.ErrorCode!, quotaValidation.ErrorMessage!);
    }

    /// <summary>Reads the code and message of an error body that a single launch answers with.</summary>
    private static SafetyValidationError ToSafetyValidationError(object body)
    {
        // The body is serialized with default options, which keep member names as written, so the
        // lowercase code and message can be read; a body missing either throws
        // KeyNotFoundException.
        var json = System.Text.Json.JsonSerializer.SerializeToElement(body);
        return new SafetyValidationError(json.GetProperty("code").GetString()!, json.GetProperty("message").GetString()!);
    }

    /// <summary>
    /// Batch preflight for a multi-select launch UI. Performs no RegisterAsync — purely
    /// informational pass/fail per distinct (exchange, channelType, endpointUrl) across the
    /// supplied botIds, with the failures grouped per bot.
    /// </summary>
    [HttpPost("batch-connectivity-check")]
    public async Task<IActionResult> BatchConnectivityCheck([FromBody] BatchConnectivityPreflightRequest request, CancellationToken cancellationToken)
    {
        // An empty request is not an error here: it answers 200 with no results, unlike
        // BatchLaunch.
        if (request.BotIds == null || request.BotIds.Count == 0)
        {
            return Ok(new BatchConnectivityPreflightResponse(Array.Empty<ConnectivityCheckResult>(), new Dictionary<string, IReadOnlyList<ConnectivityCheckResult>>()));
        }

        // Ids without a stored definition are dropped before probing.
        var bots = request.BotIds
            .Select(id => _definitionStore.Get(id))
            .Where(d => d is not null)
            .Select(d => ToBotLaunchRequest(d!))
            .ToList();

        // Whether cached results may be reused is left to the caller's ForceRefresh flag.
        var preflight = await _connectivityChecker.CheckAsync(bots, request.ForceRefresh, cancellationToken);

        // Slot failed results back by stable cache key per bot.
        var failedByBot = new Dictionary<string, List<ConnectivityCheckResult>>();
        // Iterates the requested ids, so a repeated id overwrites the same entry and each key
        // keeps the id exactly as the client sent it.
        foreach (var botId in request.BotIds)
        {
            var def = _definitionStore.Get(botId);
            if (def is null)
            {
                continue;
            }

            // Same per-bot matching as BatchLaunch: any result that did not pass and whose key
            // belongs to this bot.
            var botKeys = DeriveKeysForBot(ToBotLaunchRequest(def)).Select(k => k.ToCacheKey()).ToHashSet();
            var failedInThisBot = preflight
                .Where(r => !r.IsPassed && botKeys.Contains(r.Key.ToCacheKey()))
                .ToList();
            if (failedInThisBot.Count > 0)
            {
                failedByBot[botId] = failedInThisBot;
            }
        }

        return Ok(new BatchConnectivityPreflightResponse(
            preflight,
            failedByBot.ToDictionary(kvp => kvp.Key, kvp => (IReadOnlyList<ConnectivityCheckResult>)kvp.Value)));
    }

    /// <summary>
    /// Only the id, exchange, market type, mode, credential id and the Symbols list come from the
    /// definition; Symbol on its own is not passed.
    /// </summary>
    private static BotLaunchRequest ToBotLaunchRequest(BotDefinitionRecord def)
    {
        return new BotLaunchRequest(
            def.BotId,
            def.Exchange,
            def.MarketType,
            def.ExecutionMode,
            def.CredentialId,
            null,
            true,
            def.Symbols,
            null);
    }

    /// <summary>
    /// Per-bot key derivation. Delegates to <see cref="ExchangeConnectivityChecker.DeriveKeysForBot"/>
    /// so the per-bot failure subset matches the exact keys that preflight evaluated.
    /// </summary>
    private static IEnumerable<ConnectivityCheckKey> DeriveKeysForBot(BotLaunchRequest bot)
    {
        return ExchangeConnectivityChecker.DeriveKeysForBot(bot);
    }

    /// <summary>
    /// Public market channel failures always block, since every bot needs candles. Private
    /// (account and trading) channel failures block only a real-money launch.
    /// </summary>
    private static bool ShouldBlockLaunch(ConnectivityChannelType channelType, bool isReal) => channelType switch
    {
        ConnectivityChannelType.publicRest or ConnectivityChannelType.publicMarketWs => true,
        ConnectivityChannelType.privateUserWs or ConnectivityChannelType.tradingRest => isReal,
        _ => true
    };

    /// <summary>
    /// Maps a connectivity failure stage to a stable user-facing error code. Pattern-matching
    /// on the message body would couple the UI to message tuning; this indirection keeps the
    /// UI string contract owned by Host.
    /// </summary>
    private static string MapFailedStageToErrorCode(ConnectivityFailedStage? stage) => stage switch
    {
        ConnectivityFailedStage.dns => "exchange_dns_failed",
        ConnectivityFailedStage.tcp => "exchange_network_timeout",
        ConnectivityFailedStage.tls => "exchange_tls_failed",
        ConnectivityFailedStage.http => "exchange_public_rest_unreachable",
        ConnectivityFailedStage.wsHandshake => "exchange_ws_handshake_failed",
        ConnectivityFailedStage.wsSubscribe => "exchange_ws_subscribe_failed",
        ConnectivityFailedStage.auth => "exchange_private_ws_auth_failed",
        ConnectivityFailedStage.receiveFirstMessage => "exchange_receive_first_message_timeout",
        ConnectivityFailedStage.timeout => "exchange_network_timeout",
        _ => "exchange_connectivity_failed"
    };

    /// <summary>
    /// Read-only launch check for one bot. After the feature and device gates it answers 200 with
    /// every finding as a pass, warn or block issue, instead of stopping at the first block.
    /// </summary>
    [HttpGet("{botId}/preflight")]
    public async Task<IActionResult> GetPreflight(string botId, [FromQuery] string? languageCode, CancellationToken cancellationToken)
    {
        var definition = _definitionStore.Get(botId);
        if (definition is null)
        {
            return NotFound();
        }

        // Same gates as Launch, except that the plan symbol limit is reported as an issue further
        // down rather than as a 403.
        var requiresDevice = false;
        if (FeatureAccessHelpers.IsAdvancedStrategyRequest(definition.StrategyTemplateId, definition.StrategyConfig))
        {
            var featureCheck = await _featureAccessService.CheckAsync(FeatureGate.AdvancedStrategies, cancellationToken);
            if (!featureCheck.Allowed)
            {
                return StatusCode(403, new
                {
                    code = featureCheck.Code,
                    message = featureCheck.Message
                });
            }
            requiresDevice = true;
        }

        if (LiveStrategySymbolNormalizer.Normalize(definition.Symbol, definition.Symbols).Count > 1)
        {
            var featureCheck = await _featureAccessService.CheckAsync(FeatureGate.MultiSymbolBot, cancellationToken);
            if (!featureCheck.Allowed)
            {
                return StatusCode(403, new
                {
                    code = featureCheck.Code,
                    message = featureCheck.Message
                });
            }
            requiresDevice = true;
        }

        if (!string.Equals(definition.ExecutionMode, "paper", StringComparison.OrdinalIgnoreCase))
        {
            requiresDevice = true;
        }

        if (requiresDevice)
        {
            var deviceRejection = await EnsureCurrentDeviceBoundAsync(cancellationToken);
            if (deviceRejection is not null)
            {
                return deviceRejection;
            }
        }

        var issues = new List<PreflightIssue>();
        // A missing language code falls back to en when the expected confirmation text is
        // resolved.
        var preflightLanguage = string.IsNullOrWhiteSpace(languageCode) ? "en" : languageCode!;

        // ── Credentials / execution binding ──────────────────────────────────────
        var credentialError = ValidateCredentialBinding(definition);
        // Binding problems become block issues that send the user to the bot editor.
        if (credentialError is not null)
        {
            issues.Add(new PreflightIssue(credentialError.Code, "block", TitleFor(credentialError.Code), credentialError.Message, HintFor(credentialError.Code), "bot/edit"));
        }

        // Loaded only for live modes, so a paper bot reports no credential details and skips the
        // credential warning further down.
        ExchangeCredentialSummary? credential = null;
        if (!string.Equals(definition.ExecutionMode, "paper", StringComparison.OrdinalIgnoreCase))
        {
            credential = _credentialStore.GetSummary(definition.CredentialId);
            var tradeCapabilityError = ValidateCredentialTradeCapability(credential, definition.MarketType);
            if (tradeCapabilityError is not null)
            {
                var hintRoute = tradeCapabilityError.Code == "credential_trade_permission_unknown"
                    ? "settings/credentials"
                    : "settings/credentials";
                issues.Add(new PreflightIssue(
                    tradeCapabilityError.Code,
                    "block",
                    TitleFor(tradeCapabilityError.Code),
                    tradeCapabilityError.Message,
                    HintFor(tradeCapabilityError.Code),
                    hintRoute));
            }
        }

        var bindingError = ValidateExecutionBinding(definition.Exchange, definition.ExecutionMode, definition.MarketType);
        if (bindingError is not null)
        {
            issues.Add(new PreflightIssue(bindingError.Code, "block", TitleFor(bindingError.Code), bindingError.Message, HintFor(bindingError.Code), "bot/edit"));
        }

        // ── Live trading safety ──────────────────────────────────────────────────
        var safety = _safetySettingsStore.Get();
        var paperMode = string.Equals(definition.ExecutionMode, "paper", StringComparison.OrdinalIgnoreCase);
        if (!paperMode)
        {
            // Each live bot gets a pass or block issue for real trading, and a derivative bot also
            // one for derivatives; paper bots get neither.
            if (!safety.AllowRealTrading)
            {
                issues.Add(new PreflightIssue(
                    "real_trading_disabled",
                    "block",
                    "Real trading is disabled",
                    "Live trading is currently disabled in the server's safety settings. Open Settings → Live trading safety to enable it.",
                    "Settings → Live trading safety",
                    "settings/safety"));
            }
            else
            {
                issues.Add(new PreflightIssue(
                    "real_trading_enabled",
                    "pass",
                    "Real trading is enabled",
                    "Live trading is currently allowed in the server's safety settings.",
                    null,
                    null));
            }

            if (IsDerivativeMarketType(definition.MarketType) && !safety.AllowDerivativeTrading)
            {
                issues.Add(new PreflightIssue(
                    "derivative_trading_disabled",
                    "block",
                    "Derivative trading is disabled",
                    $"Derivative trading is disabled in safety settings, but this bot uses marketType '{definition.MarketType}' (swap/UM/CM). Enable 'Allow derivatives trading' in Settings.",
                    "Settings → Live trading safety → Allow derivatives trading",
                    "settings/safety"));
            }
            else if (IsDerivativeMarketType(definition.MarketType) && safety.AllowDerivativeTrading)
            {
                issues.Add(new PreflightIssue(
                    "derivative_trading_enabled",
                    "pass",
                    "Derivative trading is enabled",
                    "Derivative trading is allowed in the server's safety settings.",
                    null,
                    null));
            }
        }

        // ── Multi-symbol quota ───────────────────────────────────────────────────
        var normalizedSymbols = LiveStrategySymbolNormalizer.Normalize(definition.Symbol, definition.Symbols);
        var requestedSymbolCount = normalizedSymbols.Count;
        if (requestedSymbolCount > 1)
        {
            var featureCheck = await _featureAccessService.CheckAsync(FeatureGate.MultiSymbolBot, cancellationToken);
            // Math.Max keeps the limit at least 1. Example: 3 symbols against a limit of 2 gives
            // bot_symbol_quota_exceeded when the feature is granted; with a limit of 1 the code is
            // membership_required_multi_symbol_bot.
            var authorizedSymbolLimit = Math.Max(1, FeatureAccessHelpers.ResolveMaxBotSymbolsPerBot(featureCheck.Authorization.Membership));
            if (requestedSymbolCount > authorizedSymbolLimit)
            {
                var code = featureCheck.Allowed && authorizedSymbolLimit > 1
                    ? "bot_symbol_quota_exceeded"
                    : "membership_required_multi_symbol_bot";
                issues.Add(new PreflightIssue(
                    code,
                    "block",
                    "Multi-symbol quota exceeded",
                    $"This bot trades {requestedSymbolCount} symbols; your plan supports up to {authorizedSymbolLimit} per bot.",
                    "Upgrade plan or reduce symbol count",
                    "settings/membership"));
            }
        }

        // ── Quota (running bots / exchanges) ────────────────────────────────────
        LiveBotQuotaValidationResult? quotaResult = null;
        // The running-bot quota is only checked for live modes; for paper bots quotaResult stays
        // null and the response reports maxima of 0.
        if (!paperMode)
        {
            var quota = await _quotaValidator.ValidateAsync(definition.BotId, definition.Exchange, definition.ExecutionMode, cancellationToken);
            quotaResult = quota;
            if (!quota.Allowed)
            {
                // Maps the failure kind to a code TitleFor knows; other kinds get
                // live_quota_exceeded, which TitleFor returns unchanged as the title.
                var code = quota.FailureKind switch
                {
                    LiveBotQuotaFailureKind.MaxRunningBots => "bot_quota_exceeded",
                    LiveBotQuotaFailureKind.MaxRunningExchanges => "exchange_quota_exceeded",
                    _ => "live_quota_exceeded"
                };
                issues.Add(new PreflightIssue(code, "block", TitleFor(code), quota.ErrorMessage, "Upgrade plan or stop a running bot", "settings/membership"));
            }
        }

        // ── Risk / position protection (warn-level) ─────────────────────────────
        var protection = definition.PositionProtection;
        // A missing capital config reads as empty, so every capital lookup below takes its
        // default.
        var capitalConfig = definition.CapitalConfig ?? new Dictionary<string, object>();
        // Derivative status gates the leverage and reduce-only findings below; spot bots get
        // neither.
        var isDerivative = IsDerivativeMarketType(definition.MarketType);

        // A null PositionProtection fails each of these patterns and so produces the disabled
        // warnings.
        if (protection is { EnableStopLoss: true })
        {
            issues.Add(new PreflightIssue(
                "stop_loss_enabled",
                "pass",
                "Stop loss enabled",
                $"Stop loss is set to {protection.StopLossPercent:0.##}%.",
                null,
                null));
        }
        else
        {
            issues.Add(new PreflightIssue(
                "stop_loss_disabled",
                "warn",
                "Stop loss is disabled",
                "This bot has no stop loss. Open positions can lose more than the entry value on adverse moves.",
                "Bot editor → Position protection → Stop loss",
                "bot/edit"));
        }

        if (protection is { EnableTakeProfit: true })
        {
            issues.Add(new PreflightIssue(
                "take_profit_enabled",
                "pass",
                "Take profit enabled",
                $"Take profit is set to {protection.TakeProfitPercent:0.##}%.",
                null,
                null));
        }
        else
        {
            issues.Add(new PreflightIssue(
                "take_profit_disabled",
                "warn",
                "Take profit is disabled",
                "This bot has no take profit. Open positions will not auto-close at a target price.",
                "Bot editor → Position protection → Take profit",
                "bot/edit"));
        }

        if (protection is { EnableTrailingTakeProfit: true })
        {
            issues.Add(new PreflightIssue(
                "trailing_take_profit_enabled",
                "pass",
                "Trailing take profit enabled",
                "A trailing take profit is configured.",
                null,
                null));
        }
        else
        {
            issues.Add(new PreflightIssue(
                "trailing_take_profit_disabled",
                "warn",
                "Trailing take profit is disabled",
                "Consider enabling a trailing take profit to lock in profits as the position moves in your favor.",
                "Bot editor → Position protection → Trailing take profit",
                "bot/edit"));
        }

        // A disabled time stop adds no issue at all, unlike the other protections.
        if (protection is { EnableTimeStop: true })
        {
            issues.Add(new PreflightIssue(
                "time_stop_enabled",
                "pass",
                "Time stop enabled",
                $"Positions auto-close after {protection.TimeStopMinutes} minutes.",
                null,
                null));
        }

        // 0 means neither leverage key held a readable number; only derivative bots get a leverage
        // finding.
        var effectiveLeverage = ResolveContractLeverage(capitalConfig);
        if (isDerivative && effectiveLeverage <= 0)
        {
            issues.Add(new PreflightIssue(
                "leverage_not_configured",
                "warn",
                "Leverage is not set",
                "This derivative bot has no explicit leverage (contractLeverage / umLeverage missing). The exchange default will be used. Consider setting an explicit leverage to match your risk plan.",
                "Bot editor → Capital → contractLeverage",
                "bot/edit"));
        }
        else if (isDerivative && effectiveLeverage > 0)
        {
            issues.Add(new PreflightIssue(
                "leverage_configured",
                "pass",
                "Leverage configured",
                $"Leverage is set to {effectiveLeverage}x on this derivative bot.",
                null,
                null));
        }

        // Spot bots are never warned about reduce-only.
        var reduceOnly = ResolveReduceOnly(capitalConfig);
        if (isDerivative && !reduceOnly)
        {
            issues.Add(new PreflightIssue(
                "reduce_only_disabled",
                "warn",
                "Reduce-only is off",
                "This derivative bot does not restrict orders to position-closing only. Turning reduceOnly on is recommended to avoid accidental position reversals.",
                "Bot editor → Capital → reduceOnly",
                "bot/edit"));
        }

        // Built from the capital config with the order quantity, the same way
        // BuildPreflightResponse reads it.
        var moneyConfig = MoneyManagementConfig.FromCapitalConfig(capitalConfig, definition.OrderQuantity);
        // A ratio of zero or less is treated as no cap.
        if (moneyConfig.MaxPositionRatio <= 0m)
        {
            issues.Add(new PreflightIssue(
                "max_position_ratio_unset",
                "warn",
                "Max position ratio is not set",
                "Money management has no MaxPositionRatio, so order sizes are not capped against equity. Set a conservative cap (e.g. 30%).",
                "Bot editor → Capital → moneyManagement.MaxPositionRatio",
                "bot/edit"));
        }

        // Legacy bots (saved before the explicit capitalMode/orderSizingValue fields
        // existed) must be re-saved through the editor. Fail closed — never guess the unit.
        AppendQuantityUnitPreflightIssues(definition, issues);

        // Warn when the risk kill switch is explicitly turned off in capitalConfig;
        // a missing key defaults to on.
        if (!ResolveRiskKillSwitch(capitalConfig))
        {
            issues.Add(new PreflightIssue(
                "risk_kill_switch_disabled",
                "warn",
                "Risk kill switch is disabled",
                "The risk kill switch (auto-stop on max daily loss / max drawdown) is off. A spike could exceed your risk plan before you notice.",
                "Bot editor → Capital → enabledRiskKillSwitch",
                "bot/edit"));
        }

        // ── Settings / safety warning hints ──────────────────────────────────────
        if (credential is not null && !string.IsNullOrEmpty(credential.LastValidationError))
        {
            // The credential's last validation error is shown as a warning, not a block.
            issues.Add(new PreflightIssue(
                "credential_last_validation_error",
                "warn",
                "Credential has a previous validation error",
                credential.LastValidationError,
                "Settings → API credentials → test connection",
                "settings/credentials"));
        }

        // A missing risk profile is only a warning; nothing here blocks launch on it.
        if (definition.RiskProfile is null)
        {
            issues.Add(new PreflightIssue(
                "risk_profile_unset",
                "warn",
                "Risk profile is not set",
                "No RiskProfile is configured on this bot. Consider setting MaxDailyLossPercent and MaxDrawdownPercent to enforce a risk envelope.",
                "Bot editor → Risk profile",
                "bot/edit"));
        }

        // The summary fields of the response are computed again from the definition, apart from
        // the issues list.
        var response = BuildPreflightResponse(
            definition,
            credential,
            safety,
            preflightLanguage,
            issues,
            requestedSymbolCount,
            quotaResult);
        return Ok(response);
    }

    /// <summary>
    /// Returns null when the bot has at most one symbol or the count fits the plan limit, otherwise
    /// a 403 result. The feature service is not called for single-symbol bots.
    /// </summary>
    private async Task<IActionResult?> ValidateBotSymbolQuotaAsync(
        string? symbol,
        IReadOnlyList<string>? symbols,
        CancellationToken cancellationToken)
    {
        var normalizedSymbols = LiveStrategySymbolNormalizer.Normalize(symbol, symbols);
        if (normalizedSymbols.Count <= 1)
        {
            return null;
        }

        var featureCheck = await _featureAccessService.CheckAsync(FeatureGate.MultiSymbolBot, cancellationToken);
        // A plan limit below 1 is raised to 1, so a single-symbol bot never fails here.
        var authorizedSymbolLimit = Math.Max(1, FeatureAccessHelpers.ResolveMaxBotSymbolsPerBot(featureCheck.Authorization.Membership));
        if (normalizedSymbols.Count <= authorizedSymbolLimit)
        {
            return null;
        }

        // The code tells a plan that allows several symbols but fewer than requested apart from
        // one without multi-symbol bots. Example: a limit of 1 gives
        // membership_required_multi_symbol_bot even when the feature check passed.
        var code = featureCheck.Allowed && authorizedSymbolLimit > 1
            ? "bot_symbol_quota_exceeded"
            : "membership_required_multi_symbol_bot";
        var message = authorizedSymbolLimit <= 1
            ? "Current plan supports one symbol per bot. Upgrade to configure multiple symbols."
            : $"Current plan allows up to {authorizedSymbolLimit} symbols per bot.";

        // The body names the limit and the requested count; BatchLaunch reads only its code and
        // message.
        return StatusCode(403, new
        {
            code,
            message,
            maxAllowed = authorizedSymbolLimit,
            requested = normalizedSymbols.Count
        });
    }

    /// <summary>
    /// Flattens a refused quota result into the 403 body; the failure kind is sent as its enum
    /// name.
    /// </summary>
    private static object ToQuotaErrorResponse(LiveBotQuotaValidationResult result)
    {
        return new
        {
            code = result.ErrorCode,
            message = result.ErrorMessage,
            currentBotCount = result.CurrentBotCount,
            maxBotCount = result.MaxBotCount,
            currentExchanges = result.CurrentExchanges,
            maxExchanges = result.MaxExchanges,
            planTier = result.PlanTier,
            planName = result.PlanName,
            isMember = result.IsMember,
            failureKind = result.FailureKind.ToString()
        };
    }

    /// <summary>
    /// True when an edit would change what a registered bot trades on. Exchange and market type are
    /// compared case-insensitively without alias mapping, so um against usdmfutures counts as a
    /// change.
    /// </summary>
    internal static bool IsRuntimeCriticalMutation(BotDefinitionRecord existing, UpsertBotDefinitionRequest request)
    {
        if (!string.Equals(existing.Exchange, request.Exchange, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.Equals(existing.MarketType, request.MarketType, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Modes are trimmed and blank counts as paper, so null against paper is not a change.
        var existingMode = string.IsNullOrWhiteSpace(existing.ExecutionMode) ? "paper" : existing.ExecutionMode.Trim();
        var requestedMode = string.IsNullOrWhiteSpace(request.ExecutionMode) ? "paper" : request.ExecutionMode.Trim();
        if (!string.Equals(existingMode, requestedMode, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return HasSymbolSetChanged(existing, request);
    }

    /// <summary>
    /// Compares the two symbol sets ignoring order and case. Example: BTCUSDT with [ETHUSDT]
    /// against [ethusdt, btcusdt] is unchanged.
    /// </summary>
    private static bool HasSymbolSetChanged(BotDefinitionRecord existing, UpsertBotDefinitionRequest request)
    {
        var existingSet = NormalizeSymbolList(existing.Symbol, existing.Symbols);
        var requestedSet = NormalizeSymbolList(request.Symbol, request.Symbols);
        // Both lists are free of case-insensitive duplicates, so equal counts plus every requested
        // symbol being present means the sets are equal.
        if (existingSet.Count != requestedSet.Count)
        {
            return true;
        }

        var existingLookup = new HashSet<string>(existingSet, StringComparer.OrdinalIgnoreCase);
        foreach (var symbol in requestedSet)
        {
            if (!existingLookup.Contains(symbol))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Merges Symbol and Symbols into a trimmed list without case-insensitive duplicates, Symbol
    /// first. Example: BTCUSDT with [" btcusdt ", "", "ETHUSDT"] gives [BTCUSDT, ETHUSDT].
    /// </summary>
    private static List<string> NormalizeSymbolList(string? symbol, IReadOnlyList<string>? symbols)
    {
        var normalized = new List<string>();
        if (!string.IsNullOrWhiteSpace(symbol))
        {
            normalized.Add(symbol.Trim());
        }

        if (symbols is not null)
        {
            foreach (var item in symbols)
            {
                if (string.IsNullOrWhiteSpace(item))
                {
                    continue;
                }

                var trimmed = item.Trim();
                if (!normalized.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                {
                    normalized.Add(trimmed);
                }
            }
        }

        return normalized;
    }

    /// <summary>
    /// Resolves the money config and reads the credential summary each time it shapes a definition;
    /// GetAll, Get, Create and Update all answer with this shape.
    /// </summary>
    private object ToResponse(BotDefinitionRecord definition, object? runtimeSnapshot)
    {
        var resolvedDefinition = definition.ToLiveDefinition();
        // The resolution is only previewed here; nothing is frozen or stored.
        var moneyResolution = Dalnono.LiveTrading.Money.RobotMoneyResolver.Resolve(resolvedDefinition);
        return new
        {
            definition.BotId,
            definition.Name,
            definition.Notes,
            definition.Tags,
            definition.Exchange,
            definition.MarketType,
            definition.Symbol,
            definition.Symbols,
            definition.Timeframe,
            definition.StrategyTemplateId,
            definition.StrategyDefinitionId,
            definition.StrategyDefinition,
            definition.StrategyConfig,
            definition.StrategyAst,
            definition.RiskConfig,
            definition.RiskProfile,
            definition.PositionProtection,
            definition.TradeFilter,
            definition.CapitalConfig,
            definition.CredentialId,
            definition.CredentialLabel,
            definition.ExecutionMode,
            definition.InitialCash,
            definition.OrderQuantity,
            definition.RuntimeConfig,
            definition.CreatedAt,
            definition.UpdatedAt,
            definition.EffectiveMoneyManagement,
            definition.MoneyManagementSource,
            moneyResolution = RobotMoneyResolutionPreview.FromResolution(moneyResolution, resolvedDefinition),
            HasStoredCredential = !string.IsNullOrWhiteSpace(definition.CredentialId),
            Credential = _credentialStore.GetSummary(definition.CredentialId),
            IsRunning = runtimeSnapshot is not null,
            Snapshot = runtimeSnapshot
        };
    }

    /// <summary>
    /// True when another stored definition than <paramref name="botId"/> refers to the credential,
    /// using a case-insensitive id match.
    /// </summary>
    private bool IsCredentialSharedByOtherBot(string? credentialId, string botId)
    {
        // With a null credentialId, any other bot that also has no credential makes this true.
        return _definitionStore.GetAll()
            .Any(other =>
                !string.Equals(other.BotId, botId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(other.CredentialId, credentialId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the credential summary to attach to the bot, or null for none. Replaced bot-specific
    /// credentials are deleted here, unless another bot still uses them, so callers must not delete
    /// them again.
    /// </summary>
    private async ValueTask<ExchangeCredentialSummary?> UpsertCredentialIfNeededAsync(
        BotDefinitionRecord? existing,
        UpsertBotDefinitionRequest request,
        string resolvedBotId,
        CancellationToken cancellationToken)
    {
        // Pure paper bots never carry credentialId. Any stale credential left on
        // the bot record and used by no other bot is physically deleted so a later
        // edit back to live mode cannot silently re-bind an orphaned record.
        if (string.Equals(request.ExecutionMode, "paper", StringComparison.OrdinalIgnoreCase))
        {
            // Only an exact case-insensitive paper counts here; a null or blank mode goes on to
            // the credential paths below.
            if (!IsCredentialSharedByOtherBot(existing?.CredentialId, resolvedBotId))
            {
                await _credentialStore.DeleteAsync(existing?.CredentialId, cancellationToken);
            }

            return null;
        }

        // No credential section keeps whatever the bot already has, read fresh from the store.
        if (request.Credential is null)
        {
            return existing?.CredentialId is null ? null : _credentialStore.GetSummary(existing.CredentialId);
        }

        // An empty credential section with nothing to keep means no credential; with an existing
        // one it falls through to the reuse or store path.
        if (!request.Credential.HasAnyValue())
        {
            if (existing?.CredentialId is null)
            {
                return null;
            }
        }

        if (request.Credential.ReuseOnly)
        {
            // An explicit id in the request wins; otherwise the bot's current credential is
            // reused.
            var referencedId = string.IsNullOrWhiteSpace(request.Credential.CredentialId)
                ? existing?.CredentialId
                : request.Credential.CredentialId!.Trim();
            if (string.IsNullOrWhiteSpace(referencedId))
            {
                return null;
            }

            // Throws InvalidOperationException for an unknown id; Create and Update do not catch
            // it.
            var referencedSummary = _credentialStore.GetSummary(referencedId)
                ?? throw new InvalidOperationException($"Credential '{referencedId}' was not found.");

            // Blank request fields fall back to the existing definition, so a partial edit is
            // checked against the bot's current exchange and market type.
            var desiredExchange = string.IsNullOrWhiteSpace(request.Exchange) ? existing?.Exchange : request.Exchange.Trim();
            var desiredMarketType = string.IsNullOrWhiteSpace(request.MarketType) ? existing?.MarketType : request.MarketType.Trim();
            var desiredEnvironment = ResolveDesiredEnvironment(request.Credential, existing?.CredentialId);
            // Reject a reused credential whose exchange, market type or environment disagrees
            // with the bot; the message names the side that disagrees.
            ValidateCredentialReuseMatch(
                referencedSummary,
                desiredExchange,
                desiredMarketType,
                desiredEnvironment,
                referencedId);

            // Detach the legacy bot-bound credential: the bot has just bound itself to a
            // shared credential, so the previous instance, unless another bot uses it, can be
            // removed to avoid orphans.
            if (!string.IsNullOrWhiteSpace(existing?.CredentialId)
                && !string.Equals(existing!.CredentialId, referencedSummary.CredentialId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(existing.ExecutionMode, request.ExecutionMode, StringComparison.OrdinalIgnoreCase)
                && !IsCredentialSharedByOtherBot(existing.CredentialId, resolvedBotId))
            {
                await _credentialStore.DeleteAsync(existing.CredentialId, cancellationToken);
            }

            return referencedSummary;
        }

        // The mode falls back to the existing mode, then to paper.
        var executionMode = request.ExecutionMode ?? existing?.ExecutionMode ?? "paper";
        // The existing id is passed along with the bot id and mode; if the summary comes back with
        // another id, the old credential is handled below.
        var storeRequest = request.Credential.ToStoreRequest(resolvedBotId, executionMode, existing?.CredentialId);
        var summary = await _credentialStore.UpsertAsync(storeRequest, cancellationToken);

        // If the store issued a new id, the previous credential is removed, unless another bot
        // uses it, so it cannot be left behind.
        if (!string.IsNullOrWhiteSpace(existing?.CredentialId)
            && !string.Equals(existing!.CredentialId, summary.CredentialId, StringComparison.OrdinalIgnoreCase)
            && !IsCredentialSharedByOtherBot(existing.CredentialId, resolvedBotId))
        {
            await _credentialStore.DeleteAsync(existing.CredentialId, cancellationToken);
        }

        return summary;
    }

    /// <summary>
    /// A live mode needs a credential id that the store still knows; paper bots pass. Only an exact
    /// paper skips, so a null mode is treated as live here.
    /// </summary>
    private SafetyValidationError? ValidateCredentialBinding(BotDefinitionRecord definition)
    {
        if (string.Equals(definition.ExecutionMode, "paper", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(definition.CredentialId))
        {
            return new SafetyValidationError(
                "credential_required",
                $"Execution mode '{definition.ExecutionMode}' requires an encrypted credential before launch.");
        }

        var storeSummary = _credentialStore.GetSummary(definition.CredentialId);
        if (storeSummary is null)
        {
            return new SafetyValidationError(
                "credential_missing",
                $"Credential '{definition.CredentialId}' was not found. Reconfigure the bot credential before launch.");
        }

        return null;
    }

    /// <summary>
    /// Precedence: an explicit Environment, then Testnet, then Demo. Null leaves the environment
    /// unchecked in ValidateCredentialReuseMatch.
    /// </summary>
    private string? ResolveDesiredEnvironment(UpsertBotCredentialRequest credential, string? existingCredentialId)
    {
        if (!string.IsNullOrWhiteSpace(credential.Environment))
        {
            return credential.Environment!.Trim();
        }

        if (credential.UseBinanceTestnet == true)
        {
            return "Testnet";
        }

        if (credential.UseDemoTrading == true)
        {
            return "Demo";
        }

        // Fallback: leave the comparison to enforce against the stored credential's environment
        // only when no explicit override exists.
        return null;
    }

    /// <summary>
    /// Throws InvalidOperationException at the first mismatch, in this order: the credential's own
    /// exchange, environment and market, the bot's market, the bot's environment and market, then
    /// exchange, market capability and environment equality.
    /// </summary>
    internal static void ValidateCredentialReuseMatch(
        ExchangeCredentialSummary credential,
        string? botExchange,
        string? botMarketType,
        string? botEnvironment,
        string referencedId)
    {
        // Credentials authored before environment-aware capability validation could be labelled
        // with an unsupported exchange/environment pair (eg. Binance + Testnet + USD-M Futures).
        // Treat all three values as one contract so the mismatch cannot silently cross environments.
        var credentialSupportError = ValidateSupportedEnvMarket(
            credential.Exchange,
            credential.Environment,
            credential.MarketType);
        if (credentialSupportError is not null)
        {
            throw new InvalidOperationException(credentialSupportError);
        }

        var botMarketError = ValidateSupportedMarket(botExchange, botMarketType);
        if (botMarketError is not null)
        {
            throw new InvalidOperationException(botMarketError.Message);
        }

        var botSupportError = ValidateSupportedEnvMarket(botExchange, botEnvironment, botMarketType);
        if (botSupportError is not null)
        {
            throw new InvalidOperationException(botSupportError);
        }

        // Skipped when the bot has no exchange.
        if (!string.IsNullOrWhiteSpace(botExchange) && !string.Equals(credential.Exchange, botExchange, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Credential '{referencedId}' exchange '{credential.Exchange}' " +
                $"does not match bot exchange '{botExchange}'. " +
                "Select a credential created for the same exchange.");
        }

        if (!string.IsNullOrWhiteSpace(botMarketType)
            && !CapabilityMatches(credential, botMarketType))
        {
            var marketLabel = FormatMarketTypeForDisplay(botMarketType);
            throw new InvalidOperationException(
                $"Credential '{referencedId}' does not have '{marketLabel}' capability. " +
                "Select a credential validated for this market type.");
        }

        // Skipped when either environment is blank, so a credential with no environment matches
        // any bot environment.
        if (!string.IsNullOrWhiteSpace(botEnvironment)
            && !string.IsNullOrWhiteSpace(credential.Environment)
            && !string.Equals(credential.Environment, botEnvironment, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Credential '{referencedId}' environment '{credential.Environment}' " +
                $"does not match bot environment '{botEnvironment}'. " +
                "Select a credential created for the same environment.");
        }
    }

    // A credential matches a market type when its per-market capability reports the account
    // reachable. Credentials without a capability surface fall back to their declared market type.
    internal static bool CapabilityMatches(ExchangeCredentialSummary credential, string botMarketType)
    {
        var capabilities = credential.Capabilities;
        if (capabilities is null)
        {
            // Without capabilities, a credential with no market type matches nothing; otherwise
            // the declared market types are compared after alias mapping.
            if (string.IsNullOrWhiteSpace(credential.MarketType))
            {
                return false;
            }

            return MarketTypesMatch(credential.MarketType, botMarketType);
        }

        var normalized = NormalizeMarketType(botMarketType);
        // swap is looked up in the OKX swap capability; an unmapped market type has no capability
        // and fails.
        var capability = normalized switch
        {
            "spot" => capabilities.Spot,
            "usdmfutures" => capabilities.UsdmFutures,
            "coinmfutures" => capabilities.CoinmFutures,
            "swap" => capabilities.OkxSwap,
            _ => null
        };

        return capability?.AccountReachable == true;
    }

    /// <summary>
    /// Same lookup as CapabilityMatches but on CanTrade; without capabilities the credential-level
    /// CanTrade decides.
    /// </summary>
    internal static bool TradeCapabilityMatches(ExchangeCredentialSummary credential, string botMarketType)
    {
        var capabilities = credential.Capabilities;
        if (capabilities is null)
        {
            return credential.CanTrade;
        }

        var normalized = NormalizeMarketType(botMarketType);
        var capability = normalized switch
        {
            "spot" => capabilities.Spot,
            "usdmfutures" => capabilities.UsdmFutures,
            "coinmfutures" => capabilities.CoinmFutures,
            "swap" => capabilities.OkxSwap,
            _ => null
        };

        return capability?.CanTrade == true;
    }

    // Block when the credential is certainly missing trade permission, and block
    // when trade permission is unknown.
    internal static SafetyValidationError? ValidateCredentialTradeCapability(
        ExchangeCredentialSummary? credential,
        string? botMarketType)
    {
        // A null credential or blank market type passes; a missing credential is left to
        // ValidateCredentialBinding.
        if (credential is null || string.IsNullOrWhiteSpace(botMarketType))
        {
            return null;
        }

        // Tri-state: true passes, false means the permission is known to be absent, null means
        // unknown, and both of the latter block.
        var permission = ResolveTradePermission(credential, botMarketType);
        if (permission == true)
        {
            return null;
        }

        var marketLabel = FormatMarketTypeForDisplay(botMarketType);
        if (permission == false)
        {
            return new SafetyValidationError(
                "credential_no_trade_permission",
                $"Credential '{credential.CredentialId}' does not have Trade permission for {marketLabel}. " +
                "Enable the matching trading permission on the exchange API management page, then re-validate the credential.");
        }

        // Unknown permission: the exchange may not report whether Futures trading is
        // enabled for the API key, so the launch is blocked until it is confirmed.
        return new SafetyValidationError(
            "credential_trade_permission_unknown",
            $"Credential '{credential.CredentialId}' trade permission for {marketLabel} could not be " +
            "automatically confirmed. Please verify that Futures trading is enabled on the Binance API management page, then re-validate the credential from the Settings page.");
    }

    /// <summary>
    /// Without capabilities the answer is the credential-level CanTrade and never null. With
    /// capabilities, an unmapped market type or a capability that reports no CanTrade gives null.
    /// </summary>
    internal static bool? ResolveTradePermission(ExchangeCredentialSummary credential, string botMarketType)
    {
        var capabilities = credential.Capabilities;
        if (capabilities is null)
        {
            // No per-market capability surface; treat the credential-level CanTrade as the answer.
            return credential.CanTrade ? true : false;
        }

        var normalized = NormalizeMarketType(botMarketType);
        var capability = normalized switch
        {
            "spot" => capabilities.Spot,
            "usdmfutures" => capabilities.UsdmFutures,
            "coinmfutures" => capabilities.CoinmFutures,
            "swap" => capabilities.OkxSwap,
            _ => null
        };

        return capability?.CanTrade;
    }

    /// <summary>
    /// Returns null when the current request's device is allowed, otherwise a 403 result with
    /// device counts and the fingerprint for the client.
    /// </summary>
    private async Task<ActionResult?> EnsureCurrentDeviceBoundAsync(CancellationToken cancellationToken)
    {
        var result = await _deviceEntitlementService.ValidateCurrentDeviceAsync(HttpContext, cancellationToken);
        if (result.Allowed)
        {
            return null;
        }

        return StatusCode(StatusCodes.Status403Forbidden, new
        {
            code = result.ErrorCode,
            message = result.Message,
            maxDeviceCount = result.MaxDeviceCount,
            boundDeviceCount = result.BoundDeviceCount,
            deviceFingerprint = result.DeviceFingerprint
        });
    }

    /// <summary>
    /// Example: um is shown as USD-M Futures; an unknown market type is shown as passed.
    /// </summary>
    private static string FormatMarketTypeForDisplay(string marketType)
    {
        return NormalizeMarketType(marketType) switch
        {
            "spot" => "Spot",
            "usdmfutures" => "USD-M Futures",
            "coinmfutures" => "COIN-M Futures",
            "swap" => "Swap",
            _ => marketType
        };
    }

    private static bool MarketTypesMatch(string credentialMarketType, string botMarketType)
    {
        var normalizedCredential = NormalizeMarketType(credentialMarketType);
        var normalizedBot = NormalizeMarketType(botMarketType);
        return string.Equals(normalizedCredential, normalizedBot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps market type aliases to one lowercase canonical name; other values come back trimmed and
    /// lowercased. value must not be null, since Trim is called on it. Example: " USDTM " gives
    /// usdmfutures.
    /// </summary>
    private static string NormalizeMarketType(string value)
    {
        return value.Trim().ToLowerInvariant() switch
        {
            "um" or "usdm" or "usdmfutures" or "usdsmfutures" or "usdtm" => "usdmfutures",
            "cm" or "coinmfutures" or "coinm" => "coinmfutures",
            "swap" => "swap",
            "spot" => "spot",
            var other => other
        };
    }

    /// <summary>
    /// The market check runs first, so it applies to paper bots too. Example: exchange OKX with
    /// mode okx passes; exchange binance with mode okx gives exchange_execution_mode_mismatch; mode
    /// demo gives unsupported_execution_mode.
    /// </summary>
    internal static SafetyValidationError? ValidateExecutionBinding(string exchange, string? executionMode, string marketType)
    {
        var marketError = ValidateSupportedMarket(exchange, marketType);
        if (marketError is not null)
        {
            return marketError;
        }

        // Blank counts as paper; the mode is lowercased before the allowed-value check.
        var normalizedMode = string.IsNullOrWhiteSpace(executionMode) ? "paper" : executionMode.Trim().ToLowerInvariant();
        if (normalizedMode == "paper")
        {
            return null;
        }

        var normalizedExchange = (exchange ?? string.Empty).Trim().ToLowerInvariant();
        var isAllowedExchangeMode = normalizedMode is "binance" or "okx";
        if (!isAllowedExchangeMode)
        {
            return new SafetyValidationError(
                "unsupported_execution_mode",
                $"Unsupported executionMode '{executionMode}'. Use paper, binance, or okx.");
        }

        if (!string.Equals(normalizedExchange, normalizedMode, StringComparison.OrdinalIgnoreCase))
        {
            return new SafetyValidationError(
                "exchange_execution_mode_mismatch",
                $"exchange/executionMode mismatch: exchange '{exchange}' cannot use executionMode '{executionMode}'.");
        }

        return null;
    }

    // Rejects exchange/market combinations that cannot be traded yet.
    private static SafetyValidationError? ValidateSupportedMarket(string? exchange, string? marketType)
    {
        // Only Binance with Coin-M futures is rejected; every other combination passes.
        var normalizedExchange = (exchange ?? string.Empty).Trim().ToLowerInvariant();
        var normalizedMarketType = NormalizeMarketType(marketType ?? string.Empty);
        if (normalizedExchange == "binance" && normalizedMarketType == "coinmfutures")
        {
            return new SafetyValidationError(
                "binance_coinm_not_supported",
                "Binance Coin-M futures is not supported yet.");
        }

        return null;
    }

    /// <summary>
    /// Returns a message rather than an error object for unsupported Binance combinations; other
    /// exchanges pass. Coin-M is rejected whatever the environment, and with no environment nothing
    /// else is checked.
    /// </summary>
    internal static string? ValidateSupportedEnvMarket(string? exchange, string? environment, string? marketType)
    {
        if ((exchange ?? string.Empty).Trim().ToLowerInvariant() != "binance")
        {
            return null;
        }

        var normalizedEnvironment = (environment ?? string.Empty).Trim().ToLowerInvariant();
        var normalizedMarketType = NormalizeMarketType(marketType ?? string.Empty);
        if (normalizedMarketType == "coinmfutures")
        {
            return "Binance Coin-M futures is not supported yet.";
        }

        if (string.IsNullOrEmpty(normalizedEnvironment))
        {
            return null;
        }

        // Binance spot testnet does not enable any futures product. Allowing Testnet + usdmFutures
        // would surface an authenticated USD-M wallet that is not actually tradeable on testnet.
        if (normalizedEnvironment == "testnet" && normalizedMarketType == "usdmfutures")
        {
            return "Dalnono does not currently support USD-M Futures on the Binance Spot Testnet. Use Demo for futures simulation.";
        }

        return null;
    }

    /// <summary>
    /// Checks in order: real trading allowed, derivatives allowed for derivative markets, a phrase
    /// configured, then the phrase itself. The supplied text is trimmed and compared ordinally; the
    /// expected text is not trimmed. Example: expected "I CONFIRM", supplied " I CONFIRM " passes,
    /// "i confirm" fails.
    /// </summary>
    private SafetyValidationError? ValidateExecutionSafety(
        string? executionMode,
        string? marketType,
        string? confirmationText,
        string? languageCode)
    {
        if (string.Equals(executionMode, "paper", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var safety = _safetySettingsStore.Get();
        if (!safety.AllowRealTrading)
        {
            return new SafetyValidationError(
                "real_trading_disabled",
                $"Execution mode '{executionMode}' is blocked because real trading is disabled in server configuration.");
        }

        if (IsDerivativeMarketType(marketType) && !safety.AllowDerivativeTrading)
        {
            return new SafetyValidationError(
                "derivative_trading_disabled",
                $"Execution mode '{executionMode}' with marketType '{marketType}' is blocked because derivative trading is disabled in server configuration.");
        }

        // A blank configured phrase blocks every live launch instead of accepting any text.
        var expectedText = _safetySettingsStore.ResolveExpectedConfirmationText(languageCode);
        if (string.IsNullOrWhiteSpace(expectedText))
        {
            return new SafetyValidationError(
                "confirmation_failed",
                "Live trading confirmation phrase is not configured. Set the required phrase under Settings → Live Trading Safety before launching a live bot.");
        }

        var provided = confirmationText?.Trim() ?? string.Empty;
        if (!string.Equals(expectedText, provided, StringComparison.Ordinal))
        {
            return new SafetyValidationError(
                "confirmation_failed",
                $"Real trading confirmation failed. Submit the exact confirmation text: " + expectedText);
        }

        return null;
    }

    /// <summary>
    /// "swap" and every alias that NormalizeMarketType maps to USD-M or Coin-M futures count,
    /// case-insensitively.
    /// </summary>
    private static bool IsDerivativeMarketType(string? marketType)
    {
        if (string.IsNullOrWhiteSpace(marketType))
        {
            return false;
        }

        return NormalizeMarketType(marketType) is "swap" or "usdmfutures" or "coinmfutures";
    }

    /// <summary>
    /// Builds the preflight body; credential and quota fields stay null, false or zero when the
    /// caller did not load them, as for paper bots.
    /// </summary>
    private LiveLaunchPreflightResponse BuildPreflightResponse(
        BotDefinitionRecord definition,
        ExchangeCredentialSummary? credential,
        LiveTradingSafetySettingsRecord safety,
        string languageCode,
        IReadOnlyList<PreflightIssue> issues,
        int requestedSymbolCount,
        LiveBotQuotaValidationResult? quotaResult)
    {
        var capital = definition.CapitalConfig ?? new Dictionary<string, object>();
        var money = MoneyManagementConfig.FromCapitalConfig(capital, definition.OrderQuantity);
        var protection = definition.PositionProtection;
        // Running bots and distinct exchanges are counted from the runtime manager directly, not
        // taken from the quota result.
        var runtimeSnapshots = _runtimeBotManager.GetRunningBotSummaries().ToList();
        var distinctExchanges = runtimeSnapshots
            .Select(b => b.Exchange)
            .Where(e => !string.IsNullOrEmpty(e))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

        // CredentialAccountReachable uses the per-market capability when there is one, otherwise
        // whether the credential has an environment; Symbols falls back to a one-item list holding
        // Symbol.
        return new LiveLaunchPreflightResponse(
            BotId: definition.BotId,
            Exchange: definition.Exchange,
            MarketType: definition.MarketType,
            ExecutionMode: definition.ExecutionMode,
            Environment: credential?.Environment,
            Symbol: definition.Symbol,
            Symbols: definition.Symbols?.ToList() ?? new List<string> { definition.Symbol },
            Timeframe: definition.Timeframe,
            StrategyTemplateId: definition.StrategyTemplateId,
            CredentialId: credential?.CredentialId,
            CredentialLabel: credential?.Label,
            CredentialMaskedApiKey: credential?.MaskedApiKey,
            CredentialEnvironment: credential?.Environment,
            CredentialCanRead: credential?.CanRead ?? false,
            CredentialCanTrade: credential is null ? null : ResolveTradePermission(credential, definition.MarketType),
            CredentialAccountReachable: credential is not null && (credential.Capabilities is not null
                ? AccountReachable(credential, definition.MarketType)
                : !string.IsNullOrEmpty(credential.Environment)),
            CredentialLastValidationError: credential?.LastValidationError,
            SafetyAllowRealTrading: safety.AllowRealTrading,
            SafetyAllowDerivativeTrading: safety.AllowDerivativeTrading,
            SafetyRequireExplicitConfirmation: safety.RequireExplicitConfirmation,
            ExpectedConfirmationText: _safetySettingsStore.ResolveExpectedConfirmationText(languageCode),
            ConfirmationText: safety.ConfirmationText,
            HasStopLoss: protection?.EnableStopLoss ?? false,
            StopLossPercent: protection?.StopLossPercent,
            HasAtrStopLoss: protection?.EnableAtrStopLoss ?? false,
            AtrStopLossPeriod: protection?.AtrStopLossPeriod,
            AtrStopLossMultiplier: protection?.AtrStopLossMultiplier,
            HasStructureStopLoss: protection?.EnableStructureStopLoss ?? false,
            HasTakeProfit: protection?.EnableTakeProfit ?? false,
            TakeProfitPercent: protection?.TakeProfitPercent,
            HasTrailingTakeProfit: protection?.EnableTrailingTakeProfit ?? false,
            TrailingTakeProfitPercent: protection?.TrailingTakeProfitPercent,
            HasTimeStop: protection?.EnableTimeStop ?? false,
            TimeStopMinutes: protection?.TimeStopMinutes,
            MaxPositionRatio: money.MaxPositionRatio > 0m ? money.MaxPositionRatio : null,
            MaxSequenceNotional: money.MaxSequenceNotional > 0m ? money.MaxSequenceNotional : null,
            BaseOrderPercent: money.BaseOrderPercent,
            BaseOrderSize: money.BaseOrderSize,
            HasRiskKillSwitch: ResolveRiskKillSwitch(capital),
            MoneyManagementMode: money.Mode.ToString(),
            BaseSizingMode: money.BaseSizingMode.ToString(),
            Multiplier: money.Multiplier,
            MaxSteps: money.Mode != PositionSizingMode.Fixed ? money.MaxSteps : null,
            ContinueAtMaxStep: money.Mode != PositionSizingMode.Fixed ? money.ContinueAtMaxStep : null,
            MaxTotalPositionRatio: money.MaxTotalPositionRatio > 0m ? money.MaxTotalPositionRatio : null,
            AfterMaxStepAction: money.Mode == PositionSizingMode.Fixed ? null : money.AfterMaxStepAction.ToString(),
            AfterMaxStepCooldownMinutes: money.Mode == PositionSizingMode.Fixed
                ? null
                : money.AfterMaxStepAction == AfterMaxStepAction.Cooldown ? money.AfterMaxStepCooldownMinutes : null,
            CapitalMode: definition.CapitalModeName,
            OrderSizingValue: definition.OrderSizingValue,
            NeedsQuantityUnitMigration: definition.NeedsQuantityUnitMigration,
            ExpectedNotionalUsdt: OrderSizingUnit.EstimateExpectedNotional(
                definition.ResolveCapitalMode(),
                definition.OrderSizingValue ?? 0m,
                definition.InitialCash,
                0m,
                null),
            PositionNotionalCeilingUsdt: OrderSizingUnit.ComputeNotionalCeiling(
                definition.InitialCash,
                0m,
                umLeverage: ResolveContractLeverage(capital),
                isDerivative: IsDerivativeMarketType(definition.MarketType)),
            ContractLeverage: ResolveContractLeverage(capital),
            IsReduceOnly: ResolveReduceOnly(capital),
            IsDerivativeMarket: IsDerivativeMarketType(definition.MarketType),
            CurrentRunningBots: runtimeSnapshots.Count,
            MaxRunningBots: quotaResult?.MaxBotCount ?? 0,
            CurrentRunningExchanges: distinctExchanges,
            MaxRunningExchanges: quotaResult?.MaxExchanges ?? 0,
            PlanTier: quotaResult?.PlanTier,
            PlanName: quotaResult?.PlanName,
            IsMember: quotaResult?.IsMember ?? false,
            MaxBotSymbolsPerBot: 1,
            RequestedSymbolCount: requestedSymbolCount,
            Issues: issues);
    }

    /// <summary>
    /// contractLeverage wins when it holds a readable number; otherwise umLeverage is tried, and 0
    /// means neither was readable. Example: contractLeverage "abc" with umLeverage 5 gives 5.
    /// </summary>
    private static int ResolveContractLeverage(Dictionary<string, object> capitalConfig)
    {
        if (capitalConfig.TryGetValue("contractLeverage", out var raw) && raw is not null)
        {
            if (TryToInt(raw, out var value)) return value;
        }

        // Alias for the Binance field convention; falls through when `contractLeverage` is absent.
        if (capitalConfig.TryGetValue("umLeverage", out raw) && raw is not null)
        {
            if (TryToInt(raw, out var value)) return value;
        }

        return 0;
    }

    /// <summary>
    /// Only real bool values count; a string such as "true" is ignored and reduce-only reads as
    /// off.
    /// </summary>
    private static bool ResolveReduceOnly(Dictionary<string, object> capitalConfig)
    {
        if (capitalConfig.TryGetValue("reduceOnly", out var raw) && raw is bool flag)
        {
            return flag;
        }

        if (capitalConfig.TryGetValue("umReduceOnly", out raw) && raw is bool umReduceOnly)
        {
            return umReduceOnly;
        }

        return false;
    }

    /// <summary>
    /// Accepts a bool or a parseable string; a missing key or an unreadable value leaves the switch
    /// on.
    /// </summary>
    private static bool ResolveRiskKillSwitch(Dictionary<string, object> capitalConfig)
    {
        if (capitalConfig.TryGetValue("enabledRiskKillSwitch", out var raw))
        {
            if (raw is bool flag)
            {
                return flag;
            }

            if (raw is string text && bool.TryParse(text, out var parsed))
            {
                return parsed;
            }
        }

        // Default: the kill switch is the conservative production choice. A missing key
        // must not silently disable account-level protection.
        return true;
    }

    /// <summary>
    /// double and decimal are truncated toward zero, so 12.9 becomes 12; negative numbers pass
    /// through, and a decimal outside the int range throws OverflowException.
    /// </summary>
    private static bool TryToInt(object? v, out int result)
    {
        result = 0;
        switch (v)
        {
            case int i: result = i; return true;
            case long l: result = (int)l; return true;
            case double d: result = (int)d; return true;
            case decimal m: result = (int)m; return true;
            case string s when int.TryParse(s, out var p): result = p; return true;
            default: return false;
        }
    }

    /// <summary>
    /// Preflight-level issue for a bot still on legacy strict semantics.
    /// Block severity: the launcher will BLOCK Start until the bot is re-saved
    /// with an explicit unit, so the operator sees the block before clicking
    /// Start. Value out of range is also surfaced as a block.
    /// </summary>
    private static void AppendQuantityUnitPreflightIssues(
        BotDefinitionRecord definition,
        List<PreflightIssue> issues)
    {
        // Migration is checked first, and each check returns after adding its issue, so at most
        // one quantity issue is reported.
        if (definition.NeedsQuantityUnitMigration)
        {
            issues.Add(new PreflightIssue(
                "quantity_unit_migration_required",
                "block",
                "Order quantity unit must be re-confirmed",
                "This bot was authored before the P0.3 quantity-unit model. Open it in the editor, pick a unit (USDT notional, base quantity, or equity percent), and save again.",
                "Bot editor → Trade setup → Order sizing mode",
                "bot/edit"));
            return;
        }

        var capitalMode = definition.ResolveCapitalMode();
        if (capitalMode == CapitalMode.Unknown)
        {
            issues.Add(new PreflightIssue(
                "quantity_unit_required",
                "block",
                "Order quantity unit is not declared",
                "下单数量单位不明确，请选择按 USDT 金额、按币数量或按账户百分比。 Pick a unit in the Trade setup section before launching.",
                "Bot editor → Trade setup → Order sizing mode",
                "bot/edit"));
            return;
        }

        // A missing sizing value counts as 0 and blocks with a code named after the chosen unit.
        var sizingValue = definition.OrderSizingValue ?? 0m;
        if (sizingValue <= 0m)
        {
            var (code, message, hint) = capitalMode switch
            {
                CapitalMode.FixedAmount => (
                    "quantity_unit_fixed_amount_invalid",
                    "USDT notional must be greater than zero",
                    "Set a positive USDT notional in the Order sizing value field."),
                CapitalMode.BaseQuantity => (
                    "quantity_unit_base_quantity_invalid",
                    "Base quantity must be greater than zero",
                    "Set a positive base-asset quantity (e.g. 0.02 BTC) in the Order sizing value field."),
                CapitalMode.EquityPercent => (
                    "quantity_unit_percent_out_of_range",
                    "Equity percent must be between 0% and 100%",
                    "Pick a positive equity percent in the Order sizing value field."),
                _ => ("quantity_unit_invalid", "Order sizing value is invalid", "Review the Order sizing value field.")
            };
            issues.Add(new PreflightIssue(
                code,
                "block",
                message,
                hint,
                "Bot editor → Trade setup → Order sizing value",
                "bot/edit"));
            return;
        }

        // Only values above 100 block here; 100 itself passes.
        if (capitalMode == CapitalMode.EquityPercent && sizingValue > 100m)
        {
            issues.Add(new PreflightIssue(
                "quantity_unit_percent_exceeds_100",
                "block",
                "Equity percent exceeds 100%",
                "Equity percent must be between 0% and 100% (exclusive of 100).",
                "Bot editor → Trade setup → Order sizing value",
                "bot/edit"));
            return;
        }

        // Leverage is at least 1 for derivative bots and 1 for spot. Example: umLeverage 5 gives
        // 5; no leverage key gives Math.Max(1, 0) = 1.
        var leverage = IsDerivativeMarketType(definition.MarketType)
            ? Math.Max(1, ResolveContractLeverage(definition.CapitalConfig ?? new Dictionary<string, object>()))
            : 1;
        var expectedNotional = OrderSizingUnit.EstimateExpectedNotional(
            capitalMode,
            sizingValue,
            definition.InitialCash,
            0m,
            null);
        var ceiling = OrderSizingUnit.ComputeNotionalCeiling(
            definition.InitialCash,
            0m,
            leverage,
            IsDerivativeMarketType(definition.MarketType));
        // When either estimate is null the ceiling check is skipped.
        if (expectedNotional is not null && ceiling is not null && expectedNotional.Value > ceiling.Value)
        {
            issues.Add(new PreflightIssue(
                "expected_notional_exceeds_ceiling",
                "block",
                "Expected order notional exceeds business ceiling",
                $"Order notional {expectedNotional.Value:0.##} USDT exceeds the business ceiling {ceiling.Value:0.##} USDT " +
                $"(capital={definition.InitialCash:0.##}, leverage={leverage}). Reduce the order size, increase capital, or pick a smaller unit.",
                "Bot editor → Trade setup → Order sizing value",
                "bot/edit"));
        }
    }

    /// <summary>
    /// Launch-time quantity check that returns an error body or null. bypassWhenUnitUnknown lets
    /// both a migration-flagged bot and an undeclared unit through; no notional ceiling is checked
    /// here.
    /// </summary>
    private static object? ValidateQuantityUnitForLaunch(BotDefinitionRecord definition, bool bypassWhenUnitUnknown = false)
    {
        if (definition.NeedsQuantityUnitMigration)
        {
            if (bypassWhenUnitUnknown)
            {
                return null;
            }

            return new
            {
                code = "quantity_unit_migration_required",
                message = "下单数量单位未确认，请打开机器人编辑器重新选择下单单位并保存。 Order quantity unit was inferred from legacy data and must be re-confirmed before launch.",
                botId = definition.BotId,
                capitalMode = definition.CapitalModeName,
                field = "capitalMode"
            };
        }

        var capitalMode = definition.ResolveCapitalMode();
        if (capitalMode == CapitalMode.Unknown)
        {
            if (bypassWhenUnitUnknown)
            {
                return null;
            }

            return new
            {
                code = "quantity_unit_required",
                message = "下单数量单位不明确，请选择按 USDT 金额、按币数量或按账户百分比。 Order quantity unit is not declared. Choose USDT notional, base quantity, or equity percent.",
                botId = definition.BotId,
                capitalMode = (string?)null,
                field = "capitalMode"
            };
        }

        // A missing sizing value counts as 0 and is rejected with a code named after the chosen
        // unit.
        var sizingValue = definition.OrderSizingValue ?? 0m;
        if (sizingValue <= 0m)
        {
            var code = capitalMode switch
            {
                CapitalMode.FixedAmount => "quantity_unit_fixed_amount_invalid",
                CapitalMode.BaseQuantity => "quantity_unit_base_quantity_invalid",
                CapitalMode.EquityPercent => "quantity_unit_percent_out_of_range",
                _ => "quantity_unit_invalid"
            };
            return new
            {
                code,
                message = "Order sizing value must be greater than zero for the selected unit.",
                botId = definition.BotId,
                capitalMode = capitalMode.ToString(),
                field = "orderSizingValue"
            };
        }

        // Only values above 100 are refused; 100 itself passes.
        if (capitalMode == CapitalMode.EquityPercent && sizingValue > 100m)
        {
            return new
            {
                code = "quantity_unit_percent_exceeds_100",
                message = "Equity percent must be between 0% and 100% (exclusive of 100).",
                botId = definition.BotId,
                capitalMode = capitalMode.ToString(),
                field = "orderSizingValue"
            };
        }

        return null;
    }

    /// <summary>
    /// Write-time twin of <see cref="ValidateQuantityUnitForLaunch"/>.
    /// Bots saved here must already declare an explicit, positive, in-range
    /// unit and an expected order notional that fits the business ceiling.
    /// An undeclared unit is accepted when <paramref name="bypassWhenUnitUnknown"/> is set.
    /// </summary>
    private static object? ValidateQuantityUnitAtWrite(BotDefinitionRecord definition, bool bypassWhenUnitUnknown = false)
    {
        // The migration flag is not consulted at write time; only the resolved unit decides.
        var capitalMode = definition.ResolveCapitalMode();
        if (capitalMode == CapitalMode.Unknown)
        {
            if (bypassWhenUnitUnknown)
            {
                return null;
            }

            return new
            {
                code = "quantity_unit_required",
                message = "下单数量单位不明确，请选择按 USDT 金额、按币数量或按账户百分比。 Order quantity unit is not declared. Choose USDT notional, base quantity, or equity percent.",
                capitalMode = (string?)null,
                field = "capitalMode"
            };
        }

        var sizingValue = definition.OrderSizingValue ?? 0m;
        if (sizingValue <= 0m)
        {
            var (code, message) = capitalMode switch
            {
                CapitalMode.FixedAmount => ("quantity_unit_fixed_amount_invalid", "USDT notional must be greater than zero."),
                CapitalMode.BaseQuantity => ("quantity_unit_base_quantity_invalid", "Base quantity must be greater than zero."),
                CapitalMode.EquityPercent => ("quantity_unit_percent_out_of_range", "Equity percent must be between 0% and 100%."),
                _ => ("quantity_unit_invalid", "Order sizing value is invalid.")
            };
            return new
            {
                code,
                message,
                capitalMode = capitalMode.ToString(),
                field = "orderSizingValue"
            };
        }

        if (capitalMode == CapitalMode.EquityPercent && sizingValue > 100m)
        {
            return new
            {
                code = "quantity_unit_percent_exceeds_100",
                message = "Equity percent must be between 0% and 100% (exclusive of 100).",
                capitalMode = capitalMode.ToString(),
                field = "orderSizingValue"
            };
        }

        // Same leverage and ceiling rule as the preflight, so a bot refused here would show the
        // same block there.
        var leverage = IsDerivativeMarketType(definition.MarketType)
            ? Math.Max(1, ResolveContractLeverage(definition.CapitalConfig ?? new Dictionary<string, object>()))
            : 1;

        var expectedNotional = OrderSizingUnit.EstimateExpectedNotional(
            capitalMode,
            sizingValue,
            definition.InitialCash,
            0m,
            null);
        var ceiling = OrderSizingUnit.ComputeNotionalCeiling(
            definition.InitialCash,
            0m,
            leverage,
            IsDerivativeMarketType(definition.MarketType));
        if (expectedNotional is not null && ceiling is not null && expectedNotional.Value > ceiling.Value)
        {
            // The body reports both the expected notional and the ceiling, so the editor can show
            // the gap between them.
            return new
            {
                code = "expected_notional_exceeds_ceiling",
                message = $"Expected order notional {expectedNotional.Value:0.##} USDT exceeds the " +
                          $"business ceiling {ceiling.Value:0.##} USDT (capital={definition.InitialCash:0.##}, " +
                          $"leverage={leverage}). Reduce the order size, increase capital, or pick a different unit.",
                capitalMode = capitalMode.ToString(),
                expectedOrderNotionalUsdt = expectedNotional.Value,
                maxPositionNotionalUsdt = ceiling.Value,
                field = "orderSizingValue"
            };
        }

        return null;
    }

    /// <summary>
    /// Without capabilities this is false; the preflight response then uses whether the credential
    /// has an environment instead.
    /// </summary>
    private static bool AccountReachable(ExchangeCredentialSummary credential, string marketType)
    {
        var capabilities = credential.Capabilities;
        if (capabilities is null)
        {
            return false;
        }

        var normalized = NormalizeMarketType(marketType);
        return normalized switch
        {
            "spot" => capabilities.Spot?.AccountReachable == true,
            "usdmfutures" => capabilities.UsdmFutures?.AccountReachable == true,
            "coinmfutures" => capabilities.CoinmFutures?.AccountReachable == true,
            "swap" => capabilities.OkxSwap?.AccountReachable == true,
            _ => false
        };
    }

    /// <summary>
    /// Unmapped codes are used as their own title.
    /// </summary>
    private static string TitleFor(string code)
    {
        return code switch
        {
            "credential_required" => "Credential is required",
            "credential_missing" => "Credential not found",
            "credential_no_trade_permission" => "Trade permission missing",
            "credential_trade_permission_unknown" => "Trade permission unknown",
            "real_trading_disabled" => "Real trading is disabled",
            "derivative_trading_disabled" => "Derivative trading is disabled",
            "exchange_execution_mode_mismatch" => "Exchange / execution mode mismatch",
            "binance_coinm_not_supported" => "Binance Coin-M not supported",
            "unsupported_execution_mode" => "Unsupported execution mode",
            "membership_required_multi_symbol_bot" => "Multi-symbol bot requires membership",
            "bot_symbol_quota_exceeded" => "Multi-symbol quota exceeded",
            "bot_quota_exceeded" => "Running bot limit reached",
            "exchange_quota_exceeded" => "Running exchange limit reached",
            _ => code
        };
    }

    /// <summary>
    /// Unmapped codes get no hint.
    /// </summary>
    private static string? HintFor(string code)
    {
        return code switch
        {
            "credential_required" => "Bot editor → credential",
            "credential_missing" => "Settings → API credentials",
            "credential_no_trade_permission" => "Settings → API credentials → enable trade permission",
            "credential_trade_permission_unknown" => "Settings → API credentials → test connection",
            "real_trading_disabled" => "Settings → Live trading safety",
            "derivative_trading_disabled" => "Settings → Live trading safety → Allow derivatives trading",
            "exchange_execution_mode_mismatch" => "Bot editor → exchange / execution mode",
            "binance_coinm_not_supported" => "Use Spot or USD-M Futures instead",
            "unsupported_execution_mode" => "Use paper, binance, or okx",
            "membership_required_multi_symbol_bot" => "Upgrade plan or reduce symbol count",
            "bot_symbol_quota_exceeded" => "Reduce symbol count or upgrade plan",
            "bot_quota_exceeded" => "Stop a running bot or upgrade plan",
            "exchange_quota_exceeded" => "Stop a bot on another exchange or upgrade plan",
            _ => null
        };
    }

    /// <summary>
    /// Turns known launcher failures, recognised by substrings of the exception message, into
    /// stable codes; the first match wins, and null means the message was not recognised.
    /// </summary>
    private static SafetyValidationError? MapLaunchValidationError(InvalidOperationException exception)
    {
        var message = exception.Message?.Trim() ?? string.Empty;

        if (message.Contains("spot_market_does_not_support_short_strategy", StringComparison.OrdinalIgnoreCase))
        {
            return new SafetyValidationError(
                "spot_market_does_not_support_short_strategy",
                "Spot market does not support short strategy execution. Use long-only direction or switch to a futures market.");
        }

        if (message.Contains("unsupported_long_short_direction", StringComparison.OrdinalIgnoreCase))
        {
            return new SafetyValidationError(
                "unsupported_long_short_direction",
                "Long/short strategy direction is not executable yet. Configure separate long and short conditions before launching.");
        }

        // Either wording maps to the same one-way mode error.
        if (message.Contains("one-way position mode", StringComparison.OrdinalIgnoreCase)
            || message.Contains("hedge mode", StringComparison.OrdinalIgnoreCase))
        {
            return new SafetyValidationError(
                "binance_um_requires_one_way_mode",
                "Binance UM currently supports one-way mode only. Disable hedge mode on the exchange account before launching this bot.");
        }

        if (message.Contains("net position mode", StringComparison.OrdinalIgnoreCase)
            || message.Contains("long/short mode", StringComparison.OrdinalIgnoreCase))
        {
            return new SafetyValidationError(
                "okx_swap_requires_net_mode",
                "OKX swap currently supports net position mode only. Disable long/short mode on the exchange account before launching this bot.");
        }

        if (message.Contains("minimum contract size", StringComparison.OrdinalIgnoreCase)
            || message.Contains("minimum contract step", StringComparison.OrdinalIgnoreCase)
            || message.Contains("minimum tradable size", StringComparison.OrdinalIgnoreCase))
        {
            return new SafetyValidationError(
                "okx_swap_quantity_below_minimum_contract",
                "The requested OKX swap order size is below the instrument's minimum contract size. Increase the bot order quantity before launching.");
        }

        return null;
    }

    /// <summary>
    /// Groups by UTC calendar date and keeps the 7 most recent dates that have trades, which need
    /// not be consecutive. Each period ends one tick before the next midnight, e.g. 00:00:00 to
    /// 23:59:59.9999999 UTC.
    /// </summary>
    private static IReadOnlyList<LivePnlPeriodSummary> BuildDailyPnlSummary(IEnumerable<LiveTradeJournalEntry> trades)
    {
        return trades
            .GroupBy(item => item.ClosedAt.UtcDateTime.Date)
            .OrderByDescending(group => group.Key)
            .Take(7)
            .Select(group =>
            {
                var start = new DateTimeOffset(group.Key, TimeSpan.Zero);
                var end = start.AddDays(1).AddTicks(-1);
                return new LivePnlPeriodSummary(
                    start,
                    end,
                    group.Sum(item => item.RealizedPnl),
                    group.Sum(item => item.Fees),
                    group.Count());
            })
            .ToList();
    }

    /// <summary>
    /// Same as the daily summary but by Monday-start UTC week, keeping 8 weeks; each period spans 7
    /// days less one tick.
    /// </summary>
    private static IReadOnlyList<LivePnlPeriodSummary> BuildWeeklyPnlSummary(IEnumerable<LiveTradeJournalEntry> trades)
    {
        return trades
            .GroupBy(item => GetWeekStart(item.ClosedAt))
            .OrderByDescending(group => group.Key)
            .Take(8)
            .Select(group =>
            {
                var start = group.Key;
                var end = start.AddDays(7).AddTicks(-1);
                return new LivePnlPeriodSummary(
                    start,
                    end,
                    group.Sum(item => item.RealizedPnl),
                    group.Sum(item => item.Fees),
                    group.Count());
            })
            .ToList();
    }

    /// <summary>
    /// Example: Sunday has DayOfWeek 0, and (0 + 6) % 7 = 6, so it maps to the Monday six days
    /// earlier; Wednesday, 3, maps 2 days back; Monday maps to itself.
    /// </summary>
    private static DateTimeOffset GetWeekStart(DateTimeOffset value)
    {
        var date = value.UtcDateTime.Date;
        var diff = ((int)date.DayOfWeek + 6) % 7;
        var monday = date.AddDays(-diff);
        return new DateTimeOffset(monday, TimeSpan.Zero);
    }

    /// <summary>
    /// Newest first. Every trade is labelled with the definition's Symbol, and all of them share
    /// one leverage read from the capital config.
    /// </summary>
    private static IReadOnlyList<Dalnono.Domain.Trading.TradeSummary> BuildTradeSummaries(
        IEnumerable<LiveTradeJournalEntry> trades,
        BotDefinitionRecord definition)
    {
        var leverage = ResolveTradeSummaryLeverage(definition.CapitalConfig);
        return trades
            .OrderByDescending(item => item.ClosedAt)
            .Select(item => new Dalnono.Domain.Trading.TradeSummary(
                item.TradeId,
                definition.Symbol,
                Dalnono.Domain.Trading.TradeSummarySemantics.NormalizeDirection(item.Direction),
                item.EntryQuantity,
                item.EntryPrice,
                item.ExitPrice,
                leverage,
                item.OpenedAt,
                item.ClosedAt,
                item.HoldingMinutes,
                item.RealizedPnl,
                item.ReturnOnEntryRatio,
                item.Fees,
                item.OpenReason,
                Dalnono.Domain.Trading.TradeSummarySemantics.NormalizeCloseReason(item.CloseReason)))
            .ToList();
    }

    /// <summary>
    /// Unlike ResolveContractLeverage, once contractLeverage is present its value decides even when
    /// unreadable, and the default is 1 instead of 0.
    /// </summary>
    private static int ResolveTradeSummaryLeverage(IReadOnlyDictionary<string, object?>? capitalConfig)
    {
        if (capitalConfig is null)
        {
            return 1;
        }

        if (capitalConfig.TryGetValue("contractLeverage", out var raw))
        {
            return ParseLeverage(raw);
        }

        if (capitalConfig.TryGetValue("umLeverage", out raw))
        {
            return ParseLeverage(raw);
        }

        return 1;
    }

    /// <summary>
    /// Non-positive or unreadable values become 1; fractions are truncated, so 2.7 gives 2.
    /// </summary>
    private static int ParseLeverage(object? raw)
    {
        return raw switch
        {
            int i when i > 0 => i,
            long l when l > 0 => (int)l,
            decimal d when d > 0 => (int)d,
            double d when d > 0 => (int)d,
            string s when int.TryParse(s, out var parsed) && parsed > 0 => parsed,
            _ => 1
        };
    }

    /// <summary>
    /// Without a strategy pipeline there is nothing to check. Only the conditions of the first rule
    /// opening a long and the first opening a short are validated, together with the filter,
    /// protection, sizing and risk settings.
    /// </summary>
    private static IReadOnlyList<string> ValidateBotDefinitionIndicators(BotDefinitionRecord definition)
    {
        var pipeline = definition.StrategyDefinition;
        if (pipeline is null)
        {
            return Array.Empty<string>();
        }

        // A rule counts as a long entry when any of its trade actions opens a long; with no such
        // rule the condition is null.
        var entryLongCondition = pipeline.Signal.Rules
            .FirstOrDefault(r => r.Actions.OfType<TradeActionAst>().Any(a => a.ActionType == TradeActionType.Open && a.Side == PositionSide.Long))?.Condition;
        var entryShortCondition = pipeline.Signal.Rules
            .FirstOrDefault(r => r.Actions.OfType<TradeActionAst>().Any(a => a.ActionType == TradeActionType.Open && a.Side == PositionSide.Short))?.Condition;
        var filterCondition = pipeline.Filter.Condition;

        return StrategyParameterValidator.ValidateAll(
            entryLongCondition,
            entryShortCondition,
            filterCondition,
            definition.PositionProtection,
            definition.StrategyDefinition?.PositionSizing?.MoneyManagement,
            definition.RiskProfile,
            definition.PositionProtection?.StructureStopLoss,
            pipeline.Filter.MarketFilter);
    }
}
