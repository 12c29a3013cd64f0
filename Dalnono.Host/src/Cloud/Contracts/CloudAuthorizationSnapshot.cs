/*
 * Describes the host's current cloud authorization: sign-in and membership flags, the token and
 * profile behind them, whether it came from cache or a grace window, and device-binding status and
 * counts.
 */
namespace Dalnono.Host.Cloud.Contracts;

public sealed record CloudAuthorizationSnapshot(
    bool IsAuthenticated,
    bool IsMember,
    string AccessToken,
    DateTimeOffset? AccessTokenExpiresAtUtc,
    CloudUserProfileDto? User,
    CloudMembershipStatusDto? Membership,
    DateTimeOffset? LastValidatedAtUtc,
    bool IsFromCache,
    bool IsInGraceWindow,
    string Message,
    string? DeviceFingerprint = null,
    string? DeviceBindingStatus = null,
    int BoundDeviceCount = 0,
    int MaxDeviceCount = 1,
    DateTimeOffset? DeviceBindingCheckedAtUtc = null)
{
    /// <summary>
    /// Fallback used when nothing usable is cached: not authenticated, not a member, empty token, a
    /// fixed free-tier membership, and IsFromCache set to true.
    /// </summary>
    public static CloudAuthorizationSnapshot FreeOffline(string message = "No cached authorization.")
    {
        return new CloudAuthorizationSnapshot(
            false,
            false,
            string.Empty,
            null,
            null,
            new CloudMembershipStatusDto(
                false,
                "free",
                "free",
                "免费版",
                null,
                1,
                false,
                false,
                false,
                false,
                1),
            null,
            true,
            false,
            message);
    }
}
