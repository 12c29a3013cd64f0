/*
 * Serves the HTTP API for live strategy bots held by LiveStrategyBotManager. Read endpoints return
 * bot snapshots, orders, trades and candles. Write endpoints register, unregister and
 * emergency-stop bots, and cancel orders, reconcile, resume protection or recover market data
 * behind a device-binding filter. The candle endpoint merges the bot's in-memory candles with
 * repository history, and with Binance spot or OKX REST klines when the stored history does not
 * reach the window end. Registration runs a fixed chain of mode, feature, quota, safety and device
 * gates, and only then calls RegisterAsync, so a rejected request changes no bot state.
 */
using System.Net.Http;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Market.Repositories;
using Dalnono.Host.Cloud.Abstractions;
using Dalnono.Host.Features;
using Dalnono.Host.Filters;
using Dalnono.Host.LiveTrading;
using Dalnono.LiveTrading;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;
using Dalnono.LiveTrading.Money;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Globalization;
using System.Text.Json;

namespace Dalnono.Host.Controllers;

[ApiController]
[Route("api/live/runtime/strategy-bots")]
public sealed class LiveStrategyBotsController : ControllerBase
{
    private readonly LiveStrategyBotManager _botManager;
    private readonly ICandleRepository _candleRepository;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<LiveTradingExecutionOptions> _executionOptions;
    private readonly LiveTradingSafetySettingsStore _safetySettingsStore;
    private readonly IFeatureAccessService _featureAccessService;
    private readonly LiveBotQuotaValidator _quotaValidator;
    private readonly ILogger<LiveStrategyBotsController> _logger;
    private readonly IDeviceEntitlementService _deviceEntitlementService;
    /// <summary>
    /// Optional service; when it is null, RecoverMarket answers 503 instead of attempting recovery.
    /// </summary>
    private readonly IMarketRecoveryService? _marketRecoveryService;

    /// <summary>
    /// The null default on marketRecoveryService lets the controller be built without that service.
    /// Every other dependency is stored as given, with no checks.
    /// </summary>
    public LiveStrategyBotsController(
        LiveStrategyBotManager botManager,
        ICandleRepository candleRepository,
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<LiveTradingExecutionOptions> executionOptions,
        LiveTradingSafetySettingsStore safetySettingsStore,
        IFeatureAccessService featureAccessService,
        LiveBotQuotaValidator quotaValidator,
        ILogger<LiveStrategyBotsController> logger,
        IDeviceEntitlementService deviceEntitlementService,
        IMarketRecoveryService? marketRecoveryService = null)
    {
        _botManager = botManager;
        _candleRepository = candleRepository;
        _httpClientFactory = httpClientFactory;
        _executionOptions = executionOptions;
        _safetySettingsStore = safetySettingsStore;
        _featureAccessService = featureAccessService;
        _quotaValidator = quotaValidator;
        _logger = logger;
        _deviceEntitlementService = deviceEntitlementService;
        _marketRecoveryService = marketRecoveryService;
    }

    [HttpGet]
    public IActionResult GetBots()
    {
        // Returns the manager's current list unchanged; an empty list is still 200.
        return Ok(_botManager.GetAll());
    }

    [HttpGet("{botId}")]
    public IActionResult GetBot(string botId)
    {
        var bot = _botManager.Get(botId);
        // Whether the id match ignores case is decided inside the manager, not here.
        return bot is null ? NotFound() : Ok(bot);
    }

    [HttpGet("{botId}/orders")]
    public IActionResult GetOrders(string botId)
    {
        var bot = _botManager.Get(botId);
        return bot is null ? NotFound() : Ok(bot.OrderSummaries);
    }

    [HttpGet("{botId}/trades")]
    public IActionResult GetTrades(string botId)
    {
        var bot = _botManager.Get(botId);
        return bot is null ? NotFound() : Ok(bot.RecentTrades);
    }

