/*
 * Two immutable records: a read-side summary of a stored exchange credential with masked key,
 * flags and validation status, and an upsert request whose nullable flags and defaulted trailing
 * parameters may be left unset. The request's only behavior is resolving its credential id.
 */
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.Host.LiveTrading;

public sealed record ExchangeCredentialSummary(
    string CredentialId,
    string Exchange,
    string Label,
    string MaskedApiKey,
    bool UseDemoTrading,
    bool UseBinanceTestnet,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string Environment,
    string MarketType,
    bool CanRead,
    bool CanTrade,
    bool IsEnabled,
    DateTimeOffset? LastValidatedAt,
    string LastValidationError,
    string ApiKeyFingerprint = null,
    CredentialCapabilities Capabilities = null);

public sealed record UpsertExchangeCredentialRequest(
    string CredentialId,
    string Exchange,
    string Label,
    string ApiKey,
    string ApiSecret,
    string Passphrase,
    bool? UseDemoTrading,
    bool? UseBinanceTestnet,
    bool PreserveExistingSecrets,
    string Environment = null,
    string MarketType = null,
    bool? CanRead = null,
    bool? CanTrade = null,
    bool? IsEnabled = null,
    CredentialCapabilities Capabilities = null)
{
    /// <summary>
    /// Returns the id with surrounding whitespace trimmed, so "  abc " becomes "abc"; a null, empty
    /// or whitespace-only id throws instead of yielding an empty key.
    /// </summary>
    public string ResolveCredentialId()
    {
        if (!string.IsNullOrWhiteSpace(CredentialId))
        {
            return CredentialId.Trim();
        }

        throw new InvalidOperationException("CredentialId is required.");
    }
}
