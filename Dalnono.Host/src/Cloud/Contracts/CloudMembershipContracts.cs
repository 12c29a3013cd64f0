/*
 * Immutable records that carry cloud device bindings, membership plan details and the result of
 * redeeming a membership.
 */
namespace Dalnono.Host.Cloud.Contracts;

public sealed record CloudDeviceBindingDto(
    Guid Id,
    string DeviceFingerprint,
    string DeviceName,
    string Platform,
    string AppVersion,
    string Status,
    DateTimeOffset BoundAtUtc,
    DateTimeOffset LastSeenAtUtc);

public sealed record CloudMembershipPlanDto(
    string Code,
    string Name,
    string PriceLabel,
    string Description,
    int DeviceLimit,
    string MaxRobotLabel,
    bool Recommended,
    IReadOnlyList<string> Highlights,
    int DurationDays);

/// <summary>
/// Pairs the membership status after redemption with a message for the caller.
/// </summary>
public sealed record CloudMembershipRedeemDto(CloudMembershipStatusDto Membership, string Message);
