// Stand-in for the API-key registry of Binance and OKX: which key/secret/passphrase triples are
// valid, and the signatures the exchanges compute to check a request.
using System.Security.Cryptography;
using System.Text;

namespace ExchangeStandIn;

/// <summary>
/// Every API key exists; its secret must be "secret-" + apiKey and its OKX passphrase "pass-" + apiKey,
/// so tests can make a valid pair without setup. A key starting with "readonly-" may read but not trade.
/// </summary>
internal static class KeyRule
{
    public static string SecretFor(string apiKey) => "secret-" + apiKey;

    public static string PassphraseFor(string apiKey) => "pass-" + apiKey;

    public static bool CanTrade(string apiKey) => !apiKey.StartsWith("readonly-", StringComparison.Ordinal);

    /// <summary>Binance: lowercase hex HMAC-SHA256 of the payload.</summary>
    public static string Hex(string apiKey, string payload) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(SecretFor(apiKey)), Encoding.UTF8.GetBytes(payload)));

    /// <summary>OKX: base64 HMAC-SHA256 of the payload.</summary>
    public static string Base64(string apiKey, string payload) =>
        Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(SecretFor(apiKey)), Encoding.UTF8.GetBytes(payload)));

    /// <summary>Compares two signatures in constant time.</summary>
    public static bool Same(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
}
