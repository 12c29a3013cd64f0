/*
 * String constants declared from network layers (dns, tcp, tls, http) up through authentication,
 * permission and rate limiting, followed by timeout and unknown entries.
 */
namespace Dalnono.Host.LiveTrading;

/// <summary>
/// Stage taxonomy for credential validation.
/// </summary>
public static class CredentialValidationStages
{
    public const string Dns = "dns";
    public const string Tcp = "tcp";
    public const string Tls = "tls";
    public const string Http = "http";
    public const string Authentication = "authentication";
    public const string Permission = "permission";
    public const string RateLimit = "rateLimit";
    public const string Timeout = "timeout";
    public const string Unknown = "unknown";
}
