using System.Collections.Concurrent;
using System.Net;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;
using Microsoft.Extensions.Options;

namespace Dalnono.LiveTrading.Execution;

/// <summary>
/// Token buckets per exchange, credential and matching rule (LiveTrading:Execution:RateLimit), so
/// one account's burst never spends another's allowance. Throttling replies back off the account
/// (doubling up to MaxBackoff); repeated throttling or server errors open a circuit breaker that
/// refuses calls for CircuitBreakerDuration instead of hammering an exchange that is refusing us.
/// </summary>
internal sealed class TokenBucketExchangeRateLimiter : IExchangeRateLimiter
{
    /// <summary>
    /// Kept under the exchanges' published limits: Binance spot allows 6000 weight a minute and
    /// 50 orders per 10 s; OKX allows about 60 order calls per 2 s and 20 reads per 2 s per endpoint.
    /// </summary>
    private static readonly RateLimitRule[] DefaultRules =
    [
        new() { Exchange = "binance", Method = "POST", PathPattern = "/api/v3/order", Burst = 10, RefillPerSecond = 5 },
        new() { Exchange = "binance", Method = "*", PathPattern = "/fapi/", Burst = 20, RefillPerSecond = 20 },
        new() { Exchange = "binance", Method = "*", PathPattern = "", Burst = 20, RefillPerSecond = 20 },
        new() { Exchange = "okx", Method = "*", PathPattern = "/api/v5/trade/", Burst = 20, RefillPerSecond = 20 },
        new() { Exchange = "okx", Method = "*", PathPattern = "", Burst = 10, RefillPerSecond = 10 },
    ];

    private readonly IOptionsMonitor<LiveTradingExecutionOptions> _options;
    private readonly Func<DateTimeOffset> _utcNow = () => DateTimeOffset.UtcNow;
    private readonly ConcurrentDictionary<string, Bucket> _buckets = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Breaker> _breakers = new(StringComparer.OrdinalIgnoreCase);

    public TokenBucketExchangeRateLimiter(IOptionsMonitor<LiveTradingExecutionOptions> options)
    {
        _options = options;
    }

    public async ValueTask WaitAsync(string key, int cost = 1, CancellationToken ct = default)
    {
        // A plain key has no path or method, so only the exchange-wide rule can match it.
        var exchange = key.Split(':', 2)[0];
        var rule = FindRule(exchange, "*", string.Empty);
        await TakeAsync($"{key}|{RuleKey(rule)}", rule, Math.Max(1, cost), ct);
    }

    public async ValueTask WaitAsync(string exchange, string credentialId, HttpRequestMessage request, CancellationToken ct = default)
    {
        var account = AccountKey(exchange, credentialId);
        if (_breakers.TryGetValue(account, out var breaker))
        {
            var wait = breaker.Remaining(_utcNow());
            if (wait > TimeSpan.Zero)
            {
                if (breaker.IsOpen)
                {
                    throw new ExchangeTransientException(
                        null,
                        null,
                        $"{exchange} calls are paused for {Math.Ceiling(wait.TotalSeconds)} s after repeated failures.");
                }

                await Task.Delay(wait, ct);
            }
        }

        var path = request.RequestUri is null
            ? string.Empty
            : request.RequestUri.IsAbsoluteUri ? request.RequestUri.AbsolutePath : request.RequestUri.OriginalString.Split('?')[0];
        var rule = FindRule(exchange, request.Method.Method, path);
        await TakeAsync($"{account}|{RuleKey(rule)}", rule, Math.Max(1, rule.Weight), ct);
    }

    public void RecordFailure(string exchange, string credentialId, HttpRequestMessage request, HttpStatusCode statusCode, string? exchangeErrorCode)
    {
        var options = _options.CurrentValue.RateLimit;
        var breaker = _breakers.GetOrAdd(AccountKey(exchange, credentialId), _ => new Breaker());
        var rateLimited = statusCode == HttpStatusCode.TooManyRequests || (int)statusCode == 418;
        breaker.Record(_utcNow(), rateLimited, options);
    }

