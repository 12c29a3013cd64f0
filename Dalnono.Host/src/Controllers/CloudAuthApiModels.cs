/*
 * Request bodies bound from JSON for the login, password change and profile update endpoints;
 * members with defaults may be omitted by callers.
 */
namespace Dalnono.Host.Controllers;

public sealed record CloudAuthLoginApiRequest(
    string Email,
    string Password,
    bool TrustDevice = false,
    string? DeviceFingerprint = null);

public sealed record CloudAuthChangePasswordApiRequest(
    string CurrentPassword,
    string NewPassword,
    string ConfirmPassword);

public sealed record CloudAuthUpdateProfileApiRequest(
    string? DisplayName = null,
    string? AvatarUrl = null);
