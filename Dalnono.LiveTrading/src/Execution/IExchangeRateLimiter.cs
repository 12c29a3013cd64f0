/*
 * Throttles exchange calls. One WaitAsync takes a cost for a key, with a default of 1, and the
 * other waits per exchange, credential and HTTP request. RecordFailure reports a failed response's
 * status and its exchange error code.
 */
using System.Net;

namespace Dalnono.LiveTrading.Execution;

public interface IExchangeRateLimiter
{
    ValueTask WaitAsync(
        string key,
        int cost = 1,
        CancellationToken ct = default);

    ValueTask WaitAsync(
        string exchange,
        string credentialId,
        HttpRequestMessage request,
        CancellationToken ct = default);

    void RecordFailure(
        string exchange,
        string credentialId,
        HttpRequestMessage request,
        HttpStatusCode statusCode,
        string? exchangeErrorCode);
}