    /// <summary>
    /// Returns at most limit candles, oldest first, and when beforeOpenTime is given, only those
    /// opening strictly before it. Sources in order of precedence: the bot's live candle cache, the
    /// candle repository, then the exchange REST API.
    /// </summary>
    [HttpGet("{botId}/candles")]
    public async Task<IActionResult> GetCandles(
        string botId,
        [FromQuery] int limit = 120,
        [FromQuery] string? symbol = null,
        [FromQuery] string? timeframe = null,
        [FromQuery] DateTimeOffset? beforeOpenTime = null,
        CancellationToken cancellationToken = default)
    {
        var bot = _botManager.Get(botId);
        if (bot is null)
        {
            return NotFound();
        }

        // Bounds the page size, so limit=0 becomes 1 and limit=1000 becomes 500.
        limit = Math.Clamp(limit, 1, 500);
        // Falls back to the single Subscription when Subscriptions is null or empty. The first
        // entry supplies the default symbol.
        var subscriptions = bot.Subscriptions is { Count: > 0 } ? bot.Subscriptions : [bot.Subscription];
        // The symbol is trimmed and upper-cased for the repository and exchange calls; the
        // subscription match below ignores case anyway.
        var requestedSymbol = string.IsNullOrWhiteSpace(symbol)
            ? subscriptions[0].Symbol
            : symbol.Trim().ToUpperInvariant();
        var requestedSubscription = subscriptions.FirstOrDefault(item =>
            string.Equals(item.Symbol, requestedSymbol, StringComparison.OrdinalIgnoreCase));
        // Only symbols the bot subscribes to can be queried; any other symbol gets 400 before any
        // data access.
        if (requestedSubscription is null)
        {
            return BadRequest(new
            {
                message = $"Symbol '{requestedSymbol}' is not part of bot '{botId}'.",
            });
        }

        // The timeframe is only trimmed, not case-folded, because "1M" (months) and "1m" (minutes)
        // resolve to different intervals.
        var requestedTimeframe = string.IsNullOrWhiteSpace(timeframe)
            ? requestedSubscription.Timeframe
            : timeframe.Trim();
        // The live cache is used only for the bot's own timeframe. The case-insensitive name check
        // alone would accept "1M" for "1m", so the interval comparison rejects that pair. At least
        // 500 cached candles are asked for, so the beforeOpenTime filter can still leave enough of
        // them. A null cache becomes empty.
        var botCandles = string.Equals(requestedTimeframe, requestedSubscription.Timeframe, StringComparison.OrdinalIgnoreCase)
            && ResolveInterval(requestedTimeframe) == ResolveInterval(requestedSubscription.Timeframe)
            ? _botManager.GetRecentCandles(botId, Math.Max(limit, 500), requestedSymbol) ?? Array.Empty<Candle>()
            : Array.Empty<Candle>();
        var recentCandles = botCandles
            .Where(candle => !beforeOpenTime.HasValue || candle.OpenTime < beforeOpenTime.Value)
            .ToList();
        // Keyed by open time. Cached bot candles go in first, and later sources only fill missing
        // keys, so live data wins on any overlap.
        var mergedCandles = new Dictionary<DateTimeOffset, Candle>();
        foreach (var candle in recentCandles)
        {
            mergedCandles[candle.OpenTime] = candle;
        }

        var interval = ResolveInterval(requestedTimeframe);
        // The history window spans at least 240 intervals. For example, limit=120 on a 1h
        // timeframe gives 360 intervals, about 15 days back from end.
        var requestedWindowCount = Math.Max(limit * 3, 240);
        // The window ends at beforeOpenTime, else at the close time of the last element of the
        // cached list, else at the current UTC time.
        var end = beforeOpenTime
            ?? (recentCandles.Count > 0 ? recentCandles[^1].CloseTime : DateTimeOffset.UtcNow);
        var start = end - TimeSpan.FromTicks(interval.Ticks * requestedWindowCount);

        var historicalCandles = await _candleRepository.GetCandlesAsync(
            requestedSubscription.MarketType,
            requestedSymbol,
            requestedTimeframe,
            start,
            end,
            cancellationToken);

        // Coverage counts as sufficient when the newest stored close is no earlier than one
        // interval before end. With end 12:00 on 1h, a close at 11:00 or later skips the exchange
        // call.
        if (!HasCandleCoverageThrough(historicalCandles, end, interval))
        {
            // Passes the requested timeframe to the exchange, plus limit rather than the window
            // count, so at most one exchange page is fetched.
            var exchangeCandles = await FetchExchangeCandlesAsync(requestedSubscription with { Timeframe = requestedTimeframe }, limit, beforeOpenTime, cancellationToken);
            if (exchangeCandles.Count > 0)
            {
                // The exchange rows are appended after the repository rows, so GroupBy(...).Last()
                // keeps the exchange version of any duplicate open time. The result is then
                // re-sorted by open time.
                historicalCandles = historicalCandles
                    .Concat(exchangeCandles)
                    .GroupBy(candle => candle.OpenTime)
                    .Select(group => group.Last())
                    .OrderBy(candle => candle.OpenTime)
                    .ToList();
            }
        }

        // Historical candles only fill open times the live cache did not already supply.
        foreach (var candle in historicalCandles)
        {
            if (!mergedCandles.ContainsKey(candle.OpenTime))
            {
                mergedCandles[candle.OpenTime] = candle;
            }
        }

        // Re-applies the strict before-filter, because repository and exchange results may include
        // candles at or after the bound. Sorting ascending and taking the last limit returns the
        // newest candles.
        var mergedList = mergedCandles.Values
            .Where(candle => !beforeOpenTime.HasValue || candle.OpenTime < beforeOpenTime.Value)
            .OrderBy(candle => candle.OpenTime)
            .TakeLast(limit)
            .ToList();

        // The response projects only times and OHLCV, dropping quote volume, trade counts and
        // identity fields.
        return Ok(mergedList
            .Select(candle => new
            {
                openTime = candle.OpenTime,
                closeTime = candle.CloseTime,
                open = candle.Open,
                high = candle.High,
                low = candle.Low,
                close = candle.Close,
                volume = candle.Volume,
            }));
    }

