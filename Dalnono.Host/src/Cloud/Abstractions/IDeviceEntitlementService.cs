/*
 * Declares an entitlement contract that validates the device behind an HTTP request, and lets
 * callers refresh or invalidate an entitlement by device fingerprint.
 */
using Dalnono.Host.Cloud.Contracts;
using Microsoft.AspNetCore.Http;

namespace Dalnono.Host.Cloud.Abstractions;

public interface IDeviceEntitlementService
{
    Task<DeviceEntitlementResult> ValidateCurrentDeviceAsync(HttpContext httpContext, CancellationToken cancellationToken = default);

    Task RefreshCurrentDeviceAsync(string deviceFingerprint, CancellationToken cancellationToken = default);

    void Invalidate(string deviceFingerprint);
}
