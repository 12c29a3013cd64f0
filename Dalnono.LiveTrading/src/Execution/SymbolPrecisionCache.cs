/*
 * Caches per-symbol lot and price precision fetched from Binance spot, Binance USD-M futures, OKX
 * spot and OKX swap public endpoints, in one case-insensitive concurrent dictionary. Each public
 * getter returns a fresh cached entry when one exists; otherwise it sends a request through
 * QueryWithRetryAsync and passes a parser that builds SymbolPrecision values and writes them
 * through Store. Store timestamps each entry and sometimes triggers a sweep of expired entries,
 * while TryGetFresh evicts an expired entry when it is read. Any failure or missing symbol ends in
 * SymbolPrecision.Default rather than an exception, unless cancellation escapes during a retry
 * wait.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;

namespace Dalnono.LiveTrading.Execution;

public sealed class SymbolPrecisionCache
{
    private static readonly TimeSpan InitialRetryDelay = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(1);
    private const int MaxAttempts = 3;
    private const int SweepThreshold = 200;
    private const string FuturesKeyPrefix = "um:";

    /// <summary>
    /// Keys ignore case, so "btcusdt" and "BTCUSDT" share one entry; futures keys carry the "um:"
    /// prefix, while Binance spot and both OKX getters store unprefixed keys in the same map.
    /// </summary>
    private readonly ConcurrentDictionary<string, SymbolPrecision> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<SymbolPrecisionCache>? _logger;
    /// <summary>
    /// Starts at construction time, so no sweep can run until more than an hour after the cache is
    /// created.
    /// </summary>
    private DateTimeOffset _lastSweep = DateTimeOffset.UtcNow;

    public SymbolPrecisionCache(IHttpClientFactory httpClientFactory, ILogger<SymbolPrecisionCache>? logger = null)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// An entry whose CachedAt is the default value never expires here; an expired entry is removed
    /// on read, so the caller refetches it.
    /// </summary>
    private bool TryGetFresh(string symbol, out SymbolPrecision cached)
    {
        if (!_cache.TryGetValue(symbol, out cached))
            return false;
        if (cached.CachedAt != default && DateTimeOffset.UtcNow - cached.CachedAt > CacheTtl)
        {
            _cache.TryRemove(symbol, out _);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Every write goes through here so that CachedAt is stamped with the current time, overwriting
    /// whatever the parser set.
    /// </summary>
    private void Store(string symbol, SymbolPrecision precision)
    {
        _cache[symbol] = precision with { CachedAt = DateTimeOffset.UtcNow };
        // A sweep needs both a large map (200 or more entries) and more than an hour since the
        // last sweep, so most writes skip the full scan.
        if (_cache.Count >= SweepThreshold && DateTimeOffset.UtcNow - _lastSweep > CacheTtl)
            SweepStaleEntries();
    }

    private void SweepStaleEntries()
    {
        // The timestamp is set before scanning, so concurrent writers arriving during the scan see
        // a recent sweep and do not start another.
        _lastSweep = DateTimeOffset.UtcNow;
        var cutoff = DateTimeOffset.UtcNow - CacheTtl;
        var removedCount = 0;
        var staleKeys = new List<string>();

        // Keys are collected first and removed in a second pass; TryGetValue guards against
        // entries that another thread removed meanwhile.
        foreach (var key in _cache.Keys)
        {
            if (_cache.TryGetValue(key, out var entry) &&
                entry.CachedAt != default &&
                entry.CachedAt < cutoff)
            {
                staleKeys.Add(key);
            }
        }

        foreach (var key in staleKeys)
        {
            // Only removals that actually succeeded are counted, because another thread may evict
            // the same key first.
            if (_cache.TryRemove(key, out _))
                removedCount++;
        }

        if (removedCount > 0)
            _logger?.LogDebug("SymbolPrecisionCache sweep removed {RemovedCount} stale entries (cache size: {CacheSize}).", removedCount, _cache.Count);
    }

    public async ValueTask<SymbolPrecision> GetBinanceAsync(string baseUrl, string symbol, CancellationToken ct)
    {
        if (TryGetFresh(symbol, out var cached))
            return cached;

        return await QueryWithRetryAsync(
            "binance",
            symbol,
            innerCt => _httpClientFactory.CreateClient().GetAsync(baseUrl + "/api/v3/exchangeInfo", innerCt),
            async (response, innerCt) =>
            {
                var responseData = await response.Content.ReadFromJsonAsync<BinanceExchangeInfoResponse>(innerCt);
                if (responseData?.Symbols == null)
                    return SymbolPrecision.Default;

                foreach (var info in responseData.Symbols)
                {
                    if (string.IsNullOrWhiteSpace(info.Symbol))
                        continue;

                    // A missing filter list or filter leaves the related fields at 0 through
                    // ParseDecimal(null).
                    var lotFilter = info.Filters?.FirstOrDefault(f => string.Equals(f.FilterType, "LOT_SIZE", StringComparison.OrdinalIgnoreCase));
                    var priceFilter = info.Filters?.FirstOrDefault(f => string.Equals(f.FilterType, "PRICE_FILTER", StringComparison.OrdinalIgnoreCase));
                    var precision = new SymbolPrecision(
                        info.Symbol!,
                        ParseDecimal(lotFilter?.StepSize),
                        ParseDecimal(lotFilter?.MinQty),
                        ParseDecimal(priceFilter?.TickSize),
                        ParseDecimal(priceFilter?.MinPrice),
                        lotFilter?.StepSize);
                    Store(info.Symbol!, precision);
                }

                // The requested symbol is read back from the cache rather than searched for in the
                // response; if the exchange did not list it, Default is returned and nothing is
                // cached for it.
                return TryGetFresh(symbol, out var storedPrecision) ? storedPrecision : SymbolPrecision.Default;
            },
            ct) ?? SymbolPrecision.Default;
    }

    public async ValueTask<SymbolPrecision> GetOkxSpotAsync(string baseUrl, string symbol, CancellationToken ct)
    {
        if (TryGetFresh(symbol, out var cached))
            return cached;

        return await QueryWithRetryAsync(
            "okx",
            symbol,
            innerCt =>
            {
                var client = _httpClientFactory.CreateClient();
                // The instrument id is escaped and sent as a query filter, so only the requested
                // instrument is fetched and cached.
                var requestUrl = baseUrl + "/api/v5/public/instruments?instType=SPOT&instId=" + Uri.EscapeDataString(symbol);
                return client.GetAsync(requestUrl, innerCt);
            },
            async (response, innerCt) =>
            {
                var responseData = await response.Content.ReadFromJsonAsync<OkxInstrumentSpotResponse>(innerCt);
                // Only the first returned instrument is used; an empty or missing data array
                // yields Default without caching.
                var item = responseData?.Data?.FirstOrDefault();
                if (item is null)
                    return SymbolPrecision.Default;

                var precision = new SymbolPrecision(
                    item.InstId ?? symbol,
                    ParseDecimal(item.LotSize),
                    ParseDecimal(item.MinSize),
                    ParseDecimal(item.TickSize),
                    0m,
                    item.LotSize);
                // The entry is keyed by the requested symbol, not by the InstId from the response,
                // so the next lookup with the same string hits the cache.
                Store(symbol, precision);
                return precision;
            },
            ct) ?? SymbolPrecision.Default;
    }

    public async ValueTask<SymbolPrecision> GetBinanceFuturesAsync(string baseUrl, string symbol, CancellationToken ct)
    {
        // USD-M lists the same symbols as spot with other lot steps, so its entries are keyed apart.
        if (TryGetFresh(FuturesKeyPrefix + symbol, out var cached))
            return cached;

        return await QueryWithRetryAsync(
            "binance-futures",
            symbol,
            innerCt => _httpClientFactory.CreateClient().GetAsync(baseUrl + "/fapi/v1/exchangeInfo", innerCt),
            async (response, innerCt) =>
            {
                var responseData = await response.Content.ReadFromJsonAsync<BinanceExchangeInfoResponse>(innerCt);
                if (responseData?.Symbols == null)
                    return SymbolPrecision.Default;

                foreach (var info in responseData.Symbols)
                {
                    if (string.IsNullOrWhiteSpace(info.Symbol))
                        continue;

                    var lotFilter = info.Filters?.FirstOrDefault(f => string.Equals(f.FilterType, "LOT_SIZE", StringComparison.OrdinalIgnoreCase));
                    var priceFilter = info.Filters?.FirstOrDefault(f => string.Equals(f.FilterType, "PRICE_FILTER", StringComparison.OrdinalIgnoreCase));
                    var precision = new SymbolPrecision(
                        info.Symbol!,
                        ParseDecimal(lotFilter?.StepSize),
                        ParseDecimal(lotFilter?.MinQty),
                        ParseDecimal(priceFilter?.TickSize),
                        ParseDecimal(priceFilter?.MinPrice),
                        lotFilter?.StepSize);
                    // The same symbol names as spot are stored under the prefixed key so they do
                    // not overwrite spot entries.
                    Store(FuturesKeyPrefix + info.Symbol!, precision);
                }

                return TryGetFresh(FuturesKeyPrefix + symbol, out var storedPrecision) ? storedPrecision : SymbolPrecision.Default;
            },
            ct) ?? SymbolPrecision.Default;
    }

    public async ValueTask<SymbolPrecision> GetOkxSwapAsync(string baseUrl, string symbol, CancellationToken ct)
    {
        if (TryGetFresh(symbol, out var cached))
            return cached;

        return await QueryWithRetryAsync(
            "okx-swap",
            symbol,
            innerCt =>
            {
                var client = _httpClientFactory.CreateClient();
                var requestUrl = baseUrl + "/api/v5/public/instruments?instType=SWAP&instId=" + Uri.EscapeDataString(symbol);
                return client.GetAsync(requestUrl, innerCt);
            },
            async (response, innerCt) =>
            {
                // Swap instruments are parsed with the spot response type and mapped the same way
                // as spot, with minimum price fixed at 0.
                var responseData = await response.Content.ReadFromJsonAsync<OkxInstrumentSpotResponse>(innerCt);
                var item = responseData?.Data?.FirstOrDefault();
                if (item is null)
                    return SymbolPrecision.Default;

                var precision = new SymbolPrecision(
                    item.InstId ?? symbol,
                    ParseDecimal(item.LotSize),
                    ParseDecimal(item.MinSize),
                    ParseDecimal(item.TickSize),
                    0m,
                    item.LotSize);
                Store(symbol, precision);
                return precision;
            },
            ct) ?? SymbolPrecision.Default;
    }

    /// <summary>
    /// Makes up to MaxAttempts requests, waiting between them with a delay that grows by half each
    /// time: a 503, then a 503, then a 503 waits 200 ms, then 300 ms, then gives up. It returns the
    /// parser's result or a default value, which the callers replace with SymbolPrecision.Default.
    /// </summary>
    private async ValueTask<T?> QueryWithRetryAsync<T>(
        string exchange,
        string symbol,
        Func<CancellationToken, Task<HttpResponseMessage>> requestFactory,
        Func<HttpResponseMessage, CancellationToken, ValueTask<T?>> parser,
        CancellationToken ct)
    {
        var delay = InitialRetryDelay;
        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            HttpResponseMessage? response = null;
            try
            {
                response = await requestFactory(ct);
                if (!response.IsSuccessStatusCode)
                {
                    var status = (int)response.StatusCode;
                    // Only 5xx responses are retried, and not on the last attempt; 4xx and other
                    // non-success codes fall back at once.
                    if (status >= 500 && attempt < MaxAttempts - 1)
                    {
                        _logger?.LogWarning("Symbol precision lookup for {Exchange} {Symbol} returned HTTP {StatusCode}; retrying in {DelayMs}ms (attempt {Attempt}).", exchange, symbol, status, delay.TotalMilliseconds, attempt + 1);
                        // If ct is cancelled during this wait, Task.Delay throws; the retry catch
                        // below may take it on an early attempt, but the Task.Delay there throws
                        // again and the exception leaves this method.
                        await Task.Delay(delay, ct);
                        delay = TimeSpan.FromTicks((long)(delay.Ticks * 1.5));
                        continue;
                    }

                    _logger?.LogWarning("Symbol precision lookup for {Exchange} {Symbol} returned HTTP {StatusCode}; falling back to default precision.", exchange, symbol, status);
                    return default!;
                }

                // The parser is awaited inside the try, so the body is fully read before finally
                // disposes the response, and parser exceptions such as malformed JSON are caught
                // below.
                return await parser(response, ct);
            }
            catch (Exception ex) when (attempt < MaxAttempts - 1 && IsRetriableException(ex))
            {
                _logger?.LogWarning(ex, "Symbol precision lookup for {Exchange} {Symbol} failed; retrying in {DelayMs}ms (attempt {Attempt}).", exchange, symbol, delay.TotalMilliseconds, attempt + 1);
                await Task.Delay(delay, ct);
                delay = TimeSpan.FromTicks((long)(delay.Ticks * 1.5));
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Symbol precision lookup for {Exchange} {Symbol} failed after {Attempts} attempts; falling back to default precision.", exchange, symbol, attempt + 1);
                return default!;
            }
            finally
            {
                // Disposes the response on every path, including continue and return, so each
                // attempt releases its connection.
                response?.Dispose();
            }
        }

        return default!;
    }

    private static bool IsRetriableException(Exception ex) =>
        ex is HttpRequestException || ex is TaskCanceledException || ex is TimeoutException;

    private static decimal ParseDecimal(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return 0m;

        // Float with the invariant culture accepts strings such as "0.00100000" or "1e-5",
        // whatever the machine's locale; null, blank or unparseable input gives 0, which callers
        // cannot tell apart from a real zero.
        return decimal.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : 0m;
    }
}