    private async ValueTask TakeAsync(string bucketKey, RateLimitRule rule, int cost, CancellationToken ct)
    {
        var bucket = _buckets.GetOrAdd(bucketKey, _ => new Bucket(rule.Burst, _utcNow()));
        while (true)
        {
            var wait = bucket.TryTake(cost, rule, _utcNow());
            if (wait <= TimeSpan.Zero)
            {
                return;
            }

            await Task.Delay(wait, ct);
        }
    }

    /// <summary>
    /// Configured rules are tried first, then the built-in ones; the longest matching path prefix
    /// wins. With no match at all a lenient 10/s bucket keeps unknown exchanges from bursting.
    /// </summary>
    private RateLimitRule FindRule(string exchange, string method, string path)
    {
        var options = _options.CurrentValue.RateLimit;
        var candidates = options.UseDefaultRules ? options.Rules.Concat(DefaultRules) : options.Rules;
        RateLimitRule? best = null;
        foreach (var rule in candidates)
        {
            if (!string.Equals(rule.Exchange, exchange, StringComparison.OrdinalIgnoreCase)
                || !(rule.Method == "*" || string.Equals(rule.Method, method, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var prefix = rule.PathPattern.TrimEnd('*');
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (best is null || prefix.Length > best.PathPattern.TrimEnd('*').Length)
            {
                best = rule;
            }
        }

        return best ?? new RateLimitRule { Exchange = exchange };
    }

    private static string RuleKey(RateLimitRule rule) => $"{rule.Method}:{rule.PathPattern}";

    private static string AccountKey(string exchange, string credentialId) => $"{exchange}|{credentialId}";

    private sealed class Bucket
    {
        private double _tokens;
        private DateTimeOffset _updatedAt;

        public Bucket(int burst, DateTimeOffset now)
        {
            _tokens = Math.Max(1, burst);
            _updatedAt = now;
        }

        /// <summary>Returns zero when the tokens were taken, else how long until enough refill.</summary>
        public TimeSpan TryTake(int cost, RateLimitRule rule, DateTimeOffset now)
        {
            lock (this)
            {
                var capacity = Math.Max(Math.Max(1, rule.Burst), cost);
                var refill = rule.RefillPerSecond > 0 ? rule.RefillPerSecond : 1;
                _tokens = Math.Min(capacity, _tokens + (now - _updatedAt).TotalSeconds * refill);
                _updatedAt = now;
                if (_tokens >= cost)
                {
                    _tokens -= cost;
                    return TimeSpan.Zero;
                }

                return TimeSpan.FromSeconds((cost - _tokens) / refill);
            }
        }
    }

    private sealed class Breaker
    {
        private int _failures;
        private int _rateLimits;
        private DateTimeOffset _lastFailureAt;
        private DateTimeOffset _blockedUntil;

        public bool IsOpen { get; private set; }

        public TimeSpan Remaining(DateTimeOffset now)
        {
            lock (this)
            {
                return _blockedUntil - now;
            }
        }

        public void Record(DateTimeOffset now, bool rateLimited, RateLimitOptions options)
        {
            lock (this)
            {
                // Failures count as consecutive while they come closer together than the breaker
                // window; an older streak starts over.
                if (now - _lastFailureAt > options.CircuitBreakerDuration)
                {
                    _failures = 0;
                    _rateLimits = 0;
                    IsOpen = false;
                }

                _lastFailureAt = now;
                if (rateLimited)
                {
                    _rateLimits++;
                    var backoff = TimeSpan.FromSeconds(Math.Pow(2, Math.Min(_rateLimits - 1, 16)));
                    _blockedUntil = now + (backoff < options.MaxBackoff ? backoff : options.MaxBackoff);
                }
                else
                {
                    _failures++;
                }

                if (_rateLimits >= options.CircuitBreakerRateLimitThreshold || _failures >= options.CircuitBreakerFailureThreshold)
                {
                    IsOpen = true;
                    _blockedUntil = now + options.CircuitBreakerDuration;
                }
            }
        }
    }
}
