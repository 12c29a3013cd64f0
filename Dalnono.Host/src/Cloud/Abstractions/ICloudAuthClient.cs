/*
 * Declares the direct cloud authentication calls, each taking a request contract and returning a
 * response contract. Account-entry calls (verification codes, login, refresh, logout,
 * registration, password reset) take only their request. Calls made on behalf of a signed-in user
 * also take an explicit access token.
 */
using Dalnono.Host.Cloud.Contracts;

namespace Dalnono.Host.Cloud.Abstractions;

public interface ICloudAuthClient
{
    Task<CloudSendRegisterEmailCodeResult> SendRegisterEmailCodeAsync(CloudSendRegisterEmailCodeRequest request, CancellationToken cancellationToken = default);

    Task<CloudSendPasswordResetCodeResult> SendPasswordResetCodeAsync(CloudSendPasswordResetCodeRequest request, CancellationToken cancellationToken = default);

    Task<CloudAuthSessionDto> LoginAsync(CloudLoginRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Refresh has its own response type, distinct from the session DTO that login returns.
    /// </summary>
    Task<CloudRefreshSessionResponse> RefreshAsync(CloudRefreshSessionRequest request, CancellationToken cancellationToken = default);

    Task LogoutAsync(CloudLogoutRequest request, CancellationToken cancellationToken = default);

    Task<CloudRegisterSessionResult> RegisterAsync(CloudRegisterRequest request, CancellationToken cancellationToken = default);

    Task<CloudResetPasswordResult> ResetPasswordAsync(CloudResetPasswordRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// From here down, each call needs a caller-supplied access token alongside any request object.
    /// </summary>
    Task<CloudChangePasswordResult> ChangePasswordAsync(CloudChangePasswordRequest request, string accessToken, CancellationToken cancellationToken = default);

    Task<CloudUserProfileDto> UpdateProfileAsync(CloudUpdateProfileRequest request, string accessToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Avatar upload URLs need only the token; there is no request body.
    /// </summary>
    Task<CloudAvatarUploadUrlsDto> GetAvatarUploadUrlsAsync(string accessToken, CancellationToken cancellationToken = default);
}
