using System.Net;
using Dalnono.LiveTrading.Abstractions;
using Microsoft.Extensions.Logging;

namespace Dalnono.LiveTrading.Execution;

/// <summary>
/// The one path by which executors and instrument lookups reach an exchange's REST API: it waits
/// on the rate limiter, sends, reads the body, and turns transport failures, throttling and server
/// errors into the exchange exception types. Other replies (including 4xx with the exchange's own
/// error body) are returned, because only the caller knows that exchange's error codes; they do not
/// count towards the limiter's circuit breaker, so a rejected order cannot block the account.
/// </summary>
internal sealed class ExchangeRestClient
{
    private readonly IExchangeRateLimiter _rateLimiter;
    private readonly ILogger<ExchangeRestClient>? _logger;

    public ExchangeRestClient(IExchangeRateLimiter rateLimiter, ILogger<ExchangeRestClient>? logger = null)
    {
        _rateLimiter = rateLimiter;
        _logger = logger;
    }

    /// <param name="exchange">"binance" or "okx"; selects the rate-limit rules.</param>
    /// <param name="symbol">Only for log lines and messages.</param>
    /// <param name="credentialId">Rate limits and failure counts are kept per credential; null for public calls.</param>
    /// <param name="outcomeUnknownOnFailure">
    /// True for calls that change state on the exchange (placing an order): when the reply is lost
    /// the order may or may not exist, so the caller must query it (ExchangeNeedsStatusQueryException)
    /// instead of retrying blindly (ExchangeTransientException).
    /// </param>
    public async Task<ExchangeRestResponse> SendAsync(
        string exchange,
        HttpClient client,
        HttpRequestMessage request,
        string symbol,
        string? credentialId,
        bool outcomeUnknownOnFailure,
        CancellationToken cancellationToken)
    {
        var credentialKey = credentialId ?? string.Empty;
        await _rateLimiter.WaitAsync(exchange, credentialKey, request, cancellationToken);

        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            _logger?.LogWarning(ex, "{Exchange} {Method} {Path} failed in transport. Symbol={Symbol}",
                exchange, request.Method, request.RequestUri?.AbsolutePath, symbol);
            var message = $"{exchange} {request.Method} {request.RequestUri?.AbsolutePath} got no reply for {symbol}: {ex.Message}";
            throw outcomeUnknownOnFailure
                ? new ExchangeNeedsStatusQueryException(null, ex.Message, message, ex)
                : new ExchangeTransientException(null, ex.Message, message, ex);
        }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            var status = response.StatusCode;
            var result = new ExchangeRestResponse(status, body);
            if (result.IsSuccessStatusCode)
            {
                return result;
            }

            var path = request.RequestUri?.AbsolutePath;
            // 429 is throttling, 418 is Binance's ban after ignoring 429s; both are worth a later retry.
            if (status is HttpStatusCode.TooManyRequests || (int)status == 418)
            {
                _rateLimiter.RecordFailure(exchange, credentialKey, request, status, null);
                throw new ExchangeTransientException(((int)status).ToString(), body, $"{exchange} rate limit hit on {path} for {symbol}.");
            }

            // A 5xx after a state-changing call may still have been executed by the matching engine.
            if ((int)status >= 500)
            {
                _rateLimiter.RecordFailure(exchange, credentialKey, request, status, null);
                var message = $"{exchange} {path} answered {(int)status} for {symbol}.";
                throw outcomeUnknownOnFailure
                    ? new ExchangeNeedsStatusQueryException(((int)status).ToString(), body, message)
                    : new ExchangeTransientException(((int)status).ToString(), body, message);
            }

            return result;
        }
    }
}
