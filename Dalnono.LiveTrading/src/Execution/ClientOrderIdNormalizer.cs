using System.Security.Cryptography;
using System.Text;

namespace Dalnono.LiveTrading.Execution;

/// <summary>
/// Fits a client order id to the exchange's rules (Binance: up to 36 of <c>A-Z a-z 0-9 . : / _ -</c>;
/// OKX: up to 32 letters and digits). The result depends only on the input, so a retried order
/// keeps its id and the exchange's duplicate check still works.
/// </summary>
public static class ClientOrderIdNormalizer
{
    private const int BinanceMaxLength = 36;
    private const int OkxMaxLength = 32;
    private const int HashLength = 12;

    /// <summary>
    /// Returns the id to send. <paramref name="originalClientOrderId"/> receives the caller's id
    /// when it had to be changed, otherwise null.
    /// </summary>
    public static string Normalize(string? clientOrderId, string exchange, out string? originalClientOrderId)
    {
        originalClientOrderId = null;
        var source = clientOrderId?.Trim();
        if (string.IsNullOrEmpty(source))
        {
            // An order always needs an id; a fresh one is valid on every exchange.
            return Guid.NewGuid().ToString("N")[..OkxMaxLength];
        }

        var normalizedExchange = (exchange ?? string.Empty).Trim().ToLowerInvariant();
        var (maxLength, isAllowed) = normalizedExchange switch
        {
            "binance" => (BinanceMaxLength, (Func<char, bool>)IsBinanceChar),
            "okx" => (OkxMaxLength, (Func<char, bool>)char.IsAsciiLetterOrDigit),
            _ => (int.MaxValue, static _ => true)
        };

        var filtered = new string(source.Where(isAllowed).ToArray());
        if (filtered.Length > maxLength || filtered.Length == 0)
        {
            // Keep the readable head and add a hash of the whole id, so two long ids that share a
            // head still differ.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..HashLength].ToLowerInvariant();
            var headLength = Math.Min(filtered.Length, maxLength - HashLength);
            filtered = filtered[..headLength] + hash;
        }

        if (!string.Equals(filtered, source, StringComparison.Ordinal))
        {
            originalClientOrderId = source;
        }

        return filtered;
    }

    private static bool IsBinanceChar(char c) =>
        char.IsAsciiLetterOrDigit(c) || c is '.' or ':' or '/' or '_' or '-';
}
