/*
 * Declares cloud calls about the current device's binding. Each call is authenticated by an access
 * token, and each returns the resulting CloudCurrentDeviceBindingStatusDto.
 */
using Dalnono.Host.Cloud.Contracts;

namespace Dalnono.Host.Cloud.Abstractions;

public interface IDeviceClient
{
    /// <summary>
    /// The lookup passes fingerprint and name as plain strings, while the calls below wrap their
    /// inputs in request objects.
    /// </summary>
    Task<CloudCurrentDeviceBindingStatusDto> GetCurrentAsync(string accessToken, string deviceFingerprint, string deviceName, CancellationToken cancellationToken = default);

    Task<CloudCurrentDeviceBindingStatusDto> BindAsync(string accessToken, CloudBindDeviceRequest request, CancellationToken cancellationToken = default);

    Task<CloudCurrentDeviceBindingStatusDto> UnbindAsync(string accessToken, CloudUnbindDeviceRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replacement reuses the bind request type.
    /// </summary>
    Task<CloudCurrentDeviceBindingStatusDto> ReplaceAsync(string accessToken, CloudBindDeviceRequest request, CancellationToken cancellationToken = default);
}
