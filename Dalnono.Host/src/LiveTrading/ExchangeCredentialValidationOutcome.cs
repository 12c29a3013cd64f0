using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.Host.LiveTrading;

/// <summary>
/// Rich outcome from a credential validation probe. Carries optional
/// capability evidence and structured failure diagnostics.
/// </summary>
public sealed record ExchangeCredentialValidationOutcome(
    bool IsValid,
    string Message,
    string? Code = null,
    CredentialCapabilities? DiscoveredCapabilities = null,
    string? ReasonCode = null,
    string? Stage = null);
