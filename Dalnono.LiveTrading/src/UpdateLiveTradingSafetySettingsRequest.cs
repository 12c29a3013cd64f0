using System;
using Dalnono.LiveTrading;

namespace Dalnono.LiveTrading;

/// <summary>
/// Request to update the live trading safety settings.
/// </summary>
public sealed record UpdateLiveTradingSafetySettingsRequest(
    bool AllowRealTrading,
    bool AllowDerivativeTrading,
    bool RequireExplicitConfirmation,
    bool UseLocalizedConfirmationText,
    string? ConfirmationText);

/// <summary>
/// Persisted form of the safety settings; optional fields may be absent in older payloads.
/// </summary>
internal sealed record StoredSafetySettingsPayload(
    bool AllowRealTrading,
    bool? AllowDerivativeTrading,
    bool? RequireExplicitConfirmation,
    bool? UseLocalizedConfirmationText,
    string? ConfirmationText,
    DateTimeOffset? UpdatedAt,
    int SchemaVersion = 0);
