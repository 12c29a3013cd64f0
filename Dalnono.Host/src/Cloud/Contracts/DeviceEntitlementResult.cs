/*
 * Carries one device entitlement decision. The two factories build the denied and allowed shapes,
 * so callers need not fill every positional field by hand.
 */
namespace Dalnono.Host.Cloud.Contracts;

/// <summary>
/// Whether this device may use a bound-device feature, with the counts the 403 reply shows.
/// </summary>
public sealed record DeviceEntitlementResult(
    bool Allowed,
    string ErrorCode,
    string Message,
    int MaxDeviceCount,
    int BoundDeviceCount,
    string? DeviceFingerprint,
    bool FromCache = false)
{
    /// <summary>
    /// FromCache keeps its default of false here, so a denial built through this factory is never
    /// marked as cached.
    /// </summary>
    public static DeviceEntitlementResult Denied(
        string code,
        string message,
        int maxDeviceCount,
        int boundDeviceCount,
        string? deviceFingerprint) =>
        new(false, code, message, maxDeviceCount, boundDeviceCount, deviceFingerprint);

    /// <summary>
    /// ErrorCode is empty on success, and the fingerprint is required here, unlike on a denial.
    /// </summary>
    public static DeviceEntitlementResult AllowedCurrent(
        string fingerprint,
        int maxDeviceCount,
        int boundDeviceCount,
        bool fromCache) =>
        new(true, string.Empty, "Current device is bound.", maxDeviceCount, boundDeviceCount, fingerprint, fromCache);
}
