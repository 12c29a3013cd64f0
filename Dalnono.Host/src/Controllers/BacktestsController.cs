/*
 * Serves the HTTP API for backtest jobs: starting a job, running a dry preflight, listing jobs and
 * reading a job's status, statistics and candles, and streaming its progress as server-sent
 * events. StartAsync and PreflightAsync run the same checks in the same order: feature gates, an
 * optional device-binding check, symbol normalization, building the strategy AST and pipeline,
 * risk-rule validation, merging the execution config, and a preflight check. StartAsync then
 * writes the job's state into the job store, publishes a Queued event and only then enqueues the
 * job. GetEvents later reads from that same store. A static cache shared by every request limits
 * how often PreflightAsync asks the coverage service to fill in missing history.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text;
using Dalnono.Application.Backtest;
using Dalnono.Application.Backtest.Abstractions;
using Dalnono.Application.MarketData.Abstractions;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Market.Repositories;
using Dalnono.Domain.Validation;
using Dalnono.Host.Features;
using Dalnono.Host.Cloud.Abstractions;
using Microsoft.AspNetCore.Mvc;

namespace Dalnono.Host.Controllers;

[ApiController]
[Route("api/[controller]")]
public sealed class BacktestsController : ControllerBase
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive JSON. These options are used for the SSE
    /// payloads and for the 404 body that GetEvents writes by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Static because a controller instance lives for only one request, so the cache must outlive
    /// it. Keys are the exact prepare keys built in PreflightAsync, compared ordinally. Values hold
    /// the UTC time of the last coverage-preparation attempt.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> _recentlyPrepared = new(StringComparer.Ordinal);
    /// <summary>
    /// Length of the window in which a repeated preflight for the same key skips coverage
    /// preparation.
    /// </summary>
    private static readonly TimeSpan _preparedCacheTtl = TimeSpan.FromMinutes(10);

    private readonly IBacktestQueue _queue;
    private readonly IBacktestJobStore _store;
    private readonly ICandleRepository _candleRepository;
    private readonly IHistoricalDataPreparer _historicalDataPreparer;
    private readonly IBacktestCoveragePreparationService _coveragePreparationService;
    private readonly IFeatureAccessService _featureAccessService;
    private readonly IDeviceEntitlementService _deviceEntitlementService;
    private readonly ILogger<BacktestsController> _logger;

    public BacktestsController(
        IBacktestQueue queue,
        IBacktestJobStore store,
        ICandleRepository candleRepository,
        IHistoricalDataPreparer historicalDataPreparer,
        IBacktestCoveragePreparationService coveragePreparationService,
        IFeatureAccessService featureAccessService,
        IDeviceEntitlementService deviceEntitlementService,
        ILogger<BacktestsController> logger)
    {
        _queue = queue;
        _store = store;
        _candleRepository = candleRepository;
        _historicalDataPreparer = historicalDataPreparer;
        _coveragePreparationService = coveragePreparationService;
        _featureAccessService = featureAccessService;
        _deviceEntitlementService = deviceEntitlementService;
        _logger = logger;
    }

    /// <summary>
    /// Returns 403 when a feature gate or the device binding fails. Returns 400 for no symbols,
    /// uncovered history, unsupported risk rules, money-management errors or preflight errors.
    /// Otherwise it stores the job, enqueues it and returns its id.
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(StartBacktestResponse), StatusCodes.Status200OK)]
    public async Task<ActionResult<StartBacktestResponse>> StartAsync(
        [FromBody] StartBacktestRequest req,
        CancellationToken ct)

    {
        // Either the advanced-strategy gate or the multi-symbol gate can set this flag. The device
        // check then runs only once, after both gates have passed.
        var requiresDeviceBinding = false;
        if (FeatureAccessHelpers.IsAdvancedStrategyRequest(req.StrategyTemplateId, req.StrategyConfig))
        {
            var access = await _featureAccessService.CheckAsync(FeatureGate.AdvancedStrategies, ct);
            if (!access.Allowed)
            {
                return StatusCode(StatusCodes.Status403Forbidden, new { code = access.Code, message = access.Message });
            }
            requiresDeviceBinding = true;
        }

        // A ULID's string form sorts by creation time, so job ids come out in time order.
        var jobId = Ulid.NewUlid().ToString();
        var now = DateTimeOffset.UtcNow;
        // A missing end defaults to now. A missing start is then 30 days before the end, whether
        // that end came from the request or from now.
        var to = req.To ?? now;
        var from = req.From ?? to.AddDays(-30);
        var marketType = string.IsNullOrWhiteSpace(req.MarketType) ? "spot" : req.MarketType!;
        // Combines the single Symbol and the Symbols list into one list. An empty result is
        // rejected before any coverage or repository work is done.
        var symbols = BacktestSymbolNormalizer.Normalize(req.Symbol, req.Symbols);
        if (symbols.Count == 0)
        {
            return BadRequest(new { message = "At least one symbol is required." });
        }

        // Asking for more than one symbol needs the multi-symbol feature, even when the strategy
        // is not an advanced one.
        if (symbols.Count > 1)
        {
            var multiAccess = await _featureAccessService.CheckAsync(FeatureGate.MultiSymbolBot, ct);
            if (!multiAccess.Allowed)
            {
                return StatusCode(StatusCodes.Status403Forbidden, new { code = multiAccess.Code, message = multiAccess.Message });
            }
            requiresDeviceBinding = true;
        }

        if (requiresDeviceBinding)
        {
            var deviceBoundCheck = await EnsureCurrentDeviceBoundAsync(ct);
            if (deviceBoundCheck is not null)
            {
                return deviceBoundCheck;
            }
        }

        // The first normalized symbol is the primary one. It is used in log lines, error messages,
        // the AST market context and the job's Symbol field.
        var symbol = symbols[0];

        // One metadata entry per symbol, keyed without regard to case, so symbols that differ only
        // in case share one entry.
        var candleCoverageMetadata = new Dictionary<string, CandleCoverageMetadata>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in symbols)
        {
            candleCoverageMetadata[candidate] = await _candleRepository.GetCoverageMetadataAsync(marketType, candidate, req.Timeframe, ct);
        }
        // Coverage is judged across all the symbols together against the requested window, using
        // the stored metadata rather than loading any candles.
        var coverage = BacktestCoverageCalculator.Compute(symbols, from, to, candleCoverageMetadata, req.Timeframe);
        _logger.LogInformation(
            "Backtest request received. jobId={JobId} market={MarketType} symbol={Symbol} interval={Interval} requestedStart={RequestedStart:O} requestedEnd={RequestedEnd:O} isCovered={IsCovered} canAutoClamp={CanAutoClamp} suggestedEnd={SuggestedEnd:O} firstAvailableStart={FirstAvailableStart:O} lastAvailableEnd={LastAvailableEnd:O}",
            jobId,
            marketType,
            symbol,
            req.Timeframe,
            coverage.RequestedStart,
            coverage.RequestedEnd,
            coverage.IsCovered,
            coverage.CanAutoClamp,
            coverage.SuggestedEnd,
            coverage.FirstAvailableStart,
            coverage.LastAvailableEnd);

        BacktestCoveragePreparationResult coveragePreparation;
        // The preparation service is called only when the stored data does not cover the window.
        // If it still falls short, the job is rejected. The service's own message is used when it
        // gives one; otherwise a message is built from the coverage snapshot.
        if (!coverage.IsCovered)
        {
            coveragePreparation = await _coveragePreparationService.EnsureCoverageAsync(
                marketType,
                symbols,
                req.Timeframe,
                from,
                to,
                ct);
            _logger.LogInformation(
                "Backtest start coverage preparation. jobId={JobId} initialIsCovered={InitialIsCovered} finalIsCovered={FinalIsCovered} prepareAttempted={PrepareAttempted} restTailGapAttempted={RestTailGapAttempted} restStart={RestStart:O} restEnd={RestEnd:O}",
                jobId,
                coverage.IsCovered,
                coveragePreparation.IsCovered,
                coveragePreparation.PrepareAttempted,
                coveragePreparation.RestTailGapAttempted,
                coveragePreparation.RestStart,
                coveragePreparation.RestEnd);
            if (!coveragePreparation.IsCovered)
            {
                var coverageSnapshot = coveragePreparation.ToCoverageResult();
                return BadRequest(new
                {
                    message = coveragePreparation.Message ??
                              $"Historical data incomplete for {symbol} {req.Timeframe}. " +
                              $"Requested {coverageSnapshot.RequestedStart:O} ~ {coverageSnapshot.RequestedEnd:O}, " +
                              $"available {coverageSnapshot.FirstAvailableStart:O} ~ {coverageSnapshot.LastAvailableEnd:O}. " +
                              "Adjust the end time to the latest available candle or wait for more data.",
                    coverage = coverageSnapshot,
                    coveragePreparation
                });
            }
        }
        else
        {
            // When the window is already covered, a result with no attempted preparation is built
            // from the computed coverage. That way the job always carries a CoveragePreparation
            // value.
            coveragePreparation = new BacktestCoveragePreparationResult(
                coverage.IsCovered,
                null,
                coverage.RequestedStart,
                coverage.RequestedEnd,
                coverage.FirstAvailableStart,
                coverage.LastAvailableEnd,
                null,
                false,
                false,
                null,
                null,
                null,
                coverage);
        }

        // An AST supplied in the request is used as given. Otherwise the legacy template id and
        // config are converted, with the config copied into a dictionary whose keys ignore case.
        var strategyAst = req.StrategyAst ?? LegacyStrategyToAstAdapter.Convert(
            req.StrategyTemplateId,
            req.StrategyConfig is null ? null : new Dictionary<string, object?>(req.StrategyConfig, StringComparer.OrdinalIgnoreCase),
            req.RiskProfile,
            req.PositionProtection,
            name: null,
            marketContext: new MarketContextAst { MarketType = marketType, Symbol = symbol, Timeframe = req.Timeframe });

        // Likewise, a supplied pipeline definition wins over one derived from the AST and trade
        // filter.
        var strategyDefinition = req.StrategyDefinition ?? StrategyPipelineAdapter.FromAst(strategyAst, req.TradeFilter);
        // Raw risk rules are checked before merging, so unsupported rule types return their own
        // 400 code instead of failing inside the merge.
        var riskRuleValidationResult = ValidateRiskRulesForBacktest(req.StrategyOverrides?.RiskRules);
        if (riskRuleValidationResult is not null)
        {
            return riskRuleValidationResult;
        }
        FinalBacktestExecutionConfig resolved;
        try
        {
            // Each of the three money-management exceptions below maps to its own 400 code. The
            // field value tells the client which part of the request to fix.
            resolved = BacktestExecutionConfigMerger.Merge(
                strategyDefinition,
                req.StrategyOverrides,
                req.MoneyManagement,
                req.TradeFilter,
                1,
                strategyConfig: req.StrategyConfig is null
                    ? null
                    : new Dictionary<string, object?>(req.StrategyConfig, StringComparer.OrdinalIgnoreCase));
        }
        catch (FixedQuantityNotSupportedException ex)
        {
            return MoneyManagementConfigurationError(
                "fixed_quantity_not_supported",
                ex.Message,
                "moneyManagement.baseSizingMode");
        }
        catch (BacktestExecutionConfigMerger.UnsupportedMoneyManagementConfigurationException)
        {
            return MoneyManagementConfigurationError(
                "unsupported_money_management_configuration",
                "This money management configuration is not supported by the current backtest.",
                "moneyManagement");
        }
        catch (InvalidDataException)
        {
            return MoneyManagementConfigurationError(
                "invalid_money_management_configuration",
                "The money management configuration is invalid. Check its sizing basis, base value, multiplier, steps, and cooldown.",
                "moneyManagement");
        }
        // From here on the merged pipeline replaces the request's definition, so the preflight and
        // the stored job both see the overrides.
        strategyDefinition = resolved.StrategyPipeline;
        var checker = new StrategyPreflightChecker();

        // This check has no candle counts, unlike the preflight endpoint, so only the strategy and
        // money settings are checked here. An initial capital of zero or less becomes 10000.
        var preflight = checker.Check(strategyDefinition, new StrategyPreflightContext
        {
            InitialCash = req.InitialCapital > 0m ? req.InitialCapital : 10000m,
            Symbols = symbols,
            PositionProtection = resolved.PositionProtection,
            RiskProfile = resolved.RiskProfile
        });

        // Only errors block the start; a report that holds just warnings lets the job go on.
        if (preflight.HasErrors)
        {
            return BadRequest(new
            {
                message = "Strategy preflight check failed.",
                preflight
            });
        }

        // ✅ Store 在入队前写入初始状态，避免 SSE 订阅时因竞态条件收不到任何事件。
        var jobState = _store.GetOrCreate(jobId);
        // These values must match the BacktestJob built below, including the 10000 capital default
        // and the rate normalization.
        jobState.MarketType = marketType;
        jobState.Symbol = symbol;
        jobState.Symbols = symbols;
        jobState.Timeframe = req.Timeframe;
        jobState.StrategyCode = req.StrategyTemplateId;
        jobState.StrategyConfig = req.StrategyConfig;
        jobState.StrategyDefinitionId = req.StrategyDefinitionId;
        jobState.StrategyDefinition = strategyDefinition;
        jobState.StrategyAst = strategyAst;
        jobState.StrategyOverrides = req.StrategyOverrides;
        jobState.FinalExecution = resolved;
        jobState.InitialCapital = req.InitialCapital > 0m ? req.InitialCapital : 10000m;
        // A null, zero or negative rate is stored as 0.
        jobState.FeeRate = NormalizeRate(req.FeeRate);
        jobState.SlippageRate = NormalizeRate(req.SlippageRate);
        // Null when the merge produced no money management. Otherwise missing sizing falls back to
        // a base order size derived from the initial capital.
        jobState.MoneyManagement = resolved.MoneyManagement?.Normalize(
            ResolveFallbackBaseOrderSize(req.InitialCapital));
        jobState.CapitalManagementType = req.CapitalManagementType;
        jobState.FixedAmount = req.FixedAmount;
        jobState.Percentage = req.Percentage;
        jobState.RiskProfile = resolved.RiskProfile;
        jobState.PositionProtection = resolved.PositionProtection;
        jobState.TradeFilter = resolved.TradeFilter;
        jobState.PreflightReport = preflight;
        jobState.Start = from;
        jobState.End = to;
        jobState.TradeStartTime = req.TradeStartTime;
        jobState.ActiveIntervals = req.ActiveIntervals;

        // Gives the store a first Queued event at 0% before the worker can see the job, so an
        // early subscriber has something to read.
        _store.Publish(new BacktestProgressEvent(
            jobId, BacktestJobStatus.Queued, 0, 0, 0, "Queued", DateTimeOffset.UtcNow));

        // Built from the same values as the stored state; a change to one of the two assignments
        // should also be made to the other.
        var job = new BacktestJob
        {
            JobId = jobId,
            MarketType = marketType,
            Symbol = symbol,
            Symbols = symbols,
            Interval = req.Timeframe,
            Start = from,
            End = to,
            StrategyCode = req.StrategyTemplateId,
            StrategyConfig = req.StrategyConfig,
            StrategyDefinitionId = req.StrategyDefinitionId,
            StrategyDefinition = strategyDefinition,
            StrategyAst = strategyAst,
            StrategyOverrides = req.StrategyOverrides,
            FinalExecution = resolved,
            InitialCapital = req.InitialCapital > 0m ? req.InitialCapital : 10000m,
            FeeRate = NormalizeRate(req.FeeRate),
            SlippageRate = NormalizeRate(req.SlippageRate),
            MoneyManagement = resolved.MoneyManagement?.Normalize(
                ResolveFallbackBaseOrderSize(req.InitialCapital)),
            CapitalManagementType = req.CapitalManagementType,
            FixedAmount = req.FixedAmount,
            Percentage = req.Percentage,
            RiskProfile = resolved.RiskProfile,
            PositionProtection = resolved.PositionProtection,
            TradeFilter = resolved.TradeFilter,
            TradeStartTime = req.TradeStartTime,
            ActiveIntervals = req.ActiveIntervals,
            CoveragePreparation = coveragePreparation
        };

        // The response carries only the job id. Progress and results are read through the status,
        // statistics and events endpoints.
        await _queue.EnqueueAsync(job, ct);
        return Ok(new StartBacktestResponse(jobId));
    }

    /// <summary>
    /// Runs the same checks as StartAsync but creates no job. It also counts candles per symbol and
    /// may trigger coverage preparation. The response is 200 even when the preflight report holds
    /// errors.
    /// </summary>
    [HttpPost("preflight")]
    [ProducesResponseType(typeof(object), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult> PreflightAsync(
        [FromBody] StartBacktestRequest req,
        CancellationToken ct)
    {
        var requiresDeviceBinding = false;
        if (FeatureAccessHelpers.IsAdvancedStrategyRequest(req.StrategyTemplateId, req.StrategyConfig))
        {
            var access = await _featureAccessService.CheckAsync(FeatureGate.AdvancedStrategies, ct);
            if (!access.Allowed)
            {
                return StatusCode(StatusCodes.Status403Forbidden, new { code = access.Code, message = access.Message });
            }
            requiresDeviceBinding = true;
        }

        // No shared now value is needed here because no job timestamp is produced.
        var to = req.To ?? DateTimeOffset.UtcNow;
        var from = req.From ?? to.AddDays(-30);
        var marketType = string.IsNullOrWhiteSpace(req.MarketType) ? "spot" : req.MarketType!;
        var symbols = BacktestSymbolNormalizer.Normalize(req.Symbol, req.Symbols);
        if (symbols.Count == 0)
        {
            return BadRequest(new { message = "At least one symbol is required." });
        }

        if (symbols.Count > 1)
        {
            var multiAccess = await _featureAccessService.CheckAsync(FeatureGate.MultiSymbolBot, ct);
            if (!multiAccess.Allowed)
            {
                return StatusCode(StatusCodes.Status403Forbidden, new { code = multiAccess.Code, message = multiAccess.Message });
            }
            requiresDeviceBinding = true;
        }

        if (requiresDeviceBinding)
        {
            var deviceBoundCheck = await EnsureCurrentDeviceBoundAsync(ct);
            if (deviceBoundCheck is not null)
            {
                return deviceBoundCheck;
            }
        }

        var symbol = symbols[0];

        // Same fallback to the legacy converter as in StartAsync; the config is copied through
        // ToDictionary with keys that ignore case.
        var strategyAst = req.StrategyAst ?? LegacyStrategyToAstAdapter.Convert(
            req.StrategyTemplateId,
            req.StrategyConfig?.ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase),
            req.RiskProfile,
            req.PositionProtection,
            name: null,
            marketContext: new MarketContextAst { MarketType = marketType, Symbol = symbol, Timeframe = req.Timeframe });

        var strategyDefinition = req.StrategyDefinition ?? StrategyPipelineAdapter.FromAst(strategyAst, req.TradeFilter);
        var riskRuleValidationResult = ValidateRiskRulesForBacktest(req.StrategyOverrides?.RiskRules);
        if (riskRuleValidationResult is not null)
        {
            return riskRuleValidationResult;
        }
        FinalBacktestExecutionConfig resolved;
        try
        {
            resolved = BacktestExecutionConfigMerger.Merge(
                strategyDefinition,
                req.StrategyOverrides,
                req.MoneyManagement,
                req.TradeFilter,
                1,
                strategyConfig: req.StrategyConfig is null
                    ? null
                    : new Dictionary<string, object?>(req.StrategyConfig, StringComparer.OrdinalIgnoreCase));
        }
        catch (FixedQuantityNotSupportedException ex)
        {
            return MoneyManagementConfigurationError(
                "fixed_quantity_not_supported",
                ex.Message,
                "moneyManagement.baseSizingMode");
        }
        catch (BacktestExecutionConfigMerger.UnsupportedMoneyManagementConfigurationException)
        {
            return MoneyManagementConfigurationError(
                "unsupported_money_management_configuration",
                "This money management configuration is not supported by the current backtest.",
                "moneyManagement");
        }
        catch (InvalidDataException)
        {
            return MoneyManagementConfigurationError(
                "invalid_money_management_configuration",
                "The money management configuration is invalid. Check its sizing basis, base value, multiplier, steps, and cooldown.",
                "moneyManagement");
        }
        strategyDefinition = resolved.StrategyPipeline;
        var checker = new StrategyPreflightChecker();
        // Candle counts are taken by loading each symbol's candles for the window and counting
        // them. The repository's coverage metadata is read in the same pass.
        var candleCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var candleCoverageMetadata = new Dictionary<string, CandleCoverageMetadata>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in symbols)
        {
            var candles = await _candleRepository.GetCandlesAsync(marketType, candidate, req.Timeframe, from, to, ct);
            candleCounts[candidate] = candles.Count;
            candleCoverageMetadata[candidate] = await _candleRepository.GetCoverageMetadataAsync(marketType, candidate, req.Timeframe, ct);
        }

        var coverage = BacktestCoverageCalculator.Compute(symbols, from, to, candleCoverageMetadata, req.Timeframe);
        _logger.LogInformation(
            "Backtest preflight. market={MarketType} symbols={Symbols} interval={Interval} requestedStart={RequestedStart:O} requestedEnd={RequestedEnd:O} isCovered={IsCovered} canAutoClamp={CanAutoClamp} suggestedEnd={SuggestedEnd:O} firstAvailableStart={FirstAvailableStart:O} lastAvailableEnd={LastAvailableEnd:O}",
            marketType,
            string.Join(',', symbols),
            req.Timeframe,
            coverage.RequestedStart,
            coverage.RequestedEnd,
            coverage.IsCovered,
            coverage.CanAutoClamp,
            coverage.SuggestedEnd,
            coverage.FirstAvailableStart,
            coverage.LastAvailableEnd);

        var coveragePreparationAttempted = false;
        string? coveragePreparationMessage = null;
        BacktestCoveragePreparationResult? coveragePreparation = null;
        if (!coverage.IsCovered)
        {
            // 去重：同款区间最近 10 分钟内已尝试补齐过，就不再补齐，
            // 避免重复向交易所请求同一段 K 线。
            var prepareKey = $"{marketType}|{string.Join(',', symbols.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))}|{req.Timeframe}|{from:O}|{to:O}";
            // A stamp older than the TTL counts as absent, so the same window can be prepared
            // again after ten minutes.
            var alreadyPrepared = _recentlyPrepared.TryGetValue(prepareKey, out var lastPrep) &&
                                  (DateTimeOffset.UtcNow - lastPrep) <= _preparedCacheTtl;
            if (!alreadyPrepared)
            {
                // The stamp is written before the call, whatever its outcome, so even a failed
                // attempt blocks retries with this key for the whole window.
                _recentlyPrepared[prepareKey] = DateTimeOffset.UtcNow;
                coveragePreparation = await _coveragePreparationService.EnsureCoverageAsync(
                    marketType,
                    symbols,
                    req.Timeframe,
                    from,
                    to,
                    ct);
                coveragePreparationAttempted = coveragePreparation.PrepareAttempted;
                // A preparation error is reported in preference to the general message.
                coveragePreparationMessage = coveragePreparation.PrepareError ?? coveragePreparation.Message;
                _logger.LogInformation(
                    "Backtest preflight coverage preparation. market={MarketType} symbols={Symbols} interval={Interval} initialIsCovered={InitialIsCovered} finalIsCovered={FinalIsCovered} prepareAttempted={PrepareAttempted} restTailGapAttempted={RestTailGapAttempted} restStart={RestStart:O} restEnd={RestEnd:O} message={Message}",
                    marketType,
                    string.Join(',', symbols),
                    req.Timeframe,
                    coverage.IsCovered,
                    coveragePreparation.IsCovered,
                    coveragePreparation.PrepareAttempted,
                    coveragePreparation.RestTailGapAttempted,
                    coveragePreparation.RestStart,
                    coveragePreparation.RestEnd,
                    coveragePreparation.Message);

                // Only a successful preparation replaces the coverage and recounts candles. On
                // failure, the first coverage result stays in the response next to the preparation
                // result.
                if (coveragePreparation.IsCovered)
                {
                    coverage = coveragePreparation.ToCoverageResult();
                    foreach (var candidate in symbols)
                    {
                        var candles = await _candleRepository.GetCandlesAsync(marketType, candidate, req.Timeframe, from, to, ct);
                        candleCounts[candidate] = candles.Count;
                    }
                }
            }
        }

        // The smallest per-symbol count is the amount every symbol can supply. For example, counts
        // of 500 and 320 give 320.
        var availableCandleCount = candleCounts.Count == 0 ? (int?)null : candleCounts.Values.Min();

        // Unlike StartAsync, this check gets the candle counts, so it can compare the bars on hand
        // with the strategy's needs.
        var report = checker.Check(strategyDefinition, new StrategyPreflightContext
        {
            InitialCash = req.InitialCapital > 0m ? req.InitialCapital : 10000m,
            Symbols = symbols,
            AvailableCandleCount = availableCandleCount,
            SymbolCandleCounts = candleCounts,
            PositionProtection = resolved.PositionProtection,
            RiskProfile = resolved.RiskProfile
        });
        // Lists every indicator the pipeline uses, with its output and resolved warmup period, so
        // the client can compare warmup with the candle counts.
        var requiredIndicators = StrategyPreflightChecker.EnumerateIndicators(strategyDefinition)
            .Select(ind => new
            {
                Indicator = ind.Indicator.ToString(),
                ind.Output,
                Warmup = StrategyPreflightChecker.ResolveWarmupPeriod(ind)
            })
            .ToList();
        // The execution mode decided from the symbols sets the scope for the risk-rule report:
        // portfolio scope in portfolio mode, symbol scope otherwise.
        var executionMode = BacktestExecutionModeResolver.Resolve(symbols);
        var riskRuleCapabilities = StrategyPreflightChecker.ReportRiskRuleCapabilities(
            resolved.StrategyPipeline.Risk.Rules,
            executionMode == BacktestExecutionMode.Portfolio
                ? BacktestRiskRuleCapabilityScope.Portfolio
                : BacktestRiskRuleCapabilityScope.Symbol);

        // Preflight errors come back inside the 200 body as the preflight report. The coverage
        // preparation value is null when preparation was skipped or not needed.
        return Ok(new
        {
            availableCandleCount,
            symbolCandleCounts = candleCounts,
            requiredIndicators,
            preflight = report,
            riskRuleCapabilities,
            coveragePreparationAttempted = coveragePreparationAttempted,
            coveragePreparationMessage = coveragePreparationMessage,
            coverage = coverage,
            coveragePreparation
        });
    }

    [HttpGet("templates")]
    [ProducesResponseType(typeof(IReadOnlyList<StrategyTemplateDescriptor>), StatusCodes.Status200OK)]
    public ActionResult GetTemplates()
    {
        return Ok(BacktestStrategyTemplateCatalog.GetAll());
    }

    /// <summary>
    /// The limit is passed to the store unchanged. Each entry is then copied through
    /// ToListSnapshot.
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(IReadOnlyList<BacktestJobState>), StatusCodes.Status200OK)]
    public ActionResult GetJobs([FromQuery] int limit = 50)
    {
        return Ok(_store.ListRecent(limit).Select(ToListSnapshot));
    }

    /// <summary>
    /// Returns the stored state object in full, Result included, with no feature gate.
    /// </summary>
    [HttpGet("{jobId}")]
    [ProducesResponseType(typeof(object), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public ActionResult GetStatus(string jobId)
    {
        if (!_store.TryGet(jobId, out var state))
        {
            return NotFound(new { message = $"Backtest job '{jobId}' not found." });
        }
        return Ok(state);
    }

    /// <summary>
    /// The order matters: a missing job gives 404 before any gate is checked. Then come the
    /// full-statistics gate and the device binding, and only then the 400 for a job without a
    /// Result.
    /// </summary>
    [HttpGet("{jobId}/statistics")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult> GetStatistics(string jobId, CancellationToken ct)
    {
        if (!_store.TryGet(jobId, out var state))
        {
            return NotFound(new { message = $"Backtest job '{jobId}' not found." });
        }

        var fullStatsAccess = await _featureAccessService.CheckAsync(FeatureGate.FullBacktestStatistics, ct);
        if (!fullStatsAccess.Allowed)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { code = fullStatsAccess.Code, message = fullStatsAccess.Message });
        }

        var deviceBoundCheck = await EnsureCurrentDeviceBoundAsync(ct);
        if (deviceBoundCheck is not null)
        {
            return deviceBoundCheck;
        }

        if (state.Result is null)
        {
            return BadRequest(new { message = $"Backtest job '{jobId}' does not have completed statistics yet." });
        }

        return Ok(state.Result);
    }

    [HttpGet("{jobId}/candles")]
    [ProducesResponseType(typeof(object), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult> GetCandles(string jobId, [FromQuery] string? symbol, CancellationToken ct)
    {
        if (!_store.TryGet(jobId, out var state))
        {
            return NotFound(new { message = $"Backtest job '{jobId}' not found." });
        }

        // Jobs that stored no symbol list fall back to normalizing their single Symbol.
        var symbols = state.Symbols is { Count: > 0 }
            ? state.Symbols
            : BacktestSymbolNormalizer.Normalize(state.Symbol, null);
        // A symbol given in the query is trimmed and upper-cased. Without one, the job's first
        // symbol is used.
        var requestedSymbol = string.IsNullOrWhiteSpace(symbol)
            ? symbols.FirstOrDefault() ?? state.Symbol
            : symbol!.Trim().ToUpperInvariant();

        // The membership check is skipped when the job has no symbols. The blank-value check below
        // still catches a missing symbol.
        if (symbols.Count > 0 && !symbols.Any(item => string.Equals(item, requestedSymbol, StringComparison.OrdinalIgnoreCase)))
        {
            return BadRequest(new { message = $"Symbol '{requestedSymbol}' is not part of backtest job '{jobId}'." });
        }

        if (string.IsNullOrWhiteSpace(requestedSymbol) || string.IsNullOrWhiteSpace(state.Timeframe) || string.IsNullOrWhiteSpace(state.MarketType))
        {
            return BadRequest(new { message = $"Backtest job '{jobId}' does not have candle query metadata." });
        }

        // Candles are read live from the repository over the job's stored window, so the result
        // reflects the repository's current data.
        var candles = await _candleRepository.GetCandlesAsync(
            state.MarketType,
            requestedSymbol,
            state.Timeframe,
            state.Start,
            state.End,
            ct);

        var response = candles.Select(c => new
        {
            openTime = c.OpenTime,
            open = c.Open,
            high = c.High,
            low = c.Low,
            close = c.Close,
            volume = c.Volume,
            closeTime = c.CloseTime
        });

        return Ok(response);
    }

    /// <summary>
    /// Streams progress as server-sent events. The return type is a plain Task, so a 404 has to be
    /// written to the response by hand.
    /// </summary>
    [HttpGet("{jobId}/events")]
    public async Task GetEvents(string jobId, CancellationToken ct)
    {
        if (!_store.TryGet(jobId, out var state))
        {
            Response.StatusCode = StatusCodes.Status404NotFound;
            Response.ContentType = "application/json; charset=utf-8";
            await Response.WriteAsJsonAsync(new { message = $"Backtest job '{jobId}' not found." }, JsonOptions, ct);
            return;
        }

        ConfigureSseHeaders(Response);

        // The first event is built from the stored state, so a client that connects late still
        // gets the current progress.
        var initialProgress = new BacktestProgressEvent(
            jobId,
            state.Status,
            state.Percent,
            state.ProcessedBars,
            state.TotalBars,
            state.Message,
            DateTimeOffset.UtcNow);
        await WriteSseAsync("progress", initialProgress, ct);

        // A job that has already finished sends only that snapshot and closes the stream.
        if (IsTerminalState(state.Status))
        {
            return;
        }

        // Reads the store's event channel for this job.
        var reader = _store.GetEventReader(jobId);
        var heartbeatInterval = TimeSpan.FromSeconds(10);
        using var heartbeatTimer = new PeriodicTimer(heartbeatInterval);

        try
        {
            // The loop ends on cancellation, on a terminal event, or when the channel has
            // completed.
            while (!ct.IsCancellationRequested)
            {
                // Buffered events are sent one after another without waiting for the timer.
                if (reader.TryRead(out var evt))
                {
                    await WriteSseAsync("progress", evt, ct);
                    if (IsTerminalState(evt.Status))
                    {
                        break;
                    }
                    continue;
                }

                // When no event is buffered, the loop waits for the next ten-second tick before
                // checking again. An event that arrives during the wait is sent only after that
                // tick. The ": ping" line is an SSE comment, which clients ignore, and it keeps an
                // idle connection alive. A completed channel has nothing more to send.
                if (reader.Completion.IsCompleted)
                {
                    break;
                }

                await heartbeatTimer.WaitForNextTickAsync(ct);
                await WriteRawAsync(": ping\n\n", ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Client disconnected - normal for SSE.
        }
    }

    /// <summary>
    /// X-Accel-Buffering set to no tells nginx not to buffer the stream. no-cache keeps caches from
    /// holding stale events.
    /// </summary>
    private static void ConfigureSseHeaders(HttpResponse response)
    {
        response.Headers.CacheControl = "no-cache";
        response.Headers.Connection = "keep-alive";
        response.Headers.ContentType = "text/event-stream";
        response.Headers["X-Accel-Buffering"] = "no";
    }

    /// <summary>
    /// Succeeded, Failed and Canceled end the stream; every other status keeps it open.
    /// </summary>
    private static bool IsTerminalState(BacktestJobStatus status)
    {
        return status is BacktestJobStatus.Succeeded
            or BacktestJobStatus.Failed
            or BacktestJobStatus.Canceled;
    }

    /// <summary>
    /// Copies the state field by field but leaves StrategyDefinition and Result unset. List entries
    /// therefore hold no statistics, which stay behind the gated statistics endpoint.
    /// </summary>
    private static BacktestJobState ToListSnapshot(BacktestJobState state)
    {
        return new BacktestJobState
        {
            JobId = state.JobId,
            Status = state.Status,
            MarketType = state.MarketType,
            Symbol = state.Symbol,
            Symbols = state.Symbols,
            Timeframe = state.Timeframe,
            StrategyCode = state.StrategyCode,
            StrategyConfig = state.StrategyConfig,
            StrategyDefinitionId = state.StrategyDefinitionId,
            StrategyAst = state.StrategyAst,
            InitialCapital = state.InitialCapital,
            CapitalManagementType = state.CapitalManagementType,
            FeeRate = state.FeeRate,
            SlippageRate = state.SlippageRate,
            MoneyManagement = state.MoneyManagement,
            FixedAmount = state.FixedAmount,
            Percentage = state.Percentage,
            RiskProfile = state.RiskProfile,
            PositionProtection = state.PositionProtection,
            TradeFilter = state.TradeFilter,
            StrategyOverrides = state.StrategyOverrides,
            FinalExecution = state.FinalExecution,
            PreflightReport = state.PreflightReport,
            Start = state.Start,
            End = state.End,
            TradeStartTime = state.TradeStartTime,
            ActiveIntervals = state.ActiveIntervals,
            Percent = state.Percent,
            ProcessedBars = state.ProcessedBars,
            TotalBars = state.TotalBars,
            Message = state.Message,
            Error = state.Error,
            UpdatedAt = state.UpdatedAt
        };
    }

    /// <summary>
    /// Each JSON line gets its own "data:" prefix, and a blank line ends the event. For example, a
    /// progress payload becomes "event: progress", then "data: {...}", then an empty line.
    /// </summary>
    private async Task WriteSseAsync(string eventName, object payload, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(payload, JsonOptions);
        var sb = new StringBuilder();
        sb.Append("event: ").Append(eventName).Append('\n');
        foreach (var line in json.Split('\n'))
        {
            sb.Append("data: ").Append(line).Append('\n');
        }
        sb.Append('\n');

        await WriteRawAsync(sb.ToString(), ct);
    }

    /// <summary>
    /// Flushing after every write sends each event or ping to the client at once instead of leaving
    /// it in the response buffer.
    /// </summary>
    private async Task WriteRawAsync(string content, CancellationToken ct)
    {
        await Response.WriteAsync(content, ct);
        await Response.Body.FlushAsync(ct);
    }

    /// <summary>
    /// Returns null when the current device may proceed; callers treat any non-null result as an
    /// early return. A 403 carries the device limit, the bound count and the fingerprint.
    /// </summary>
    private async Task<ActionResult?> EnsureCurrentDeviceBoundAsync(CancellationToken ct)
    {
        var result = await _deviceEntitlementService.ValidateCurrentDeviceAsync(HttpContext, ct);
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
    /// Wraps the error in a one-issue preflight report, so clients can show money-management errors
    /// the same way as preflight failures.
    /// </summary>
    private BadRequestObjectResult MoneyManagementConfigurationError(
        string code,
        string message,
        string? field = null)
    {
        var report = new PreflightReport(new[]
        {
            new Dalnono.Domain.Validation.PreflightIssue(
                PreflightSeverity.Error,
                code,
                message,
                Suggestion: "Update the money management configuration and try again.")
        });

        return BadRequest(new
        {
            code,
            message,
            field,
            preflight = report
        });
    }

    /// <summary>
    /// The fallback is 10% of the capital, rounded to 2 places, at least 1 and normally below the
    /// capital. Capital 0 becomes 10000 and gives 1000. Capital 5 gives 1. Capital 0.5 gives 1 as
    /// well, because the result never drops below 1.
    /// </summary>
    private static decimal ResolveFallbackBaseOrderSize(decimal initialCapital)
    {
        var normalizedCapital = initialCapital > 0m ? initialCapital : 10000m;
        var baseOrderSize = Math.Max(1m, Math.Round(normalizedCapital * 0.1m, 2));
        return baseOrderSize < normalizedCapital
            ? baseOrderSize
            : Math.Max(1m, normalizedCapital - 1m);
    }

    private static decimal NormalizeRate(decimal? value)
    {
        return value is > 0m ? value.Value : 0m;
    }

    /// <summary>
    /// Returns null when no unsupported rule types are found, and otherwise a 400 listing those
    /// types.
    /// </summary>
    private static ActionResult? ValidateRiskRulesForBacktest(JsonElement? riskRules)
    {
        var unsupportedRuleTypes = BacktestExecutionConfigMerger.ValidateRawRiskRules(riskRules);
        if (unsupportedRuleTypes is null || unsupportedRuleTypes.Count <= 0)
        {
            return null;
        }

        return new BadRequestObjectResult(new
        {
            code = "unsupported_backtest_risk_rule",
            message = "One or more risk rule types are not supported by the current backtest runtime.",
            unsupportedRuleTypes
        });
    }
}