    /// <summary>
    /// Uses the maximum close time rather than the last element, so the input order does not
    /// matter. An empty list always counts as not covered.
    /// </summary>
    private static bool HasCandleCoverageThrough(
        IReadOnlyList<Candle> candles,
        DateTimeOffset end,
        TimeSpan interval)
    {
        if (candles.Count == 0)
        {
            return false;
        }

        var latestClose = candles.Max(candle => candle.CloseTime);
        return latestClose >= end - interval;
    }

    /// <summary>
    /// Exchange names match case-insensitively. Any exchange other than binance or okx yields an
    /// empty list, leaving the caller with repository data only.
    /// </summary>
    private async Task<IReadOnlyList<Candle>> FetchExchangeCandlesAsync(
        LiveCandleSubscription subscription,
        int limit,
        DateTimeOffset? beforeOpenTime,
        CancellationToken cancellationToken)
    {
        if (string.Equals(subscription.Exchange, "binance", StringComparison.OrdinalIgnoreCase))
        {
            return await FetchBinanceCandlesAsync(subscription, limit, beforeOpenTime, cancellationToken);
        }

        if (string.Equals(subscription.Exchange, "okx", StringComparison.OrdinalIgnoreCase))
        {
            return await FetchOkxCandlesAsync(subscription, limit, beforeOpenTime, cancellationToken);
        }

        return Array.Empty<Candle>();
    }

