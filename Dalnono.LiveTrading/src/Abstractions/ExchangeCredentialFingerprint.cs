/*
 * Turns an API key into a Base64 HMAC-SHA256 digest keyed by a server-side secret.
 */
using System.Security.Cryptography;
using System.Text;

namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// Computes the one-way API-key fingerprint.
/// </summary>
public static class ExchangeCredentialFingerprint
{
    private const string DefaultSecret = "<credential-fingerprint-secret>";

    public static string Compute(string apiKey, string serverSideSecret)
    {
        // A null, empty or whitespace secret falls back to DefaultSecret, so those fingerprints
        // depend on that constant alone.
        var secret = string.IsNullOrWhiteSpace(serverSideSecret) ? DefaultSecret : serverSideSecret;
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        // The key is trimmed first, so surrounding whitespace gives the same fingerprint; a null
        // apiKey throws here.
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(apiKey.Trim())));
    }
}
