// A plain stand-in for the cloud sign-in/membership/device/strategy-sync service: request bodies as the
// host's cloud clients send them (camelCase, System.Text.Json web defaults).
namespace Dalnono.Stubs.CloudStandIn;

internal sealed record SendCodeRequest(string? Email, string? DisplayName);

internal sealed record RegisterRequest(string? Email, string? Password, string? DisplayName, string? VerificationCode, string? DeviceFingerprint);

internal sealed record LoginRequest(string? Email, string? Password, bool TrustDevice, string? DeviceId, string? DeviceName, string? DeviceFingerprint);

internal sealed record RefreshRequest(string? RefreshToken, string? DeviceId);

internal sealed record ResetPasswordRequest(string? Email, string? Password, string? VerificationCode);

internal sealed record ChangePasswordRequest(string? CurrentPassword, string? NewPassword);

internal sealed record UpdateProfileRequest(string? DisplayName, string? AvatarUrl);

internal sealed record BindDeviceRequest(string? DeviceFingerprint, string? DeviceName, string? Platform, string? AppVersion, string? MetadataJson);

internal sealed record UnbindDeviceRequest(string? DeviceFingerprint);

internal sealed record RedeemRequest(string? Code);

internal sealed record StrategyUploadRequest(
    Guid? AssetId, string? Name, string? Summary, string? StrategyType, string? Visibility, bool RequiresMembership,
    string? VersionLabel, string? ChangeLog, string? PackageContent, string? MetadataJson, string? Status);

internal sealed record DownloadTokenRequest(Guid? VersionId);