    /// <summary>
    /// Fetches only spot klines; every other market type returns an empty list without a request.
    /// </summary>
    private async Task<IReadOnlyList<Candle>> FetchBinanceCandlesAsync(
        LiveCandleSubscription subscription,
        int limit,
        DateTimeOffset? beforeOpenTime,
        CancellationToken cancellationToken)
    {
        if (!string.Equals(subscription.MarketType, "spot", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<Candle>();
        }

        // The request size is kept between 10 and 500, so limit=5 still asks Binance for 10 rows.
        var safeLimit = Math.Clamp(limit, 10, 500);
        var client = _httpClientFactory.CreateClient();
        // The public live REST host (or its configured override) is always used, whatever
        // environment the bot trades in.
        var baseUrl = BinanceEndpointResolver.ResolveSpotPublicRestBaseUrl(ExchangeEnvironment.Live, _executionOptions.CurrentValue.Binance);
        // The timeframe is sent to Binance exactly as stored; only URL escaping is applied.
        var url = $"{baseUrl}/api/v3/klines?symbol={Uri.EscapeDataString(subscription.Symbol)}&interval={Uri.EscapeDataString(subscription.Timeframe)}&limit={safeLimit}";
        if (beforeOpenTime.HasValue)
        {
            // endTime is sent in Unix milliseconds. The caller's strict before-filter removes any
            // candle at the bound.
            url += $"&endTime={beforeOpenTime.Value.ToUnixTimeMilliseconds()}";
        }

        using var response = await client.GetAsync(url, cancellationToken);
        // A non-success status yields no candles, so the endpoint falls back to whatever the
        // repository returned.
        if (!response.IsSuccessStatusCode)
        {
            return Array.Empty<Candle>();
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        var candles = new List<Candle>();
        // Each kline row must be an array of at least 11 items, otherwise it is skipped. Indexes 0
        // and 6 are open and close times in milliseconds, 1–5 are OHLCV, 7 is quote volume, 8 is
        // trade count, and 9–10 are taker-buy volumes.
        foreach (var element in document.RootElement.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() < 11)
            {
                continue;
            }

            candles.Add(new Candle
            {
                Market = subscription.MarketType,
                Symbol = subscription.Symbol,
                Interval = subscription.Timeframe,
                OpenTime = DateTimeOffset.FromUnixTimeMilliseconds(element[0].GetInt64()),
                Open = ParseDecimal(element[1]),
                High = ParseDecimal(element[2]),
                Low = ParseDecimal(element[3]),
                Close = ParseDecimal(element[4]),
                Volume = ParseDecimal(element[5]),
                CloseTime = DateTimeOffset.FromUnixTimeMilliseconds(element[6].GetInt64()),
                QuoteAssetVolume = ParseDecimal(element[7]),
                TradeCount = element[8].GetInt64(),
                TakerBuyBaseAssetVolume = ParseDecimal(element[9]),
                TakerBuyQuoteAssetVolume = ParseDecimal(element[10]),
            });
        }

        return candles;
    }

    /// <summary>
    /// Unlike the Binance path, no market-type check is made; the market type only shapes the
    /// instrument id.
    /// </summary>
    private async Task<IReadOnlyList<Candle>> FetchOkxCandlesAsync(
        LiveCandleSubscription subscription,
        int limit,
        DateTimeOffset? beforeOpenTime,
        CancellationToken cancellationToken)
    {
        // The request size is kept between 10 and 300.
        var safeLimit = Math.Clamp(limit, 10, 300);
        var client = _httpClientFactory.CreateClient();
        var instId = NormalizeOkxInstrumentId(subscription.Symbol, subscription.MarketType);
        // OKX bar names are case-sensitive: minutes (and months) as given, hours, days and weeks in upper case (1h -> 1H).
        var bar = subscription.Timeframe.EndsWith('m') || subscription.Timeframe.EndsWith('M') ? subscription.Timeframe : subscription.Timeframe.ToUpperInvariant();
        // The base URL comes from the current OKX options, with any trailing slash removed before
        // the path is appended.
        var url = $"{_executionOptions.CurrentValue.Okx.BaseUrl.TrimEnd('/')}/api/v5/market/candles?instId={Uri.EscapeDataString(instId)}&bar={Uri.EscapeDataString(bar)}&limit={safeLimit}";
        if (beforeOpenTime.HasValue)
        {
            // OKX's after parameter pages toward candles older than the given millisecond
            // timestamp.
            url += $"&after={beforeOpenTime.Value.ToUnixTimeMilliseconds()}";
        }

        using var response = await client.GetAsync(url, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return Array.Empty<Candle>();
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        // OKX rows are nested under a "data" array; when it is missing or not an array, no candles
        // are returned.
        if (!document.RootElement.TryGetProperty("data", out var dataElement) || dataElement.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<Candle>();
        }

        var candles = new List<Candle>();
        foreach (var element in dataElement.EnumerateArray())
        {
            // Rows need at least 9 items. Index 0 is the open timestamp string, 1–5 are OHLCV and
            // 7 is quote volume. Indexes 6 and 8 are read nowhere.
            if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() < 9)
            {
                continue;
            }

            // OKX sends timestamps as strings, so long.Parse is used; a non-numeric value throws
            // here.
            var openTime = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(element[0].GetString()!));
            // The close time is derived as open plus interval minus one tick, so a 1h candle
            // opening at 10:00 closes at 10:59:59.9999999. Trade count and taker volumes are zero
            // because these rows carry no such fields.
            candles.Add(new Candle
            {
                Market = subscription.MarketType,
                Symbol = subscription.Symbol,
                Interval = subscription.Timeframe,
                OpenTime = openTime,
                Open = ParseDecimal(element[1]),
                High = ParseDecimal(element[2]),
                Low = ParseDecimal(element[3]),
                Close = ParseDecimal(element[4]),
                Volume = ParseDecimal(element[5]),
                CloseTime = openTime.Add(ResolveInterval(subscription.Timeframe)).AddTicks(-1),
                QuoteAssetVolume = ParseDecimal(element[7]),
                TradeCount = 0,
                TakerBuyBaseAssetVolume = 0m,
                TakerBuyQuoteAssetVolume = 0m,
            });
        }

        // Sorted ascending whatever order the response used, so callers get the same ordering as
        // the Binance path.
        return candles.OrderBy(candle => candle.OpenTime).ToList();
    }

