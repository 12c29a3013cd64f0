namespace Dalnono.LiveTrading.Streams;

/// <summary>
/// Binance listenKey helpers. A credential id of the form "listenKey:&lt;key&gt;" names an already
/// opened user data stream, so a check can reuse it instead of opening a new one over REST.
/// </summary>
public sealed class ListenKeyService
{
    private const string ListenKeyPrefix = "listenKey:";

    /// <summary>Returns the listenKey carried in the credential id, or null when it carries none.</summary>
    public static string? ParseBinanceListenKeyFromCredentialId(string? credentialId)
    {
        if (string.IsNullOrWhiteSpace(credentialId))
        {
            return null;
        }

        var trimmed = credentialId.Trim();
        if (!trimmed.StartsWith(ListenKeyPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var key = trimmed[ListenKeyPrefix.Length..].Trim();
        return key.Length == 0 ? null : key;
    }
}
