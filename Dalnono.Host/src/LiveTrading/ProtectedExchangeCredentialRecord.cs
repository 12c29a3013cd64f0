/*
 * Defines two immutable records: one holding a stored exchange credential's metadata and protected
 * payload, the other holding plain API key, secret and optional passphrase.
 */
namespace Dalnono.Host.LiveTrading;

/// <summary>
/// Omitted arguments default to read-enabled, trade-disabled, enabled, schema version 1, and empty
/// Environment and MarketType.
/// </summary>
internal sealed record ProtectedExchangeCredentialRecord(
    string CredentialId,
    string Exchange,
    string Label,
    string SecretPayload,
    string MaskedApiKey,
    bool UseDemoTrading,
    bool UseBinanceTestnet,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string Environment = "",
    string MarketType = "",
    bool CanRead = true,
    bool CanTrade = false,
    bool IsEnabled = true,
    DateTimeOffset? LastValidatedAt = null,
    string? LastValidationError = null,
    int SchemaVersion = 1,
    string? ApiKeyFingerprint = null,
    string? CapabilitiesJson = null);

/// <summary>
/// Passphrase is nullable, so it may be null.
/// </summary>
internal sealed record ProtectedExchangeCredentialSecret(
    string ApiKey,
    string ApiSecret,
    string? Passphrase);