    /// <summary>
    /// Maps compact symbols to OKX instrument ids. A dashed symbol is only upper-cased. "btcusdt"
    /// with swap becomes "BTC-USDT-SWAP", "ETHUSDC" with spot becomes "ETH-USDC", and any other
    /// quote currency is returned upper-cased with no dash.
    /// </summary>
    private static string NormalizeOkxInstrumentId(string symbol, string marketType)
    {
        if (symbol.Contains('-'))
        {
            return symbol.ToUpperInvariant();
        }

        if (string.Equals(marketType, "swap", StringComparison.OrdinalIgnoreCase) && symbol.EndsWith("USDT", StringComparison.OrdinalIgnoreCase))
        {
            return symbol[..^4].ToUpperInvariant() + "-USDT-SWAP";
        }

        if (string.Equals(marketType, "swap", StringComparison.OrdinalIgnoreCase) && symbol.EndsWith("USDC", StringComparison.OrdinalIgnoreCase))
        {
            return symbol[..^4].ToUpperInvariant() + "-USDC-SWAP";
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
    /// Converts a timeframe name to a span. An upper-case "M" suffix means 30-day months, so "3M"
    /// gives 90 days, and a bad month count gives 30 days. Other names are lower-cased, so "4H"
    /// gives 4 hours and "2w" gives 14 days. Blank input, a non-positive or unparsable count, a
    /// bare suffix such as "m", or an unknown suffix all give 1 minute.
    /// </summary>
    private static TimeSpan ResolveInterval(string timeframe)
    {
        if (string.IsNullOrWhiteSpace(timeframe))
        {
            return TimeSpan.FromMinutes(1);
        }

        var normalized = timeframe.Trim();
        if (normalized.EndsWith("M", StringComparison.Ordinal))
        {
            return int.TryParse(normalized[..^1], out var monthCount) && monthCount > 0
                ? TimeSpan.FromDays(monthCount * 30)
                : TimeSpan.FromDays(30);
        }

        normalized = normalized.ToLowerInvariant();
        var suffix = normalized[^1];
        return int.TryParse(normalized[..^1], out var count) && count > 0
            ? suffix switch
            {
                'm' => TimeSpan.FromMinutes(count),
                'h' => TimeSpan.FromHours(count),
                'd' => TimeSpan.FromDays(count),
                'w' => TimeSpan.FromDays(count * 7),
                _ => TimeSpan.FromMinutes(1),
            }
            : TimeSpan.FromMinutes(1);
    }

    /// <summary>
    /// Strings are parsed with invariant culture and Float style: decimal point, sign and exponent
    /// are allowed, thousands separators are not. JSON numbers go through GetDecimal. Any other
    /// kind, and any unparsable string, become 0.
    /// </summary>
    private static decimal ParseDecimal(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String when decimal.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) => value,
            JsonValueKind.Number => element.GetDecimal(),
            _ => 0m,
        };
    }

