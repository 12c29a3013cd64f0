/*
 * Declares an authorization service whose methods mirror a subset of ICloudAuthClient without any
 * access-token parameter. Login, registration, profile update and the effective-authorization
 * query all return a CloudAuthorizationSnapshot rather than raw session or profile DTOs. No
 * refresh, logout or avatar call is declared here.
 */
using Dalnono.Host.Cloud.Contracts;

namespace Dalnono.Host.Cloud.Abstractions;

public interface ICloudAuthorizationService
{
    Task<CloudSendRegisterEmailCodeResult> SendRegisterEmailCodeAsync(CloudSendRegisterEmailCodeRequest request, CancellationToken cancellationToken = default);

    Task<CloudSendPasswordResetCodeResult> SendPasswordResetCodeAsync(CloudSendPasswordResetCodeRequest request, CancellationToken cancellationToken = default);

    Task<CloudAuthorizationSnapshot> LoginAsync(CloudLoginRequest request, CancellationToken cancellationToken = default);

    Task<CloudAuthorizationSnapshot> RegisterAsync(CloudRegisterRequest request, CancellationToken cancellationToken = default);

    Task<CloudResetPasswordResult> ResetPasswordAsync(CloudResetPasswordRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the client's ChangePasswordAsync, this signature has no access-token parameter.
    /// </summary>
    Task<CloudChangePasswordResult> ChangePasswordAsync(CloudChangePasswordRequest request, CancellationToken cancellationToken = default);

    Task<CloudAuthorizationSnapshot> UpdateProfileAsync(CloudUpdateProfileRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no request, so the caller needs no prior state to ask for the current authorization.
    /// </summary>
    Task<CloudAuthorizationSnapshot> GetEffectiveAuthorizationAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// ClearAsync takes no request, and its ValueTask return matches IAuthCacheService.ClearAsync.
    /// </summary>
    ValueTask ClearAsync(CancellationToken cancellationToken = default);
}
