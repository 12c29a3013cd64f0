/*
 * Requests for signing in to a cloud session and for signing out.
 */
namespace Dalnono.Host.Cloud.Contracts;

/// <summary>
/// Only email and password are required; the device fields default to null.
/// </summary>
public sealed record CloudLoginRequest(
    string Email,
    string Password,
    bool TrustDevice = false,
    string? DeviceId = null,
    string? DeviceName = null,
    string? DeviceFingerprint = null);

public sealed record CloudLogoutRequest(string RefreshToken, string DeviceId);