    /// <summary>
    /// Each gate below returns early, and all of them run before RegisterAsync, so a rejected
    /// request registers nothing. The order is: execution mode, advanced-strategy access,
    /// multi-symbol access, symbol quota, execution safety, exchange presence, bot quota, device
    /// binding.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> RegisterBot(
        [FromBody] RegisterLiveStrategyBotRequest request,
        CancellationToken cancellationToken)
    {
        // Any mode other than blank or "paper" (case-insensitive) is refused here with
        // saved_bot_launch_required.
        var legacyRuntimeLaunchError = ValidateLegacyRuntimeLaunchSafety(request.ExecutionMode);
        if (legacyRuntimeLaunchError is not null)
        {
            return BadRequest(new { code = legacyRuntimeLaunchError.Code, message = legacyRuntimeLaunchError.Message });
        }

        // Becomes true for advanced strategies, multi-symbol bots, or a new bot id when bots
        // already exist; device binding is then checked just before registration.
        var requiresDevice = false;
        if (FeatureAccessHelpers.IsAdvancedStrategyRequest(request.StrategyTemplateId, request.StrategyConfig))
        {
            var advancedAccess = await _featureAccessService.CheckAsync(FeatureGate.AdvancedStrategies, cancellationToken);
            if (!advancedAccess.Allowed)
            {
                return StatusCode(StatusCodes.Status403Forbidden, new
                {
                    code = advancedAccess.Code,
                    message = advancedAccess.Message,
                });
            }

            requiresDevice = true;
        }
        // More than one symbol after normalization requires the MultiSymbolBot feature.
        if (LiveStrategySymbolNormalizer.Normalize(request.Symbol, request.Symbols).Count > 1)
        {
            var multiSymbolAccess = await _featureAccessService.CheckAsync(FeatureGate.MultiSymbolBot, cancellationToken);
            if (!multiSymbolAccess.Allowed)
            {
                return StatusCode(StatusCodes.Status403Forbidden, new
                {
                    code = multiSymbolAccess.Code,
                    message = multiSymbolAccess.Message,
                });
            }

            requiresDevice = true;
        }
        // Feature access alone is not enough; the plan's per-bot symbol count is checked next.
        var botSymbolResult = await ValidateBotSymbolQuotaAsync(request.Symbol, request.Symbols, cancellationToken);
        if (botSymbolResult is not null)
        {
            return botSymbolResult;
        }

        var safetyError = ValidateExecutionSafety(request);
        if (safetyError is not null)
        {
            return BadRequest(new { code = safetyError.Code, message = safetyError.Message });
        }

        // The exchange is only trimmed. A blank value gets 400 because the bot quota is counted
        // per exchange.
        var quotaExchange = ResolveCandidateExchangeForQuota(request);
        if (string.IsNullOrWhiteSpace(quotaExchange))
        {
            return BadRequest(new
            {
                code = "bot_register_exchange_required",
                message = "Exchange is required before registering a strategy bot.",
                exchange = request.Exchange,
                executionMode = request.ExecutionMode ?? "paper",
            });
        }

        // When the quota is denied, the 403 body carries the quota and plan fields so the client
        // can show the current limits.
        var quotaResult = await _quotaValidator.ValidateAsync(request.BotId, quotaExchange, request.ExecutionMode, cancellationToken);
        if (!quotaResult.Allowed)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new
            {
                code = quotaResult.ErrorCode,
                message = quotaResult.ErrorMessage,
                currentBotCount = quotaResult.CurrentBotCount,
                maxBotCount = quotaResult.MaxBotCount,
                currentExchanges = quotaResult.CurrentExchanges,
                maxExchanges = quotaResult.MaxExchanges,
                planTier = quotaResult.PlanTier,
                planName = quotaResult.PlanName,
                isMember = quotaResult.IsMember,
                failureKind = quotaResult.FailureKind.ToString(),
            });
        }

        var existingBots = _botManager.GetAll();
        // Ids are compared ignoring case, so "Bot1" re-registers an existing "bot1" instead of
        // counting as new.
        var isNewBotRegistration = !existingBots.Any(item =>
            string.Equals(item.BotId, request.BotId, StringComparison.OrdinalIgnoreCase));
        if (existingBots.Count > 0 && isNewBotRegistration)
        {
            // At least one bot is already configured → this is not the first-ever bring-up.
            // Any NEW bot ID inherits the device-gated path so multi-device editing of a new
            // bot from a fresh device with no local key is stopped before mutating state.
            // Re-registering an existing bot (same ID overwrite) is intentionally exempt
            // because it does not add new persistent state.
            requiresDevice = true;
        }

        // The device check runs after all quota checks, and only for the cases flagged above.
        if (requiresDevice)
        {
            var deviceGateResult = await EnsureCurrentDeviceBoundAsync(cancellationToken);
            if (deviceGateResult is not null)
            {
                return deviceGateResult;
            }
        }

        LiveStrategyBotSnapshot snapshot;
        try
        {
            // Money-management errors map to 400 with their own code. An InvalidOperationException
            // maps to 400 only when its message carries a known preflight code; any other
            // exception passes through the when filter uncaught.
            snapshot = await _botManager.RegisterAsync(request.ToDefinition(), cancellationToken);
        }
        catch (RobotMoneyManagementException ex)
        {
            return BadRequest(new { code = ex.Code, message = ex.Message });
        }
        catch (InvalidOperationException ex) when (MapPreflightValidationError(ex) is { } preflight)
        {
            return BadRequest(new { code = preflight.Code, message = preflight.Message });
        }

        return Ok(new { status = "strategy-bot-registered", snapshot.BotId, snapshot.StrategyTemplateId });
    }

    /// <summary>
    /// Matches case-insensitive substrings of the message; a null or unmatched message returns
    /// null, so the exception keeps propagating.
    /// </summary>
    private static SafetyValidationError? MapPreflightValidationError(InvalidOperationException exception)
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

        return null;
    }

    /// <summary>
    /// Blank modes count as paper. Only paper passes; every other mode gets the
    /// saved_bot_launch_required error.
    /// </summary>
    internal static SafetyValidationError? ValidateLegacyRuntimeLaunchSafety(string? executionMode)
    {
        var normalizedMode = string.IsNullOrWhiteSpace(executionMode)
            ? "paper"
            : executionMode.Trim();

        if (string.Equals(normalizedMode, "paper", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return new SafetyValidationError(
            "saved_bot_launch_required",
            "Live/testnet bot must be launched from a saved bot definition so credential environment and marketType can be validated.");
    }

    /// <summary>
    /// Returns null to let registration continue. The plan's limit is floored at 1. For example,
    /// with a limit of 3 and 5 symbols, an allowed user gets bot_symbol_quota_exceeded; a limit of
    /// 1 or denied access gets membership_required_multi_symbol_bot.
    /// </summary>
    private async Task<IActionResult?> ValidateBotSymbolQuotaAsync(
        string symbol,
        IReadOnlyList<string>? symbols,
        CancellationToken cancellationToken)
    {
        var normalizedSymbols = LiveStrategySymbolNormalizer.Normalize(symbol, symbols);
        if (normalizedSymbols.Count <= 1)
        {
            return null;
        }

        var access = await _featureAccessService.CheckAsync(FeatureGate.MultiSymbolBot, cancellationToken);
        var maxSymbols = Math.Max(1, FeatureAccessHelpers.ResolveMaxBotSymbolsPerBot(access.Authorization.Membership));
        if (normalizedSymbols.Count <= maxSymbols)
        {
            return null;
        }

        var code = maxSymbols <= 1 || !access.Allowed
            ? "membership_required_multi_symbol_bot"
            : "bot_symbol_quota_exceeded";
        var message = maxSymbols <= 1
            ? "Current plan supports one symbol per bot. Upgrade to configure multiple symbols."
            : $"Current plan allows up to {maxSymbols} symbols per bot.";
        return StatusCode(StatusCodes.Status403Forbidden, new
        {
            code,
            message,
            maxSymbols,
            requestedSymbols = normalizedSymbols.Count,
        });
    }

    /// <summary>
    /// A null result means the manager had nothing to stop, answered with 200 already_stopped and
    /// zero counts.
    /// </summary>
    [HttpDelete("{botId}")]
    public async Task<IActionResult> UnregisterBot(
        string botId,
        CancellationToken cancellationToken)
    {
        var result = await _botManager.UnregisterAsync(botId, cancellationToken);

        if (result is null)
        {
            return Ok(new
            {
                status = "already_stopped",
                botId,
                fullyStopped = true,
                ordersCancelled = 0,
                ordersFailed = 0,
                positionClosed = false,
                positionCloseFailed = false,
                errors = Array.Empty<string>(),
            });
        }

        // Logging happens before the status is chosen, so incomplete stops reach the log as
        // warnings whichever response is sent.
        LogStopResult(result, "DELETE unregister");

        // 一致性契约：FullyStopped=false 时强制返回 409 Conflict，避免 HTTP 200 假象。
        // 客户端不再能仅凭状态码误判"已停止"。
        if (!result.FullyStopped)
        {
            return Conflict(result);
        }

        return Ok(result);
    }

    [HttpPost("{botId}/emergency-stop")]
    public async Task<IActionResult> EmergencyStop(
        string botId,
        CancellationToken cancellationToken)
    {
        // Answers 200 whether or not the stop completed; the caller must read FullyStopped in the
        // body.
        var result = await _botManager.EmergencyStopAsync(botId, cancellationToken);
        LogStopResult(result, "POST emergency-stop");
        return Ok(result);
    }

    [HttpPost("emergency-stop-all")]
    public async Task<IActionResult> EmergencyStopAll(CancellationToken cancellationToken)
    {
        // Each per-bot result is logged on its own, so one incomplete bot shows as a separate
        // warning.
        var result = await _botManager.EmergencyStopAllAsync(cancellationToken);
        foreach (var r in result.Results)
        {
            LogStopResult(r, "POST emergency-stop-all");
        }
        return Ok(result);
    }

    /// <summary>
    /// A full stop logs at information level with the cancelled-order count. Otherwise a warning
    /// carries every counter, errors joined by "; ", and a child summary such as
    /// "id[FC=…,PCF=…,OF=…]", or "(none)" when there are no children.
    /// </summary>
    private void LogStopResult(EmergencyStopResult r, string source)
    {
        if (r.FullyStopped)
        {
            _logger.LogInformation(
                "Emergency stop OK. Source={Source} BotId={BotId} Symbol={Symbol} Exchange={Exchange} OrdersCancelled={OrdersCancelled}",
                source, r.BotId, r.Symbol, r.Exchange, r.OrdersCancelled);
            return;
        }

        var childSummary = r.ChildResults is null || r.ChildResults.Count == 0
            ? "(none)"
            : string.Join(", ", r.ChildResults.Select(c =>
                $"{c.BotId}[FC={c.FullyStopped},PCF={c.PositionCloseFailed},OF={c.OrdersFailed}]"));

        _logger.LogWarning(
            "Emergency stop INCOMPLETE. Source={Source} BotId={BotId} Symbol={Symbol} Exchange={Exchange} OrdersCancelled={OrdersCancelled} OrdersFailed={OrdersFailed} PositionClosed={PositionClosed} PositionCloseFailed={PositionCloseFailed} FullyStopped={FullyStopped} ChildCount={ChildCount} Errors={Errors} Children={ChildSummary}",
            source, r.BotId, r.Symbol, r.Exchange,
            r.OrdersCancelled, r.OrdersFailed, r.PositionClosed, r.PositionCloseFailed,
            r.FullyStopped, r.ChildResults?.Count ?? 0,
            string.Join("; ", r.Errors), childSummary);
    }

    /// <summary>
    /// RequireCurrentDeviceBound runs before the action; a null snapshot from the manager becomes
    /// 404.
    /// </summary>
    [HttpPost("{botId}/orders/{localOrderId}/cancel")]
    [RequireCurrentDeviceBound]
    public async Task<IActionResult> CancelOrder(
        string botId,
        string localOrderId,
        CancellationToken cancellationToken)
    {
        var snapshot = await _botManager.CancelOrderAsync(botId, localOrderId, cancellationToken);
        return snapshot is null ? NotFound() : Ok(snapshot);
    }

    /// <summary>
    /// A null reconciliation from the manager becomes 404.
    /// </summary>
    [HttpPost("{botId}/reconcile")]
    [RequireCurrentDeviceBound]
    public async Task<IActionResult> ReconcileBot(
        string botId,
        CancellationToken cancellationToken)
    {
        var reconciliation = await _botManager.ReconcileAsync(botId, cancellationToken);
        return reconciliation is null ? NotFound() : Ok(reconciliation);
    }

    /// <summary>
    /// Behind the same device filter; a null snapshot becomes 404.
    /// </summary>
    [HttpPost("{botId}/resume-protection")]
    [RequireCurrentDeviceBound]
    public async Task<IActionResult> ResumeProtection(
        string botId,
        CancellationToken cancellationToken)
    {
        var snapshot = await _botManager.ResumeProtectionAsync(botId, cancellationToken);
        return snapshot is null ? NotFound() : Ok(snapshot);
    }

    /// <summary>
    /// 恢复 market public data（candle WS / recent-candle fetcher）。
    /// 这是 market data plane 的独立恢复 —— 不会恢复 trading。
    /// 必须 paired device owner；pending / revoked device 调用走 RequireCurrentDeviceBound 返回 403。
    /// </summary>
    [HttpPost("{botId}/market-recovery")]
    [RequireCurrentDeviceBound]
    public async Task<IActionResult> RecoverMarket(
        string botId,
        CancellationToken cancellationToken)
    {
        // Without a recovery service, answers 503 with serviceUnavailable and makes no recovery
        // attempt.
        if (_marketRecoveryService is null)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new
            {
                succeeded = false,
                reasonCode = "serviceUnavailable",
            });
        }

        var result = await _marketRecoveryService.RecoverAsync(botId, cancellationToken);
        var response = new
        {
            succeeded = result.Succeeded,
            status = result.Status,
            reasonCode = result.ReasonCode,
            durationMs = result.DurationMs,
            transportRecovered = result.TransportRecovered,
            tradingReady = result.TradingReady,
        };

        // Only botNotFound (404) and botNotRunning (409) change the status. Every other reason
        // code, including failed recoveries, is returned as 200 with succeeded in the body.
        return result.ReasonCode switch
        {
            "botNotFound" => NotFound(response),
            "botNotRunning" => Conflict(response),
            _ => Ok(response),
        };
    }

    /// <summary>
    /// Returns null when the current device is allowed; otherwise a 403 whose body mirrors the
    /// entitlement result, including the device counts and fingerprint.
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
            deviceFingerprint = result.DeviceFingerprint,
        });
    }

    /// <summary>
    /// Paper mode, including a blank mode, passes. Any other mode needs AllowRealTrading, and when
    /// confirmation is required, the trimmed ConfirmationText must equal the language-specific
    /// expected text exactly (ordinal). Options are read through CurrentValue on each call.
    /// </summary>
    private SafetyValidationError? ValidateExecutionSafety(RegisterLiveStrategyBotRequest request)
    {
        var mode = string.IsNullOrWhiteSpace(request.ExecutionMode) ? "paper" : request.ExecutionMode.Trim();
        if (string.Equals(mode, "paper", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var safety = _executionOptions.CurrentValue.Safety;
        if (!safety.AllowRealTrading)
        {
            return new SafetyValidationError(
                "real_trading_disabled",
                $"Execution mode '{mode}' is blocked because real trading is disabled in server configuration.");
        }

        if (safety.RequireExplicitConfirmation)
        {
            var expectedConfirmation = _safetySettingsStore.ResolveExpectedConfirmationText(request.LanguageCode);
            var providedConfirmation = request.ConfirmationText?.Trim() ?? string.Empty;
            if (!string.Equals(expectedConfirmation, providedConfirmation, StringComparison.Ordinal))
            {
                return new SafetyValidationError(
                    "confirmation_failed",
                    $"Real trading confirmation failed. Submit the exact confirmation text: {expectedConfirmation}");
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the trimmed Exchange, or null when it is blank; no other request field is consulted.
    /// </summary>
    private static string? ResolveCandidateExchangeForQuota(RegisterLiveStrategyBotRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.Exchange))
        {
            return request.Exchange.Trim();
        }

        return null;
    }
}
