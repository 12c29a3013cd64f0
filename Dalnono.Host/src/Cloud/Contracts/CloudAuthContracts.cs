/*
 * Immutable records carrying cloud authentication data: membership entitlements, the session
 * refresh request and reply, and the registration request and result.
 */
namespace Dalnono.Host.Cloud.Contracts;

/// <summary>
/// MaxBotSymbolsPerBot is optional and defaults to 0 when a caller omits it.
/// </summary>
public sealed record CloudMembershipStatusDto(
    bool IsMember,
    string Tier,
    string? PlanCode,
    string? PlanName,
    DateTimeOffset? ExpiresAtUtc,
    int MaxDevices,
    bool AllowMultiBots,
    bool AllowAdvancedStatistics,
    bool AllowAdvancedStrategies,
    bool AllowStrategyCloudSync,
    int MaxBotSymbolsPerBot = 0);

public sealed record CloudRefreshSessionRequest(
    string RefreshToken,
    string DeviceId);

/// <summary>
/// Besides the access token, the reply carries a refresh token with its own expiry, plus the user
/// profile and membership.
/// </summary>
public sealed record CloudRefreshSessionResponse(
    string AccessToken,
    DateTimeOffset ExpiresAtUtc,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAtUtc,
    CloudUserProfileDto User,
    CloudMembershipStatusDto Membership);

public sealed record CloudRegisterRequest(
    string Email,
    string Password,
    string DisplayName,
    string? VerificationCode,
    string? DeviceFingerprint = null);

/// <summary>
/// Session is nullable, so callers must check it before use.
/// </summary>
public sealed record CloudRegisterSessionResult(
    CloudAuthSessionDto? Session,
    string Message);
