/*
 * Checks whether the exchange endpoints that bots will need can be reached before those bots
 * start, and whether the endpoints return usable data. Each bot request becomes up to four check
 * keys: public REST, public market WebSocket, private user WebSocket and signed trading REST. Keys
 * that repeat across bots are dropped. Each remaining key is answered from a shared in-memory
 * cache or probed by a channel-specific method, with a limit on how many probes of one call run at
 * once. CheckSingleKeyAsync turns whatever a probe throws into a ConnectivityCheckResult that
 * carries a stage, an English message and a Chinese user message. Fresh results are cached, with
 * passes kept longer than failures, and are logged with query strings and listen keys masked.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Dalnono.LiveTrading.Abstractions;

using Dalnono.LiveTrading.Configuration;
using Dalnono.LiveTrading.Streams;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dalnono.LiveTrading.Connectivity;

public sealed class ExchangeConnectivityChecker : IExchangeConnectivityChecker
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<LiveTradingExecutionOptions> _executionOptions;
    private readonly Abstractions.ILiveExecutionCredentialProvider _credentialProvider;
    private readonly ILogger<ExchangeConnectivityChecker> _logger;
    /// <summary>
    /// This cache is shared by every CheckAsync call on this instance and is written from parallel
    /// tasks, so it is a concurrent dictionary. It is keyed by ConnectivityCheckKey.ToCacheKey()
    /// and holds each result with the UTC time it was stored. Entries are overwritten but never
    /// removed here; IsCacheFresh judges their age when they are read.
    /// </summary>
    private readonly ConcurrentDictionary<string, (ConnectivityCheckResult Result, DateTimeOffset CachedAt)> _cache = new();
    /// <summary>
    /// A passed result is reused for 30 seconds, so a bot launched soon after another bot with the
    /// same endpoints skips the network.
    /// </summary>
    private readonly TimeSpan _passedCacheTtl = TimeSpan.FromSeconds(30);
    /// <summary>
    /// A failed result is reused for only 2 seconds, so a retry made shortly after a failure probes
    /// the endpoint again.
    /// </summary>
    private readonly TimeSpan _failedCacheTtl = TimeSpan.FromSeconds(2);
    /// <summary>
    /// This is the time budget for one probe. Each probe method links it to the caller's token with
    /// CancelAfter. When it expires, the probe reports a timeout stage instead of treating it as
    /// caller cancellation.
    /// </summary>
    private readonly TimeSpan _perCheckTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// This sets the size of the SemaphoreSlim created inside each CheckAsync call, so at most four
    /// probes of one call run at once. Separate concurrent calls each get their own limit.
    /// </summary>
    private readonly int _maxConcurrency = 4;

    public ExchangeConnectivityChecker(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<LiveTradingExecutionOptions> executionOptions,
        Abstractions.ILiveExecutionCredentialProvider credentialProvider,
        ILogger<ExchangeConnectivityChecker> logger)
    {
        _httpClientFactory = httpClientFactory;
        _executionOptions = executionOptions;
        _credentialProvider = credentialProvider;
        _logger = logger;
    }

    public Task<IReadOnlyList<ConnectivityCheckResult>> CheckAsync(
        IEnumerable<BotLaunchRequest> bots,
        CancellationToken ct)
    {
        // This overload uses the cache, because it passes forceRefresh as false.
        return CheckAsync(bots, forceRefresh: false, ct);
    }

    /// <summary>
    /// Returns one result per distinct key derived from the bots, or an empty list when no bot
    /// yields a key. Cache hits are added on the calling thread in key order. Misses run as
    /// parallel tasks and append their results as they finish, so the list order does not follow
    /// the order of the input. For example, two identical bot requests yield the same keys, and
    /// each key is checked only once.
    /// </summary>
    public async Task<IReadOnlyList<ConnectivityCheckResult>> CheckAsync(
        IEnumerable<BotLaunchRequest> bots,
        bool forceRefresh,
        CancellationToken ct)
    {
        // ToList runs the lazy, deduplicating sequence once, so the count test and the loop see
        // the same keys.
        var keys = DeriveDistinctKeys(bots).ToList();
        if (keys.Count == 0) return Array.Empty<ConnectivityCheckResult>();

        var results = new List<ConnectivityCheckResult>(keys.Count);
        // The semaphore is created for this call only; other CheckAsync calls do not share it.
        var semaphore = new SemaphoreSlim(_maxConcurrency, _maxConcurrency);
        var tasks = new List<Task>();

        foreach (var key in keys)
        {
            // DeriveDistinctKeys removes duplicates by this same string, so each derived key has
            // its own cache slot.
            var cacheKey = key.ToCacheKey();

            // This first cache lookup runs on the calling thread; a fresh entry is used directly
            // and no task is started for it. forceRefresh skips the cache lookups, but the new
            // results are still written back to the cache.
            if (!forceRefresh && _cache.TryGetValue(cacheKey, out var cached) && IsCacheFresh(cached.Result, cached.CachedAt))
            {
                _logger.LogDebug(
                    "Connectivity cache hit: {Exchange} {MarketType} {Channel} {EndpointGroup} status={Status} ageMs={Age}",
                    key.Exchange, key.MarketType, key.ChannelType, key.EndpointGroup,
                    cached.Result.Status, (long)(DateTimeOffset.UtcNow - cached.CachedAt).TotalMilliseconds);
                // A hit is logged only here at Debug level and is not passed to LogCheckResult.
                results.Add(cached.Result);
                continue;
            }

            // Task.Run is given ct, so if ct is already cancelled the task never starts and
            // Task.WhenAll rethrows the cancellation.
            tasks.Add(Task.Run(async () =>
            {
                // The wait happens before the try block. A cancelled wait therefore throws out of
                // the task without releasing a slot it never took, and the exception surfaces from
                // Task.WhenAll.
                await semaphore.WaitAsync(ct);
                try
                {
                // The cache is checked again after a slot is taken, because another concurrent
                // CheckAsync call may have stored a fresh result for the same key while this task
                // waited.
                if (!forceRefresh && _cache.TryGetValue(cacheKey, out var c) && IsCacheFresh(c.Result, c.CachedAt))
                {
                    // results is a plain List shared by all tasks of this call, so every add made
                    // from a task is done under a lock on the list.
                    lock (results) results.Add(c.Result);
                    return;
                }

                // CheckSingleKeyAsync turns probe exceptions into failed results, so one failing
                // endpoint does not fault the whole batch.
                var result = await CheckSingleKeyAsync(key, ct);
                // IsCacheFresh measures age from this store time, not from when the probe started.
                _cache[cacheKey] = (result, DateTimeOffset.UtcNow);
                LogCheckResult(result, source: "fresh-check");
                lock (results) results.Add(result);
                }
                finally
                {
                    // The slot is released in finally, so a throwing check or a second-look cache
                    // hit still frees it for the next waiting key.
                    semaphore.Release();
                }
            }, ct));
        }

        // This waits for every probe of this call; cache hits were already added before any task
        // was awaited.
        await Task.WhenAll(tasks);
        return results;
    }

    /// <summary>
    /// The TTL is chosen by the cached outcome. For example, a failure stored 3 seconds ago is
    /// stale (3 s is not less than the 2 s TTL) and is probed again, while a pass stored 3 seconds
    /// ago is still served.
    /// </summary>
    private bool IsCacheFresh(ConnectivityCheckResult result, DateTimeOffset cachedAt)
    {
        var age = DateTimeOffset.UtcNow - cachedAt;
        var ttl = result.IsPassed ? _passedCacheTtl : _failedCacheTtl;
        return age < ttl;
    }

    /// <summary>
    /// Passed checks are logged at Debug; failures are logged at Information with the failed stage
    /// and the exception type. The endpoint first goes through SanitizeEndpoint, so query strings
    /// are not written to the log, and for binance neither is a long final path segment.
    /// </summary>
    private void LogCheckResult(ConnectivityCheckResult result, string source)
    {
        var sanitizedEndpoint = SanitizeEndpoint(result.Details?.Endpoint, result.Key.Exchange);
        if (result.IsPassed)
        {
            _logger.LogDebug(
                "Connectivity check {Source}: {Exchange} {MarketType} {Channel} {EndpointGroup} status={Status} endpoint={Endpoint} elapsedMs={Elapsed}",
                source,
                result.Key.Exchange, result.Key.MarketType, result.Key.ChannelType, result.Key.EndpointGroup,
                result.Status, sanitizedEndpoint, result.Details?.ElapsedMs);
        }
        else
        {
            _logger.LogInformation(
                "Connectivity check {Source}: {Exchange} {MarketType} {Channel} {EndpointGroup} status={Status} failedStage={FailedStage} exception={ExceptionType} endpoint={Endpoint} elapsedMs={Elapsed}",
                source,
                result.Key.Exchange, result.Key.MarketType, result.Key.ChannelType, result.Key.EndpointGroup,
                result.Status, result.FailedStage, result.Details?.ExceptionType, sanitizedEndpoint, result.Details?.ElapsedMs);
        }
    }

    /// <summary>
    /// The sequence is lazy: keys come out in bot order, and a key whose cache-key string was
    /// already seen in this enumeration is skipped, so duplicates across bots are probed only once.
    /// </summary>
    private static IEnumerable<ConnectivityCheckKey> DeriveDistinctKeys(IEnumerable<BotLaunchRequest> bots)
    {
        var seen = new HashSet<string>();
        foreach (var bot in bots)
        {
            foreach (var key in DeriveKeysForBot(bot))
            {
                var ck = key.ToCacheKey();
                if (seen.Add(ck)) yield return key;
            }
        }
    }

    /// <summary>
    /// Maps one bot to its check keys in a fixed order: public REST and public market WS first. A
    /// bot not in paper or replay mode that has a credential then adds user WS (only if the user
    /// data stream is enabled) and trading REST. Nothing is yielded if the exchange or market type
    /// is empty after trimming. Example: exchange " Binance ", market "USDM", a credential, the
    /// user stream on and a live mode give the groups binance-um-public-rest, binance-um-market-ws,
    /// binance-um-user-ws and binance-um-trading-rest.
    /// </summary>
    public static IEnumerable<ConnectivityCheckKey> DeriveKeysForBot(BotLaunchRequest bot)
    {
        // The exchange is trimmed and lower-cased here; later methods compare it against
        // lower-case literals.
        var exchange = (bot.Exchange ?? string.Empty).Trim().ToLowerInvariant();
        var marketType = NormalizeMarketType(bot.MarketType);
        // The environment always ends up as prod, testnet or demo; anything unrecognised,
        // including null, becomes prod.
        var environment = NormalizeEnvironment(bot.Environment);
        var profile = bot.ConnectivityProfile;
        if (string.IsNullOrEmpty(exchange) || string.IsNullOrEmpty(marketType)) yield break;

        // For binance the market type is part of the endpoint group, matching how this class
        // resolves binance URLs separately per market type. okx uses one prefix for all market
        // types, and any other exchange uses its own name.
        var endpointGroupPrefix = exchange switch
        {
            "binance" => $"binance-{marketType}",
            "okx" => "okx",
            _ => exchange
        };

        yield return new ConnectivityCheckKey(
            Exchange: exchange,
            Environment: environment,
            MarketType: marketType,
            Protocol: "rest",
            ChannelType: ConnectivityChannelType.publicRest,
            EndpointGroup: $"{endpointGroupPrefix}-public-rest",
            CredentialId: null,
            ConnectivityProfile: profile);

        yield return new ConnectivityCheckKey(
            Exchange: exchange,
            Environment: environment,
            MarketType: marketType,
            Protocol: "websocket",
            ChannelType: ConnectivityChannelType.publicMarketWs,
            EndpointGroup: $"{endpointGroupPrefix}-market-ws",
            CredentialId: null,
            ConnectivityProfile: profile);

        // The private user WS is checked only when the mode is not paper or replay, the credential
        // is not blank and the user data stream is enabled.
        if (!IsOfflineExecutionMode(bot.ExecutionMode) && !string.IsNullOrWhiteSpace(bot.CredentialId)
            && bot.EnableUserDataStream)
        {
            yield return new ConnectivityCheckKey(
                Exchange: exchange,
                Environment: environment,
                MarketType: marketType,
                Protocol: "websocket",
                ChannelType: ConnectivityChannelType.privateUserWs,
                EndpointGroup: $"{endpointGroupPrefix}-user-ws",
                CredentialId: bot.CredentialId,
                ConnectivityProfile: profile);
        }

        // Trading REST needs only a non-offline mode and a credential; the user data stream
        // setting makes no difference here.
        if (!IsOfflineExecutionMode(bot.ExecutionMode) && !string.IsNullOrWhiteSpace(bot.CredentialId))
        {
            yield return new ConnectivityCheckKey(
                Exchange: exchange,
                Environment: environment,
                MarketType: marketType,
                Protocol: "rest",
                ChannelType: ConnectivityChannelType.tradingRest,
                EndpointGroup: $"{endpointGroupPrefix}-trading-rest",
                CredentialId: bot.CredentialId,
                ConnectivityProfile: profile);
        }
    }

    /// <summary>
    /// The comparison ignores case. Null or any other mode counts as online, so a missing mode
    /// still triggers the private checks when a credential is present.
    /// </summary>
    private static bool IsOfflineExecutionMode(string? executionMode)
    {
        return string.Equals(executionMode, "paper", StringComparison.OrdinalIgnoreCase)
            || string.Equals(executionMode, "replay", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Dispatches on the channel type and catches everything, so every outcome becomes a result.
    /// Exceptions a probe does not handle itself, such as an HttpRequestException without a socket
    /// cause, land in the general catch and get a stage guessed from their message.
    /// </summary>
    private async Task<ConnectivityCheckResult> CheckSingleKeyAsync(ConnectivityCheckKey key, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            return key.ChannelType switch
            {
                ConnectivityChannelType.publicRest => await CheckPublicRestAsync(key, ct),
                ConnectivityChannelType.publicMarketWs => await CheckPublicMarketWsAsync(key, ct),
                ConnectivityChannelType.privateUserWs => await CheckPrivateUserWsAsync(key, ct),
                ConnectivityChannelType.tradingRest => await CheckTradingRestAsync(key, ct),
                _ => CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.unknown, "Unsupported channel type.", null, sw)
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This is reached only when the caller's own token was cancelled; the run is reported
            // as a failed timeout-stage result instead of being rethrown.
            sw.Stop();
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.timeout, "Check was cancelled.", "检查已取消", sw);
        }
        catch (Exception ex)
        {
            sw.Stop();
            // The stage is guessed from the exception message; see ClassifyExceptionStage for the
            // order of the tests.
            var stage = ClassifyExceptionStage(ex);
            return CreateResult(key, ConnectivityCheckStatus.failed, stage, $"Unexpected error: {ex.Message}",
                "检查过程中发生异常，请稍后重试。", sw, new ConnectivityCheckDetails(null, null, null, ex.GetType().Name, sw.ElapsedMilliseconds));
        }
    }

    /// <summary>
    /// Sends a GET to a public exchange-info or instruments URL. The check passes only if the
    /// status is 2xx and the body carries non-empty symbol metadata for the exchange. Socket
    /// failures are split into dns and tcp stages, and expiry of the 10-second linked timeout
    /// becomes a timeout result. Cancellation by the caller is left to CheckSingleKeyAsync.
    /// </summary>
    private async Task<ConnectivityCheckResult> CheckPublicRestAsync(ConnectivityCheckKey key, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The linked source lets either the caller's token or the per-check timeout cancel the
        // request; it is disposed when the method ends.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_perCheckTimeout);

        var http = _httpClientFactory.CreateClient();
        var (url, verb) = ResolvePublicRestPingUrl(key);
        try
        {
            var request = new HttpRequestMessage(verb, url);
            var response = await http.SendAsync(request, cts.Token);
            var statusCode = (int)response.StatusCode;
            // The body is read even for failing statuses, so TryExtractExchangeErrorCode can pull
            // an exchange error code out of it.
            var body = await response.Content.ReadAsStringAsync(cts.Token);

            // The measured latency covers both the request and the full read of the body.
            sw.Stop();

            if (!response.IsSuccessStatusCode)
            {
                var stage = statusCode is >= 500 ? ConnectivityFailedStage.http : ConnectivityFailedStage.http;
                // The code is the raw JSON text of a "code" or "errorCode" property, or null.
                var code = TryExtractExchangeErrorCode(body);
                return CreateResult(key, ConnectivityCheckStatus.failed, stage,
                    $"HTTP {statusCode} from public REST endpoint.",
                    GetLocalizedPublicRestFailedMessage(key, statusCode), sw,
                    new ConnectivityCheckDetails(url, statusCode, code, null, sw.ElapsedMilliseconds));
            }

            // A 2xx response whose body is empty, cannot be parsed or has an empty list still
            // fails, under the http stage.
            if (!ValidatePublicRestResponseBody(key, body))
            {
                return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.http,
                    "Public REST endpoint responded but returned empty or invalid symbol metadata.",
                    "交易所公共接口响应正常，但返回的 symbol 元数据为空或无效。请检查交易所服务状态或当前网络环境。",
                    sw, new ConnectivityCheckDetails(url, statusCode, null, null, sw.ElapsedMilliseconds));
            }

            return CreateResult(key, ConnectivityCheckStatus.passed, null,
                "Public REST endpoint responded successfully with valid symbol metadata.",
                "交易所公共接口响应正常，symbol 元数据可用。", sw,
                new ConnectivityCheckDetails(url, statusCode, null, null, sw.ElapsedMilliseconds));
        }
        catch (HttpRequestException ex) when (ex.InnerException is System.Net.Sockets.SocketException se)
        {
            sw.Stop();
            // ConnectionRefused and any socket error not listed map to tcp; only HostNotFound maps
            // to dns.
            var stage = se.SocketErrorCode switch
            {
                System.Net.Sockets.SocketError.ConnectionRefused => ConnectivityFailedStage.tcp,
                System.Net.Sockets.SocketError.HostNotFound => ConnectivityFailedStage.dns,
                _ => ConnectivityFailedStage.tcp
            };
            return CreateResult(key, ConnectivityCheckStatus.failed, stage,
                $"Network error: {se.Message}", GetLocalizedNetworkErrorMessage(key, stage), sw,
                new ConnectivityCheckDetails(url, null, null, ex.GetType().Name, sw.ElapsedMilliseconds));
        }
        catch (TaskCanceledException) when (cts.Token.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // The filter tells the per-check timeout apart from caller cancellation. It is a
            // timeout only when the linked token fired and ct did not; otherwise the exception
            // propagates to CheckSingleKeyAsync.
            sw.Stop();
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.timeout,
                "Public REST check timed out.", GetLocalizedTimeoutMessage(key), sw,
                new ConnectivityCheckDetails(url, null, null, null, sw.ElapsedMilliseconds));
        }
    }

    /// <summary>
    /// Checks the public REST body for each exchange. binance needs a non-empty "symbols" array.
    /// okx needs "code" equal to the string "0" and a non-empty "data" array. Any other exchange
    /// passes with any parseable JSON. Any exception returns false, such as invalid JSON or a
    /// property of the wrong JSON kind (GetArrayLength on a non-array, or GetString on a number).
    /// </summary>
    internal static bool ValidatePublicRestResponseBody(ConnectivityCheckKey key, string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var exchange = key.Exchange.ToLowerInvariant();

            if (exchange == "binance")
            {
                return root.TryGetProperty("symbols", out var symbols)
                       && symbols.GetArrayLength() > 0;
            }

            if (exchange == "okx")
            {
                return root.TryGetProperty("code", out var code)
                       && code.GetString() == "0"
                       && root.TryGetProperty("data", out var data)
                       && data.GetArrayLength() > 0;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Opens a WebSocket to the public market URL and sends a subscription message if the exchange
    /// needs one. The check passes only if a frame that is not a close frame arrives within 5
    /// seconds after the handshake. Failures are staged as tls, dns or wsHandshake by matching
    /// words in the WebSocketException message, or as timeout when the 10-second per-check token
    /// fires.
    /// </summary>
    private async Task<ConnectivityCheckResult> CheckPublicMarketWsAsync(ConnectivityCheckKey key, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_perCheckTimeout);

        var wsUrl = ResolvePublicMarketWsUrl(key);
        // This is null for binance and a subscribe message for okx.
        var subscribeMessage = ResolvePublicMarketWsSubscription(key);

        try
        {
            using var ws = new System.Net.WebSockets.ClientWebSocket();
            await ws.ConnectAsync(new Uri(wsUrl), cts.Token);
            // Stopping the stopwatch here freezes it at the connect time, and openingHandshakeMs
            // records that value.
            sw.Stop();

            var openingHandshakeMs = sw.ElapsedMilliseconds;
            if (!string.IsNullOrEmpty(subscribeMessage))
            {
                var subBytes = System.Text.Encoding.UTF8.GetBytes(subscribeMessage);
                await ws.SendAsync(new ArraySegment<byte>(subBytes), System.Net.WebSockets.WebSocketMessageType.Text, true, cts.Token);
            }

            // A single 4 KB buffer is used; only the arrival of a frame matters, not its content
            // or whether it fits.
            var buffer = new ArraySegment<byte>(new byte[4096]);
            var receiveTask = ws.ReceiveAsync(buffer, cts.Token);
            var firstMessageTimeout = TimeSpan.FromSeconds(5);
            // The first frame gets a 5-second window, also bounded by the per-check token. WhenAny
            // returns whichever of the two tasks finishes first and does not throw even if that
            // task was cancelled.
            var completedTask = await Task.WhenAny(receiveTask, Task.Delay(firstMessageTimeout, cts.Token));

            sw.Stop();

            // The short-circuit order matters: receiveTask.Result is read only when the receive
            // finished first. A close frame counts as receiving no data.
            if (completedTask != receiveTask || receiveTask.Result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
            {
                return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.receiveFirstMessage,
                    "WebSocket handshake succeeded but no valid data received within timeout.",
                    GetLocalizedWsNoDataMessage(key), sw,
                    new ConnectivityCheckDetails(wsUrl, null, null, null, sw.ElapsedMilliseconds + openingHandshakeMs));
            }

            return CreateResult(key, ConnectivityCheckStatus.passed, null,
                "WebSocket connected and received first valid message.",
                "交易所行情 WebSocket 连接正常，已收到有效数据。", sw,
                new ConnectivityCheckDetails(wsUrl, null, null, null, sw.ElapsedMilliseconds + openingHandshakeMs));
        }
        catch (System.Net.WebSockets.WebSocketException wsEx) when (wsEx.Message.Contains("TLS", StringComparison.OrdinalIgnoreCase) || wsEx.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase) || wsEx.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase))
        {
            // The filters are tried in order and match case-insensitively on the exception text. A
            // message that mentions both TLS and a host is therefore staged tls.
            sw.Stop();
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.tls,
                $"TLS handshake failed: {wsEx.Message}",
                GetLocalizedTlsFailedMessage(key), sw,
                new ConnectivityCheckDetails(wsUrl, null, null, wsEx.GetType().Name, sw.ElapsedMilliseconds));
        }
        catch (System.Net.WebSockets.WebSocketException wsEx) when (wsEx.Message.Contains("DNS", StringComparison.OrdinalIgnoreCase) || wsEx.Message.Contains("host", StringComparison.OrdinalIgnoreCase) || wsEx.Message.Contains("Name", StringComparison.OrdinalIgnoreCase))
        {
            // The match ignores case, so any message containing "host" or "name" anywhere is
            // staged dns. Messages that match neither this filter nor the previous one fall
            // through to the wsHandshake case.
            sw.Stop();
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.dns,
                $"DNS resolution failed: {wsEx.Message}",
                GetLocalizedDnsFailedMessage(key), sw,
                new ConnectivityCheckDetails(wsUrl, null, null, wsEx.GetType().Name, sw.ElapsedMilliseconds));
        }
        catch (System.Net.WebSockets.WebSocketException wsEx)
        {
            sw.Stop();
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.wsHandshake,
                $"WebSocket handshake failed: {wsEx.Message}",
                GetLocalizedWsHandshakeFailedMessage(key), sw,
                new ConnectivityCheckDetails(wsUrl, null, null, wsEx.GetType().Name, sw.ElapsedMilliseconds));
        }
        catch (TaskCanceledException) when (cts.Token.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // As in the REST probe, only expiry of the per-check timeout is reported here; caller
            // cancellation propagates to CheckSingleKeyAsync.
            sw.Stop();
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.timeout,
                "Public WebSocket check timed out.", GetLocalizedTimeoutMessage(key), sw,
                new ConnectivityCheckDetails(wsUrl, null, null, null, sw.ElapsedMilliseconds));
        }
    }

    /// <summary>
    /// Checks that a credential is bound, loads it, then hands off to the exchange-specific private
    /// WS probe. A missing id or an unknown credential fails at the auth stage before any network
    /// call. Exchanges other than okx and binance fail with the unknown stage.
    /// </summary>
    private async Task<ConnectivityCheckResult> CheckPrivateUserWsAsync(ConnectivityCheckKey key, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_perCheckTimeout);

        if (string.IsNullOrWhiteSpace(key.CredentialId))
        {
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.auth,
                "Missing credential for private WebSocket check.",
                "缺少 API 凭据，无法检查账户事件 WebSocket 链路。", sw);
        }

        // The credential is looked up by id and exchange; null means it was not found.
        var credential = _credentialProvider.GetCredential(key.CredentialId, key.Exchange);
        if (credential is null)
        {
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.auth,
                "Credential not found.",
                "未能找到对应的 API 凭据，无法检查账户事件 WebSocket 链路。", sw);
        }

        var exchange = key.Exchange.ToLowerInvariant();
        if (exchange == "okx")
        {
            // cts.Token is passed on instead of ct, so the 10-second timeout also bounds the
            // sub-probe, whose own ct parameter is this linked token.
            return await CheckOkxPrivateUserWsAsync(key, credential, cts.Token, sw);
        }
        if (exchange == "binance")
        {
            return await CheckBinancePrivateUserWsAsync(key, credential, cts.Token, sw);
        }

        return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.unknown,
            $"Unsupported exchange '{exchange}' for private WebSocket check.",
            $"不支持该交易所的账户事件 WebSocket 检查：{exchange}", sw);
    }

    /// <summary>
    /// Obtains a listen key, taken from the credential id if it carries one and otherwise created
    /// over REST. It then connects to the user data stream URL built from that key and passes only
    /// when a frame that is not a close frame arrives within 5 seconds. A failed listen-key request
    /// surfaces as an HttpRequestException and is reported as wsHandshake, with the HTTP status in
    /// the message.
    /// </summary>
    private async Task<ConnectivityCheckResult> CheckBinancePrivateUserWsAsync(
        ConnectivityCheckKey key,
        LiveExecutionCredential credential,
        CancellationToken ct,
        System.Diagnostics.Stopwatch sw)
    {
        try
        {
            // The key strings are already normalized, so spot, um and cm map directly. swap maps
            // to Swap, which CreateBinanceListenKeyAsync and BuildBinanceUserWsUrl then treat like
            // the USD-margined case.
            var marketType = NormalizeMarketTypeEnum(key.MarketType);
            var environment = NormalizeEnvironmentEnum(key.Environment);
            // A listen key is first sought in the credential id itself; a blank result triggers a
            // REST call to create one.
            var listenKey = ListenKeyService.ParseBinanceListenKeyFromCredentialId(key.CredentialId);
            if (string.IsNullOrWhiteSpace(listenKey))
            {
                // This call throws HttpRequestException on a non-2xx status and returns null if
                // the JSON has no "listenKey".
                listenKey = await CreateBinanceListenKeyAsync(key, credential, marketType, environment, ct);
            }

            if (string.IsNullOrWhiteSpace(listenKey))
            {
                return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.auth,
                    "No listenKey available for private WebSocket check.",
                    "无法获取 Binance 用户数据流 listenKey，请检查 API 凭据权限。", sw);
            }

            var wsUrl = BuildBinanceUserWsUrl(key, listenKey, marketType, environment);
            using var ws = new System.Net.WebSockets.ClientWebSocket();
            await ws.ConnectAsync(new Uri(wsUrl), ct);
            // Latency for this check stops at connect, so the wait for the first event is not
            // included in it.
            sw.Stop();

            // Try reading one message to confirm the stream is live
            var buffer = new ArraySegment<byte>(new byte[4096]);
            var receiveTask = ws.ReceiveAsync(buffer, ct);
            // No frame within 5 seconds, or a close frame, fails the check at the
            // receiveFirstMessage stage.
            var completedTask = await Task.WhenAny(receiveTask, Task.Delay(TimeSpan.FromSeconds(5), ct));

            if (completedTask != receiveTask || receiveTask.Result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
            {
                return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.receiveFirstMessage,
                    "Private WebSocket connected but no user data events received within timeout.",
                    "Binance 用户数据流已连接，但未能在限定时间内接收到账户事件。请检查当前网络环境。", sw);
            }

            return CreateResult(key, ConnectivityCheckStatus.passed, null,
                "Binance user data stream connected and received first event.",
                "Binance 账户事件 WebSocket 连接正常，已收到用户数据事件。", sw,
                new ConnectivityCheckDetails(wsUrl, null, null, null, sw.ElapsedMilliseconds));
        }
        catch (HttpRequestException ex)
        {
            sw.Stop();
            // The status comes from the exception and is left empty in the text when the exception
            // carries none, for example one thrown by a failed send instead of by
            // CreateBinanceListenKeyAsync.
            var msg = $"listenKey acquisition failed: HTTP {(ex.StatusCode.HasValue ? (int)ex.StatusCode.Value : (int?)null)}";
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.wsHandshake,
                $"Private WebSocket check failed: {msg}",
                "无法连接 Binance 账户事件 WebSocket。请检查 API 凭据和网络环境。", sw);
        }
        catch (System.Net.WebSockets.WebSocketException wsEx)
        {
            sw.Stop();
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.wsHandshake,
                $"WebSocket handshake failed: {wsEx.Message}",
                GetLocalizedWsHandshakeFailedMessage(key), sw);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            sw.Stop();
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.timeout,
                "Private WebSocket check timed out.", GetLocalizedTimeoutMessage(key), sw);
        }
        catch (Exception ex)
        {
            sw.Stop();
            // The same message-based stage guess as CheckSingleKeyAsync, with the exception type
            // name kept in the details.
            var stage = ClassifyExceptionStage(ex);
            return CreateResult(key, ConnectivityCheckStatus.failed, stage,
                $"Unexpected error: {ex.Message}", "检查过程中发生异常，请稍后重试。", sw,
                new ConnectivityCheckDetails(null, null, null, ex.GetType().Name, sw.ElapsedMilliseconds));
        }
    }

    /// <summary>
    /// Posts to the listen-key endpoint for the market type and returns the "listenKey" string from
    /// the JSON reply. Spot uses the spot REST base and cm the coin-margined base. Every other
    /// market type, including um and swap, uses the USD-margined base.
    /// </summary>
    private async Task<string?> CreateBinanceListenKeyAsync(
        ConnectivityCheckKey key,
        LiveExecutionCredential credential,
        ExchangeMarketType marketType,
        ExchangeEnvironment environment,
        CancellationToken ct)
    {
        var http = _httpClientFactory.CreateClient();
        var baseUrl = marketType == ExchangeMarketType.Spot
            ? BinanceEndpointResolver.ResolveSpotRestBaseUrl(environment, _executionOptions.CurrentValue.Binance)
            : marketType == ExchangeMarketType.CoinmFutures
                ? BinanceEndpointResolver.ResolveCoinmPublicRestBaseUrl(environment, _executionOptions.CurrentValue.Binance)
                : BinanceEndpointResolver.ResolveUsdmPublicRestBaseUrl(environment, _executionOptions.CurrentValue.Binance);

        var endpoint = marketType == ExchangeMarketType.Spot
            ? "/api/v3/userDataStream"
            : marketType == ExchangeMarketType.CoinmFutures ? "/dapi/v1/listenKey" : "/fapi/v1/listenKey";

        var url = baseUrl + endpoint;
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        // Only the API key header is sent; this request carries no timestamp or signature.
        request.Headers.TryAddWithoutValidation("X-MBX-APIKEY", credential.ApiKey);

        var response = await http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            // The exception carries the status code, so the caller can put it in its message.
            throw new HttpRequestException($"listenKey creation failed: HTTP {(int)response.StatusCode}", null, response.StatusCode);
        }

        // A 2xx body that is not JSON makes Parse throw JsonException, which the caller's general
        // catch stages from its message.
        using var doc = JsonDocument.Parse(body);
        if (doc.RootElement.TryGetProperty("listenKey", out var keyElement))
        {
            return keyElement.GetString();
        }
        return null;
    }

    /// <summary>
    /// Appends the listen key to the private WS base for the market type: spot as "/{key}", cm as
    /// "/ws/{key}", and anything else as "/private/ws/{key}". When such a URL is logged,
    /// SanitizeBinanceUserWsUrl masks this last segment.
    /// </summary>
    private string BuildBinanceUserWsUrl(ConnectivityCheckKey key, string listenKey, ExchangeMarketType marketType, ExchangeEnvironment environment)
    {
        if (marketType == ExchangeMarketType.Spot)
        {
            return BinanceEndpointResolver.ResolveSpotPrivateWebSocketBaseUrl(environment, _executionOptions.CurrentValue.Binance) + $"/{listenKey}";
        }
        if (marketType == ExchangeMarketType.CoinmFutures)
        {
            return BinanceEndpointResolver.ResolveCoinmPrivateWebSocketBaseUrl(environment, _executionOptions.CurrentValue.Binance) + $"/ws/{listenKey}";
        }
        return BinanceEndpointResolver.ResolveUsdmPrivateWebSocketBaseUrl(environment, _executionOptions.CurrentValue.Binance) + $"/private/ws/{listenKey}";
    }

    /// <summary>
    /// Maps the normalized market strings to the enum; any unknown value falls back to Spot.
    /// </summary>
    private static ExchangeMarketType NormalizeMarketTypeEnum(string marketType)
    {
        return marketType.ToLowerInvariant() switch
        {
            "spot" => ExchangeMarketType.Spot,
            "um" => ExchangeMarketType.UsdmFutures,
            "cm" => ExchangeMarketType.CoinmFutures,
            "swap" => ExchangeMarketType.Swap,
            _ => ExchangeMarketType.Spot
        };
    }

    /// <summary>
    /// Accepts both raw and normalized spellings. DeriveKeysForBot already reduced the environment
    /// to prod, testnet or demo, and any unknown value becomes Live.
    /// </summary>
    private static ExchangeEnvironment NormalizeEnvironmentEnum(string environment)
    {
        return environment.ToLowerInvariant() switch
        {
            "prod" or "live" or "production" => ExchangeEnvironment.Live,
            "test" or "testnet" => ExchangeEnvironment.Testnet,
            "demo" or "sandbox" => ExchangeEnvironment.Demo,
            _ => ExchangeEnvironment.Live
        };
    }

    /// <summary>
    /// A two-phase probe: it logs in over the private WS with an HMAC-SHA256 signature, then
    /// subscribes to the "account" channel. It passes only if both replies report code "0" within
    /// their 5-second waits. The URL comes from the okx options alone, so key.Environment has no
    /// effect on it.
    /// </summary>
    private async Task<ConnectivityCheckResult> CheckOkxPrivateUserWsAsync(
        ConnectivityCheckKey key,
        LiveExecutionCredential credential,
        CancellationToken ct,
        System.Diagnostics.Stopwatch sw)
    {
        var options = _executionOptions.CurrentValue;
        var wsUrl = OkxEndpointResolver.ResolvePrivateWebSocketUrl(options.Okx);

        try
        {
            using var ws = new System.Net.WebSockets.ClientWebSocket();
            await ws.ConnectAsync(new Uri(wsUrl), ct);

            // Phase 1: Login
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The signed payload is the timestamp, then "GET", then the verify path, with no body.
            var signaturePayload = timestamp + "GET" + "/users/self/verify";
            var signature = SignBase64(signaturePayload, credential.ApiSecret);

            var loginMessage = $"{{\"op\":\"login\",\"args\":[{{\"apiKey\":\"{credential.ApiKey}\",\"passphrase\":\"{credential.Passphrase}\",\"timestamp\":\"{timestamp}\",\"sign\":\"{signature}\"}}]}}";
            var loginBytes = System.Text.Encoding.UTF8.GetBytes(loginMessage);
            await ws.SendAsync(new ArraySegment<byte>(loginBytes), System.Net.WebSockets.WebSocketMessageType.Text, true, ct);

            // Frames for other events are skipped until a frame with event "login" arrives or 5
            // seconds pass.
            var loginResult = await WaitForOkxMessageAsync(ws, ct, expectedEvent: "login");
            if (!loginResult.Success)
            {
                sw.Stop();
                // Any code other than 50027, including the "timeout" and "ws_close" codes returned
                // by WaitForOkxMessageAsync, is staged auth.
                var stage = loginResult.Code == "50027" ? ConnectivityFailedStage.permission : ConnectivityFailedStage.auth;
                return CreateResult(key, ConnectivityCheckStatus.failed, stage,
                    $"OKX login failed: {loginResult.Message} (code={loginResult.Code})",
                    GetLocalizedOkxLoginFailedMessage(key, loginResult.Code), sw);
            }

            // Phase 2: Subscribe to account channel
            var subMessage = "{\"op\":\"subscribe\",\"args\":[{\"channel\":\"account\"}]}";
            var subBytes = System.Text.Encoding.UTF8.GetBytes(subMessage);
            await ws.SendAsync(new ArraySegment<byte>(subBytes), System.Net.WebSockets.WebSocketMessageType.Text, true, ct);

            // The subscribe reply is awaited the same way, and any failure here is staged
            // wsSubscribe.
            var subResult = await WaitForOkxMessageAsync(ws, ct, expectedEvent: "subscribe");
            if (!subResult.Success)
            {
                sw.Stop();
                return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.wsSubscribe,
                    $"OKX subscribe failed: {subResult.Message} (code={subResult.Code})",
                    "OKX 账户事件订阅失败。请检查当前网络环境或交易所服务状态。", sw);
            }

            // The latency here covers connect, login and subscribe together.
            sw.Stop();
            return CreateResult(key, ConnectivityCheckStatus.passed, null,
                "OKX login and subscribe succeeded.",
                "OKX 账户事件 WebSocket 登录和订阅成功，链路正常。", sw,
                new ConnectivityCheckDetails(wsUrl, null, null, null, sw.ElapsedMilliseconds));
        }
        catch (System.Net.WebSockets.WebSocketException wsEx) when (wsEx.Message.Contains("TLS", StringComparison.OrdinalIgnoreCase) || wsEx.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase))
        {
            sw.Stop();
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.tls,
                $"TLS handshake failed: {wsEx.Message}",
                GetLocalizedTlsFailedMessage(key), sw);
        }
        catch (System.Net.WebSockets.WebSocketException wsEx) when (wsEx.Message.Contains("DNS", StringComparison.OrdinalIgnoreCase))
        {
            sw.Stop();
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.dns,
                $"DNS resolution failed: {wsEx.Message}",
                GetLocalizedDnsFailedMessage(key), sw);
        }
        catch (System.Net.WebSockets.WebSocketException wsEx)
        {
            sw.Stop();
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.wsHandshake,
                $"WebSocket handshake failed: {wsEx.Message}",
                GetLocalizedWsHandshakeFailedMessage(key), sw);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            sw.Stop();
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.timeout,
                "Private WebSocket check timed out.", GetLocalizedTimeoutMessage(key), sw);
        }
        catch (Exception ex)
        {
            sw.Stop();
            var stage = ClassifyExceptionStage(ex);
            return CreateResult(key, ConnectivityCheckStatus.failed, stage,
                $"Unexpected error: {ex.Message}", "检查过程中发生异常，请稍后重试。", sw,
                new ConnectivityCheckDetails(null, null, null, ex.GetType().Name, sw.ElapsedMilliseconds));
        }
    }

    /// <summary>
    /// Computes HMAC-SHA256 of the UTF-8 payload, keyed with the UTF-8 secret, and returns it as
    /// Base64. It is used for both the okx WS login and the okx REST headers.
    /// </summary>
    private static string SignBase64(string payload, string secret)
    {
        var secretBytes = System.Text.Encoding.UTF8.GetBytes(secret);
        using var hmac = new System.Security.Cryptography.HMACSHA256(secretBytes);
        var hash = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(payload));
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Reads frames until one has an "event" equal to expectedEvent. It then returns success when
    /// that frame's "code" string is "0", along with the code (empty if absent) and "msg" (or the
    /// raw frame text). Frames for other events, non-JSON frames and frames whose properties have
    /// the wrong JSON kind are skipped. The 5-second deadline is checked only between receives, so
    /// a receive that blocks is bounded by ct alone.
    /// </summary>
    private static async Task<(bool Success, string Code, string Message)> WaitForOkxMessageAsync(
        System.Net.WebSockets.ClientWebSocket ws,
        CancellationToken ct,
        string expectedEvent)
    {
        var buffer = new ArraySegment<byte>(new byte[4096]);
        var deadline = DateTimeOffset.UtcNow.AddSeconds(5);

        while (DateTimeOffset.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            // Each receive reads at most 4096 bytes. A longer message arrives in parts, which
            // usually fail to parse and are skipped.
            var receive = await ws.ReceiveAsync(buffer, ct);
            if (receive.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
            {
                return (false, "ws_close", "WebSocket closed before receiving response.");
            }

            // Only the bytes from this receive are decoded; buffer.Array is not null because the
            // segment wraps a newly created array.
            var message = System.Text.Encoding.UTF8.GetString(buffer.Array!, 0, receive.Count);
            try
            {
                using var doc = JsonDocument.Parse(message);
                if (doc.RootElement.TryGetProperty("event", out var evt) && evt.GetString() == expectedEvent)
                {
                    var code = doc.RootElement.TryGetProperty("code", out var c) ? c.GetString() : null;
                    var msg = doc.RootElement.TryGetProperty("msg", out var m) ? m.GetString() : null;
                    return (code == "0", code ?? string.Empty, msg ?? message);
                }
            }
            catch
            {
                // Not JSON — keep waiting
            }
        }

        // Reached when the deadline passes, or when ct was cancelled between receives; the result
        // is reported with the code "timeout".
        return (false, "timeout", "Timeout waiting for response.");
    }

    /// <summary>
    /// Sends a signed GET for account information. It passes only on a 2xx response with non-empty
    /// account data. 401 and 403 are tested before the general non-success test so they are staged
    /// auth, while other non-2xx statuses are staged http. Network and timeout handling match
    /// CheckPublicRestAsync, except that the details on those paths carry no URL.
    /// </summary>
    private async Task<ConnectivityCheckResult> CheckTradingRestAsync(ConnectivityCheckKey key, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_perCheckTimeout);

        if (string.IsNullOrWhiteSpace(key.CredentialId))
        {
            sw.Stop();
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.auth,
                "Live trading requires a credential. No credential is bound to this bot.",
                "实盘交易需要绑定 API 凭据。当前机器人未绑定凭据，无法启动。", sw);
        }

        // The same lookup as the private WS check; the credential supplies the key, secret,
        // passphrase and demo flag.
        var credential = _credentialProvider.GetCredential(key.CredentialId, key.Exchange);
        if (credential is null)
        {
            sw.Stop();
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.auth,
                "Credential not found for trading REST check.",
                "未能找到对应的 API 凭据，无法检查交易接口链路。", sw);
        }

        var http = _httpClientFactory.CreateClient();

        try
        {
            // The returned url is the base plus path without the query string, so the timestamp
            // and signature are not stored in the details.
            var (request, url) = BuildSignedTradingRestRequest(key, credential);
            var response = await http.SendAsync(request, cts.Token);
            var statusCode = (int)response.StatusCode;
            var body = await response.Content.ReadAsStringAsync(cts.Token);

            sw.Stop();

            // For 401, GetLocalizedTradingRestAuthFailedMessage gives a rejected-key reason; for
            // 403 it gives a permission or IP-whitelist reason.
            if (statusCode is 401 or 403)
            {
                return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.auth,
                    $"Trading REST authentication failed (HTTP {statusCode}). Check API key, permissions, or IP whitelist.",
                    GetLocalizedTradingRestAuthFailedMessage(key, statusCode), sw,
                    new ConnectivityCheckDetails(url, statusCode, TryExtractExchangeErrorCode(body), null, sw.ElapsedMilliseconds));
            }

            if (!response.IsSuccessStatusCode)
            {
                var code = TryExtractExchangeErrorCode(body);
                return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.http,
                    $"HTTP {statusCode} from trading REST endpoint.",
                    GetLocalizedTradingRestFailedMessage(key, statusCode), sw,
                    new ConnectivityCheckDetails(url, statusCode, code, null, sw.ElapsedMilliseconds));
            }

            if (!ValidateTradingRestResponseBody(key, body))
            {
                return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.http,
                    "Trading REST endpoint responded but returned empty or invalid account data.",
                    "交易接口响应正常，但返回的账户数据为空或无效。请检查 API 配置或交易所服务状态。",
                    sw, new ConnectivityCheckDetails(url, statusCode, null, null, sw.ElapsedMilliseconds));
            }

            return CreateResult(key, ConnectivityCheckStatus.passed, null,
                "Trading REST endpoint authenticated and responded with valid account data.",
                "交易接口认证成功，账户数据正常。", sw,
                new ConnectivityCheckDetails(url, statusCode, null, null, sw.ElapsedMilliseconds));
        }
        catch (HttpRequestException ex) when (ex.InnerException is System.Net.Sockets.SocketException se)
        {
            sw.Stop();
            var stage = se.SocketErrorCode switch
            {
                System.Net.Sockets.SocketError.ConnectionRefused => ConnectivityFailedStage.tcp,
                System.Net.Sockets.SocketError.HostNotFound => ConnectivityFailedStage.dns,
                _ => ConnectivityFailedStage.tcp
            };
            return CreateResult(key, ConnectivityCheckStatus.failed, stage,
                $"Network error: {se.Message}", GetLocalizedNetworkErrorMessage(key, stage), sw,
                new ConnectivityCheckDetails(null, null, null, ex.GetType().Name, sw.ElapsedMilliseconds));
        }
        catch (TaskCanceledException) when (cts.Token.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            sw.Stop();
            return CreateResult(key, ConnectivityCheckStatus.failed, ConnectivityFailedStage.timeout,
                "Trading REST check timed out.", GetLocalizedTimeoutMessage(key), sw,
                new ConnectivityCheckDetails(null, null, null, null, sw.ElapsedMilliseconds));
        }
    }

    /// <summary>
    /// Builds the GET request for the exchange's account endpoint using that exchange's signing
    /// scheme. binance uses a millisecond timestamp and recvWindow=5000 in the query, appends a hex
    /// HMAC of that query as signature, and sends the API key in X-MBX-APIKEY. okx uses an ISO-8601
    /// UTC timestamp with milliseconds and a Base64 HMAC over timestamp + "GET" + path. It sends
    /// the OK-ACCESS headers, plus x-simulated-trading for demo credentials. Other exchanges get an
    /// empty request and an empty URL.
    /// </summary>
    private (HttpRequestMessage Request, string Url) BuildSignedTradingRestRequest(
        ConnectivityCheckKey key,
        LiveExecutionCredential credential)
    {
        var exchange = key.Exchange.ToLowerInvariant();
        var marketType = key.MarketType.ToLowerInvariant();
        var environment = key.Environment.ToLowerInvariant();

        if (exchange == "binance")
        {
            // Only the normalized spellings are listed here; any other value becomes Live.
            var env = environment switch
            {
                "prod" => ExchangeEnvironment.Live,
                "testnet" => ExchangeEnvironment.Testnet,
                "demo" => ExchangeEnvironment.Demo,
                _ => ExchangeEnvironment.Live
            };

            // Unknown market types, including swap, use the spot base and the spot endpoint.
            var baseUrl = marketType switch
            {
                "spot" => BinanceEndpointResolver.ResolveSpotPrivateRestBaseUrl(env, _executionOptions.CurrentValue.Binance),
                "um" => BinanceEndpointResolver.ResolveUsdmPrivateRestBaseUrl(env, _executionOptions.CurrentValue.Binance),
                "cm" => BinanceEndpointResolver.ResolveCoinmPrivateRestBaseUrl(env, _executionOptions.CurrentValue.Binance),
                _ => BinanceEndpointResolver.ResolveSpotPrivateRestBaseUrl(env, _executionOptions.CurrentValue.Binance)
            };

            // Use the basic account info endpoint — no side effects.
            var endpoint = marketType switch
            {
                "spot" => "/api/v3/account",
                "um" => "/fapi/v2/account",
                "cm" => "/dapi/v1/account",
                _ => "/api/v3/account"
            };

            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The signature is computed over exactly this string, and the URL repeats it unchanged
            // before appending the signature parameter last.
            var queryString = $"timestamp={timestamp}&recvWindow=5000";
            var signature = SignBinanceHex(queryString, credential.ApiSecret);
            var url = $"{baseUrl}{endpoint}?{queryString}&signature={signature}";

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("X-MBX-APIKEY", credential.ApiKey);
            return (request, $"{baseUrl}{endpoint}");
        }
        else if (exchange == "okx")
        {
            var options = _executionOptions.CurrentValue;
            // One okx base URL is used for every environment and market type; demo trading is
            // selected only through the header below.
            var baseUrl = options.Okx.BaseUrl;
            var endpoint = "/api/v5/account/config";
            var url = $"{baseUrl}{endpoint}";

            // The format uses the invariant culture; T and Z are written literally, giving UTC
            // time with three fractional digits.
            var timestamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            // The payload includes no query string or body, because this request has neither.
            var signaturePayload = timestamp + "GET" + endpoint;
            var signature = SignBase64(signaturePayload, credential.ApiSecret);

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("OK-ACCESS-KEY", credential.ApiKey);
            request.Headers.TryAddWithoutValidation("OK-ACCESS-SIGN", signature);
            request.Headers.TryAddWithoutValidation("OK-ACCESS-TIMESTAMP", timestamp);
            request.Headers.TryAddWithoutValidation("OK-ACCESS-PASSPHRASE", credential.Passphrase);
            if (credential.UseDemoTrading)
            {
                request.Headers.TryAddWithoutValidation("x-simulated-trading", "1");
            }
            return (request, url);
        }

        return (new HttpRequestMessage(HttpMethod.Get, string.Empty), string.Empty);
    }

    /// <summary>
    /// binance passes if either "balances" or "assets" is a non-empty array. okx needs code "0" and
    /// a non-empty "data" array. Other exchanges pass on any parseable JSON. Parse failures and
    /// properties of the wrong JSON kind return false.
    /// </summary>
    private static bool ValidateTradingRestResponseBody(ConnectivityCheckKey key, string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var exchange = key.Exchange.ToLowerInvariant();

            if (exchange == "binance")
            {
                if (root.TryGetProperty("balances", out var balances) && balances.GetArrayLength() > 0)
                    return true;
                if (root.TryGetProperty("assets", out var assets) && assets.GetArrayLength() > 0)
                    return true;
                return false;
            }

            if (exchange == "okx")
            {
                if (root.TryGetProperty("code", out var code) && code.GetString() == "0"
                    && root.TryGetProperty("data", out var data) && data.GetArrayLength() > 0)
                    return true;
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the same HMAC-SHA256 as SignBase64, but renders it as lower-case hex for the binance
    /// signature query parameter.
    /// </summary>
    private static string SignBinanceHex(string payload, string secret)
    {
        var secretBytes = System.Text.Encoding.UTF8.GetBytes(secret);
        using var hmac = new System.Security.Cryptography.HMACSHA256(secretBytes);
        var hash = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// 401 maps to a rejected-key reason. Any other status maps to a permission or IP-whitelist
    /// reason, and 403 is the only other status the caller passes.
    /// </summary>
    private static string GetLocalizedTradingRestAuthFailedMessage(ConnectivityCheckKey key, int statusCode)
    {
        var exchange = FormatExchangeLabel(key.Exchange);
        var marketType = FormatMarketTypeLabel(key.MarketType);
        var reason = statusCode == 401 ? "API Key 被拒绝" : "API Key 权限不足（IP 白名单或权限设置）";
        return $"{exchange} {marketType} 交易接口认证失败（HTTP {statusCode}）。{reason}。请检查 API 配置、权限或 IP 白名单。";
    }

    /// <summary>
    /// Chooses a public metadata URL for one instrument. For binance this is exchangeInfo filtered
    /// to a single BTC symbol, on the public base for the market type. For okx it is the
    /// instruments call for one BTC-USDT spot or swap instrument. Unknown market types fall back to
    /// spot, and unknown exchanges get an empty URL.
    /// </summary>
    private (string Url, HttpMethod VerbMethod) ResolvePublicRestPingUrl(ConnectivityCheckKey key)
    {
        var exchange = key.Exchange.ToLowerInvariant();
        var marketType = key.MarketType.ToLowerInvariant();
        var environment = key.Environment.ToLowerInvariant();

        if (exchange == "binance")
        {
            var env = environment switch
            {
                "prod" => ExchangeEnvironment.Live,
                "testnet" => ExchangeEnvironment.Testnet,
                "demo" => ExchangeEnvironment.Demo,
                _ => ExchangeEnvironment.Live
            };
            var baseUrl = marketType switch
            {
                "spot" => BinanceEndpointResolver.ResolveSpotPublicRestBaseUrl(env, _executionOptions.CurrentValue.Binance),
                "um" => BinanceEndpointResolver.ResolveUsdmPublicRestBaseUrl(env, _executionOptions.CurrentValue.Binance),
                "cm" => BinanceEndpointResolver.ResolveCoinmPublicRestBaseUrl(env, _executionOptions.CurrentValue.Binance),
                _ => BinanceEndpointResolver.ResolveSpotPublicRestBaseUrl(env, _executionOptions.CurrentValue.Binance)
            };
            var endpoint = marketType switch
            {
                "spot" => "/api/v3/exchangeInfo?symbol=BTCUSDT",
                "um" => "/fapi/v1/exchangeInfo?symbol=BTCUSDT",
                "cm" => "/dapi/v1/exchangeInfo?symbol=BTCUSD_PERP",
                _ => "/api/v3/exchangeInfo?symbol=BTCUSDT"
            };
            return (baseUrl + endpoint, HttpMethod.Get);
        }

        if (exchange == "okx")
        {
            var options = _executionOptions.CurrentValue;
            // Only "swap" selects SWAP; um, cm and spot keys all query the spot instrument.
            var instType = marketType == "swap" ? "SWAP" : "SPOT";
            var instId = marketType == "swap" ? "BTC-USDT-SWAP" : "BTC-USDT";
            return ($"{options.Okx.BaseUrl}/api/v5/public/instruments?instType={instType}&instId={instId}", HttpMethod.Get);
        }

        return (string.Empty, HttpMethod.Get);
    }

    /// <summary>
    /// For binance, builds a miniTicker stream URL (BTCUSDT, or BTCUSD_PERP on cm) through
    /// BinanceWebSocketUrlBuilder. The traffic class is Market for um and Public for the rest. For
    /// okx, returns the public WS URL from the options, and the subscription is sent separately.
    /// Unknown exchanges get an empty string.
    /// </summary>
    private string ResolvePublicMarketWsUrl(ConnectivityCheckKey key)
    {
        var exchange = key.Exchange.ToLowerInvariant();
        var marketType = key.MarketType.ToLowerInvariant();
        var environment = key.Environment.ToLowerInvariant();

        if (exchange == "binance")
        {
            var env = environment switch
            {
                "prod" => ExchangeEnvironment.Live,
                "testnet" => ExchangeEnvironment.Testnet,
                "demo" => ExchangeEnvironment.Demo,
                _ => ExchangeEnvironment.Live
            };
            var mt = marketType switch
            {
                "spot" => ExchangeMarketType.Spot,
                "um" => ExchangeMarketType.UsdmFutures,
                "cm" => ExchangeMarketType.CoinmFutures,
                _ => ExchangeMarketType.Spot
            };
            var stream = mt == ExchangeMarketType.CoinmFutures
                ? "btcusd_perp@miniTicker"
                : "btcusdt@miniTicker";
            var traffic = mt == ExchangeMarketType.UsdmFutures
                ? BinanceWebSocketTraffic.Market
                : BinanceWebSocketTraffic.Public;
            return mt switch
            {
                ExchangeMarketType.UsdmFutures =>
                    BinanceWebSocketUrlBuilder.Build(_executionOptions.CurrentValue.Binance, env, ExchangeMarketType.UsdmFutures, traffic, false, stream).ToString(),
                ExchangeMarketType.CoinmFutures =>
                    BinanceWebSocketUrlBuilder.Build(_executionOptions.CurrentValue.Binance, env, ExchangeMarketType.CoinmFutures, BinanceWebSocketTraffic.Public, false, stream).ToString(),
                _ =>
                    BinanceWebSocketUrlBuilder.Build(_executionOptions.CurrentValue.Binance, env, ExchangeMarketType.Spot, BinanceWebSocketTraffic.Public, false, stream).ToString()
            };
        }

        if (exchange == "okx")
        {
            return OkxEndpointResolver.ResolvePublicWebSocketUrl(_executionOptions.CurrentValue.Okx);
        }

        return string.Empty;
    }

    private string? ResolvePublicMarketWsSubscription(ConnectivityCheckKey key)
    {
        // OKX public market WS requires a subscription message to receive data.
        // Binance streams are named in the URL, so no subscription is sent.
        var exchange = key.Exchange.ToLowerInvariant();
        // The ticker subscription always names BTC-USDT, whatever the key's market type.
        if (exchange == "okx")
        {
            return "{\"op\":\"subscribe\",\"args\":[{\"channel\":\"tickers\",\"instId\":\"BTC-USDT\"}]}";
        }
        return null;
    }

    /// <summary>
    /// Builds the Chinese text from the display labels and the status code; the caller builds the
    /// English message itself.
    /// </summary>
    private static string GetLocalizedPublicRestFailedMessage(ConnectivityCheckKey key, int statusCode)
    {
        var exchange = FormatExchangeLabel(key.Exchange);
        var marketType = FormatMarketTypeLabel(key.MarketType);
        return $"{exchange} {marketType} 公共行情 REST 接口返回 HTTP {statusCode}，系统未能确认该接口是否可用。请检查当前网络环境、DNS 或交易所服务状态。";
    }

    private static string GetLocalizedTradingRestFailedMessage(ConnectivityCheckKey key, int statusCode)
    {
        var exchange = FormatExchangeLabel(key.Exchange);
        var marketType = FormatMarketTypeLabel(key.MarketType);
        return $"{exchange} {marketType} 交易接口暂时不可达（HTTP {statusCode}）。系统无法确认账户状态或下单撤单能力。请检查 API 配置、权限、IP 白名单或交易所服务状态。";
    }

    /// <summary>
    /// Only dns, tcp and tls have their own label; any other stage gets a generic network-error
    /// label.
    /// </summary>
    private static string GetLocalizedNetworkErrorMessage(ConnectivityCheckKey key, ConnectivityFailedStage stage)
    {
        var exchange = FormatExchangeLabel(key.Exchange);
        var marketType = FormatMarketTypeLabel(key.MarketType);
        var stageLabel = stage switch
        {
            ConnectivityFailedStage.dns => "DNS 解析失败",
            ConnectivityFailedStage.tcp => "TCP 连接失败",
            ConnectivityFailedStage.tls => "TLS 握手失败",
            _ => "网络连接异常"
        };
        return $"{exchange} {marketType} 链路检查遇到网络层异常：{stageLabel}。当前网络环境无法稳定访问该交易所。请检查本机网络、DNS、防火墙或安全软件是否限制应用联网。";
    }

    /// <summary>
    /// Three known okx login codes have specific reasons. Other codes, including "timeout" and
    /// "ws_close", get a generic login-failure reason, and the code itself is always shown in the
    /// text.
    /// </summary>
    private static string GetLocalizedOkxLoginFailedMessage(ConnectivityCheckKey key, string code)
    {
        var exchange = FormatExchangeLabel(key.Exchange);
        var marketType = FormatMarketTypeLabel(key.MarketType);
        var reason = code switch
        {
            "50027" => "API 密钥无效或权限不足",
            "50028" => "IP 受限",
            "50029" => "请求过于频繁",
            _ => "登录认证失败"
        };
        return $"{exchange} {marketType} 账户事件 WebSocket 登录失败：{reason}（错误码 {code}）。请检查 API 配置、权限或 IP 白名单。";
    }

    private static string GetLocalizedTimeoutMessage(ConnectivityCheckKey key)
    {
        var exchange = FormatExchangeLabel(key.Exchange);
        var marketType = FormatMarketTypeLabel(key.MarketType);
        return $"{exchange} {marketType} 链路检查超时。当前网络可能无法稳定访问该交易所，或交易所服务暂时不可达。请稍后重试或检查本机网络环境。";
    }

    private static string GetLocalizedWsNoDataMessage(ConnectivityCheckKey key)
    {
        var exchange = FormatExchangeLabel(key.Exchange);
        var marketType = FormatMarketTypeLabel(key.MarketType);
        return $"{exchange} {marketType} 行情 WebSocket 已连接，但未能在限定时间内接收到有效数据。该链路暂不可用于机器人启动，请稍后重试或检查当前网络环境。";
    }

    private static string GetLocalizedWsHandshakeFailedMessage(ConnectivityCheckKey key)
    {
        var exchange = FormatExchangeLabel(key.Exchange);
        var marketType = FormatMarketTypeLabel(key.MarketType);
        return $"{exchange} {marketType} 行情 WebSocket 握手失败。当前网络环境无法稳定访问交易所行情链路。请检查 DNS、TLS 配置、防火墙或安全软件是否限制应用联网。";
    }

    /// <summary>
    /// Only the exchange label is used; the market type is not part of this message.
    /// </summary>
    private static string GetLocalizedDnsFailedMessage(ConnectivityCheckKey key)
    {
        return $"{FormatExchangeLabel(key.Exchange)} 域名解析失败。请检查 DNS 是否可用，或本机网络环境是否正常。";
    }

    private static string GetLocalizedTlsFailedMessage(ConnectivityCheckKey key)
    {
        return $"{FormatExchangeLabel(key.Exchange)} TLS 安全连接建立失败。请检查系统时间是否准确，或防火墙/安全软件是否干扰了安全连接。";
    }

    /// <summary>
    /// Known exchanges get display names; any other exchange is shown as given, with its case
    /// unchanged.
    /// </summary>
    private static string FormatExchangeLabel(string exchange) => exchange.ToLowerInvariant() switch
    {
        "binance" => "Binance",
        "okx" => "OKX",
        _ => exchange
    };

    /// <summary>
    /// Known market types are shown upper-case or capitalized; any other value is shown as given.
    /// </summary>
    private static string FormatMarketTypeLabel(string marketType) => marketType.ToLowerInvariant() switch
    {
        "spot" => "Spot",
        "um" => "UM",
        "cm" => "CM",
        "swap" => "Swap",
        _ => marketType
    };

    /// <summary>
    /// A single factory for all results. It stops the stopwatch, which does nothing if the caller
    /// already stopped it, and takes LatencyMs from it, so a caller that stopped earlier keeps that
    /// earlier measure. CheckedAt is the creation time; CheckAsync takes its cache timestamp
    /// separately, afterwards.
    /// </summary>
    private static ConnectivityCheckResult CreateResult(
        ConnectivityCheckKey key,
        ConnectivityCheckStatus status,
        ConnectivityFailedStage? failedStage,
        string message,
        string? localizedMessageZh,
        System.Diagnostics.Stopwatch sw,
        ConnectivityCheckDetails? details = null)
    {
        sw.Stop();
        return new ConnectivityCheckResult(
            Key: key,
            Status: status,
            FailedStage: failedStage,
            Message: message,
            LocalizedMessageZh: localizedMessageZh,
            LatencyMs: sw.ElapsedMilliseconds,
            CheckedAt: DateTimeOffset.UtcNow,
            Details: details);
    }

    /// <summary>
    /// Guesses a stage from the exception text, testing in this order: dns (DNS, host), tls (TLS,
    /// SSL, certificate), tcp (connect), then timeout. Example: "The SSL connection could not be
    /// established" contains both SSL and connect, but the TLS test runs first, so the result is
    /// tls. A message containing "host" anywhere is dns, even if it also mentions a certificate.
    /// </summary>
    private static ConnectivityFailedStage ClassifyExceptionStage(Exception ex)
    {
        var msg = ex.Message;
        if (msg.Contains("DNS", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("host", StringComparison.OrdinalIgnoreCase))
            return ConnectivityFailedStage.dns;
        if (msg.Contains("TLS", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("certificate", StringComparison.OrdinalIgnoreCase))
            return ConnectivityFailedStage.tls;
        if (msg.Contains("connect", StringComparison.OrdinalIgnoreCase))
            return ConnectivityFailedStage.tcp;
        if (msg.Contains("timeout", StringComparison.OrdinalIgnoreCase))
            return ConnectivityFailedStage.timeout;
        return ConnectivityFailedStage.unknown;
    }

    /// <summary>
    /// Returns the raw JSON text of "code", or else of "errorCode". A numeric code such as -1 comes
    /// back as -1, while a string code "1" keeps its quotes. The result is null for blank bodies,
    /// non-JSON bodies, or a root that is not an object, because TryGetProperty then throws and the
    /// exception is swallowed.
    /// </summary>
    private static string? TryExtractExchangeErrorCode(string? body)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("code", out var codeEl))
                return codeEl.GetRawText();
            if (doc.RootElement.TryGetProperty("errorCode", out var errEl))
                return errEl.GetRawText();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Collapses the accepted aliases to um, cm, swap or spot. Any other value is returned trimmed
    /// and lower-cased instead of being rejected, so null or blank becomes empty and
    /// DeriveKeysForBot then yields no keys. Example: " USDTM " becomes "um".
    /// </summary>
    private static string NormalizeMarketType(string? marketType) =>
        (marketType ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "um" or "usdm" or "usdmfutures" or "usdtm" => "um",
            "cm" or "coinm" or "coinmfutures" => "cm",
            "swap" => "swap",
            "spot" => "spot",
            _ => (marketType ?? string.Empty).Trim().ToLowerInvariant()
        };

    /// <summary>
    /// The result is always prod, testnet or demo; null, empty and unknown values all become prod.
    /// </summary>
    private static string NormalizeEnvironment(string? environment) =>
        (environment ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "live" or "prod" or "production" => "prod",
            "test" or "testnet" => "testnet",
            "demo" or "sandbox" => "demo",
            _ => "prod"
        };

    /// <summary>
    /// Prepares endpoints for log output. It drops everything from the first '?' and, for binance
    /// only, passes the result to SanitizeBinanceUserWsUrl. Blank input is returned unchanged.
    /// Example: a binance exchangeInfo URL loses its symbol query but keeps its path, since
    /// "exchangeInfo" is shorter than 20 characters.
    /// </summary>
    internal static string? SanitizeEndpoint(string? endpoint, string? exchange = null)
    {
        if (string.IsNullOrWhiteSpace(endpoint)) return endpoint;

        // Strip query string
        var queryIdx = endpoint.IndexOf('?');
        var result = queryIdx >= 0 ? endpoint.Substring(0, queryIdx) : endpoint;

        // Binance user data stream: mask listenKey (last path segment)
        if (string.Equals(exchange, "binance", StringComparison.OrdinalIgnoreCase))
        {
            result = SanitizeBinanceUserWsUrl(result);
        }

        return result;
    }

    internal static string? SanitizeBinanceUserWsUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return url;

        var queryIdx = url.IndexOf('?');
        var result = queryIdx >= 0 ? url.Substring(0, queryIdx) : url;

        var lastSlash = result.LastIndexOf('/');
        if (lastSlash < 0 || lastSlash == result.Length - 1) return result;

        var listenKeyCandidate = result.Substring(lastSlash + 1);
        if (listenKeyCandidate.Length < 20) return result;

        return result.Substring(0, lastSlash + 1) + "***";
    }
}
