/*
 * Holds the cached sign-in state: tokens with expiry times, user and membership data, and device
 * binding details; the bound-device count defaults to zero.
 */
namespace Dalnono.Host.Cloud.Contracts;

public sealed record AuthCacheRecord(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    CloudUserProfileDto User,
    CloudMembershipStatusDto Membership,
    DateTimeOffset LastValidatedAtUtc,
    string? RefreshToken = null,
    DateTimeOffset? RefreshTokenExpiresAtUtc = null,
    string? DeviceId = null,
    string? DeviceName = null,
    string? DeviceFingerprint = null,
    string? DeviceBindingStatus = null,
    DateTimeOffset? DeviceBindingCheckedAtUtc = null,
    int BoundDeviceCount = 0);
