/*
 * Holds camelCase string constants for credential check outcomes. Because they are const fields,
 * their text is copied into referencing assemblies at compile time, so a changed value reaches
 * those assemblies only when they are rebuilt.
 */
namespace Dalnono.Host.LiveTrading;

/// <summary>
/// Reason codes for credential validation results.
/// </summary>
public static class CredentialValidationReasonCodes
{
    public const string InvalidCredentials = "invalidCredentials";
    public const string InvalidApiKey = "invalidApiKey";
    public const string InvalidSecret = "invalidSecret";
    public const string InvalidPassphrase = "invalidPassphrase";
    public const string PermissionDenied = "permissionDenied";
    public const string IpWhitelistRestricted = "ipWhitelistRestricted";
    public const string TimestampRejected = "timestampRejected";
    public const string RateLimited = "rateLimited";
    public const string ExchangeEndpointUnreachable = "exchangeEndpointUnreachable";
    public const string ExchangeRestUnavailable = "exchangeRestUnavailable";
    public const string Timeout = "timeout";
    /// <summary>
    /// Timeout and Unknown have same-named, same-valued entries in CredentialValidationStages, so
    /// the two sets overlap in text.
    /// </summary>
    public const string Unknown = "unknown";
}
