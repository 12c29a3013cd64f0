namespace Dalnono.Host.Cloud.Contracts;

/// <summary>
/// A sign-in or registration session; the same shape as the refresh reply.
/// </summary>
public sealed record CloudAuthSessionDto(
    string AccessToken,
    DateTimeOffset ExpiresAtUtc,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAtUtc,
    CloudUserProfileDto User,
    CloudMembershipStatusDto Membership);
