/*
 * Turns exchange error codes, message text, HTTP statuses and exception chains into small
 * reason/stage pairs, and maps those pairs to a coarser legacy string. ClassifyBinanceError and
 * ClassifyOkxError first try the HTTP status through ClassifyHttpStatus, then the exchange code,
 * then whitelist wording in the message, and otherwise fall back to an unknown pair.
 * ClassifyException walks the inner-exception chain and ranks what it finds. The only shared state
 * is one cached unknown pair, so the methods can be called in any order.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Dalnono.Host.LiveTrading;

/// <summary>
/// Stable taxonomy for validation failures.
/// </summary>
public sealed record CredentialValidationErrorClassification(
    string ReasonCode,
    string Stage);

/// <summary>
/// Maps exchange/network telemetry into small DTO-safe classifications without embedding upstream prose.
/// </summary>
public static class CredentialValidationErrorClassifier
{
    /// <summary>
    /// Reused for the case where there is no usable code at all; records compare by value, so this
    /// equals any new ("unknown", "unknown") pair.
    /// </summary>
    private static readonly CredentialValidationErrorClassification UnknownClassification =
        new("unknown", "unknown");

    public static CredentialValidationErrorClassification ClassifyBinanceError(
        long? exchangeCode,
        string? exchangeMessage,
        HttpStatusCode? httpStatus = null)
    {
        // A status of 418, 429, 403 or 500 and above wins over any exchange code; for example, a
        // 429 with code -2014 yields rateLimited, not invalidApiKey.
        var statusClassification = ClassifyHttpStatus(httpStatus);
        if (statusClassification is not null)
        {
            return statusClassification;
        }

        if (exchangeCode is { } code)
        {
            switch (code)
            {
                case -2014:
                    return new CredentialValidationErrorClassification(
                        "invalidApiKey",
                        "authentication");
                case -2015:
                    // Code -2015 splits on the message wording: whitelist text gives the
                    // permission stage, while any other text, including a null message, gives
                    // invalidCredentials.
                    return MentionsIpWhitelist(exchangeMessage)
                        ? new CredentialValidationErrorClassification(
                            "ipWhitelistRestricted",
                            "permission")
                        : new CredentialValidationErrorClassification(
                            "invalidCredentials",
                            "authentication");
                case -1022:
                    return new CredentialValidationErrorClassification(
                        "invalidSecret",
                        "authentication");
                case -1021:
                    return new CredentialValidationErrorClassification(
                        "timestampRejected",
                        "authentication");
                case -1003:
                    return new CredentialValidationErrorClassification(
                        "rateLimited",
                        "rateLimit");
            }
        }

        // Reached for unmatched or null codes, so whitelist wording still classifies the error
        // when the code itself says nothing.
        if (MentionsIpWhitelist(exchangeMessage))
        {
            return new CredentialValidationErrorClassification(
                "ipWhitelistRestricted",
                "permission");
        }

        // A code that is present but not recognised gives stage "http", while a missing code gives
        // the shared unknown pair.
        return exchangeCode is null
            ? UnknownClassification
            : new CredentialValidationErrorClassification("unknown", "http");
    }

    public static CredentialValidationErrorClassification ClassifyOkxError(
        string? exchangeCode,
        string? exchangeMessage,
        HttpStatusCode? httpStatus = null)
    {
        var statusClassification = ClassifyHttpStatus(httpStatus);
        if (statusClassification is not null)
        {
            return statusClassification;
        }

        // Codes match only as exact strings. The whitelist guard is tested before the blank-code
        // guard, so a blank code with whitelist text still yields ipWhitelistRestricted.
        return exchangeCode switch
        {
            "50011" => new CredentialValidationErrorClassification(
                "rateLimited",
                "rateLimit"),
            "50100" => new CredentialValidationErrorClassification(
                "invalidCredentials",
                "authentication"),
            "50101" or "50111" or "50103" or "50119" => new CredentialValidationErrorClassification(
                "invalidApiKey",
                "authentication"),
            "50102" or "50112" or "50107" => new CredentialValidationErrorClassification(
                "timestampRejected",
                "authentication"),
            "50104" or "50105" => new CredentialValidationErrorClassification(
                "invalidPassphrase",
                "authentication"),
            "50113" or "50106" => new CredentialValidationErrorClassification(
                "invalidSecret",
                "authentication"),
            "50110" or "50035" => new CredentialValidationErrorClassification(
                "ipWhitelistRestricted",
                "permission"),
            "50120" => new CredentialValidationErrorClassification(
                "permissionDenied",
                "permission"),
            _ when MentionsIpWhitelist(exchangeMessage) => new CredentialValidationErrorClassification(
                "ipWhitelistRestricted",
                "permission"),
            _ when string.IsNullOrWhiteSpace(exchangeCode) => UnknownClassification,
            _ => new CredentialValidationErrorClassification("unknown", "http"),
        };
    }

    public static CredentialValidationErrorClassification ClassifyException(Exception exception)
    {
        AuthenticationException? authenticationException = null;
        SocketException? socketException = null;
        HttpRequestException? httpRequestException = null;
        var sawTimeout = false;

        // Walks from the outer exception inward, and the ??= assignments keep the outermost
        // exception of each kind.
        for (var current = exception; current is not null; current = current.InnerException!)
        {
            switch (current)
            {
                case AuthenticationException tlsException:
                    authenticationException ??= tlsException;
                    break;
                case SocketException nestedSocketException:
                    socketException ??= nestedSocketException;
                    break;
                // Any OperationCanceledException counts as a timeout here, and that includes
                // TaskCanceledException, which derives from it.
                case TimeoutException or OperationCanceledException:
                    sawTimeout = true;
                    break;
                case HttpRequestException httpException:
                    httpRequestException ??= httpException;
                    break;
            }
        }

        // Sets the priority of the findings: a TLS failure anywhere in the chain beats a socket
        // error, which beats a timeout, which beats an HTTP status.
        if (authenticationException is not null)
        {
            return new CredentialValidationErrorClassification(
                "exchangeEndpointUnreachable",
                "tls");
        }

        if (socketException is not null)
        {
            return ClassifySocketError(socketException.SocketErrorCode);
        }

        if (sawTimeout)
        {
            return new CredentialValidationErrorClassification(
                "timeout",
                "timeout");
        }

        if (httpRequestException is not null)
        {
            // If the StatusCode is null or is not a status that ClassifyHttpStatus recognises, the
            // result falls back to exchangeEndpointUnreachable with stage "unknown".
            return ClassifyHttpStatus(httpRequestException.StatusCode)
                ?? new CredentialValidationErrorClassification(
                    "exchangeEndpointUnreachable",
                    "unknown");
        }

        return UnknownClassification;
    }

    public static string ToLegacyCode(
        string exchange,
        CredentialValidationErrorClassification classification)
    {
        // Only the reason code and the exchange name are read, and the stage is ignored. A
        // whitelist restriction maps to the same string for every exchange.
        if (classification.ReasonCode == "ipWhitelistRestricted")
        {
            return "credential_ip_whitelist_required";
        }

        // The exchange comparison is an exact, case-sensitive match, so "Binance" would fall
        // through to the generic code.
        if (exchange == "binance" &&
            classification.ReasonCode == "invalidCredentials")
        {
            return "credential_ip_whitelist_or_permissions";
        }

        return "credential_validation_failed";
    }

    private static CredentialValidationErrorClassification ClassifySocketError(
        SocketError socketError)
    {
        // Name-resolution errors give stage "dns"; every other socket error, such as a refused
        // connection, gives "tcp".
        return socketError switch
        {
            SocketError.HostNotFound or
            SocketError.TryAgain or
            SocketError.NoData => new CredentialValidationErrorClassification(
                "exchangeEndpointUnreachable",
                "dns"),
            _ => new CredentialValidationErrorClassification(
                "exchangeEndpointUnreachable",
                "tcp"),
        };
    }

    private static CredentialValidationErrorClassification? ClassifyHttpStatus(
        HttpStatusCode? statusCode)
    {
        // A null result means the status decides nothing, which lets the exchange classifiers go
        // on to their codes; a null status and, for example, 400 or 401 both end up here.
        if (statusCode is not { } status)
        {
            return null;
        }

        var code = (int)status;
        // Examples: 429 gives rateLimited, 503 gives exchangeRestUnavailable with stage "http",
        // 403 gives that same pair as 503, and 404 gives null.
        if (code is 418 or 429)
        {
            return new CredentialValidationErrorClassification("rateLimited", "rateLimit");
        }

        if (code >= 500)
        {
            return new CredentialValidationErrorClassification(
                "exchangeRestUnavailable",
                "http");
        }

        if (code == 403)
        {
            return new CredentialValidationErrorClassification(
                "exchangeRestUnavailable",
                "http");
        }

        return null;
    }

    private static bool MentionsIpWhitelist(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return false;
        }

        // Lower-casing makes the match case-insensitive. Any text containing "whitelist" matches,
        // as does "request ip" or "ip restricted"; for example, "Invalid Request IP" matches.
        var normalized = message.Trim().ToLowerInvariant();
        return normalized.Contains("whitelist") ||
               normalized.Contains("not in the ip whitelist") ||
               normalized.Contains("ip address is not whitelisted") ||
               normalized.Contains("request ip") ||
               normalized.Contains("ip restricted");
    }
}
