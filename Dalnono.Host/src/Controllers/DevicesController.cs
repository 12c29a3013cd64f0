/*
 * Exposes HTTP endpoints that read, bind, unbind and replace the signed-in user's device by
 * forwarding each request to a cloud device client. Every action first loads the cached auth
 * state. If there is no access token, the read action returns a local placeholder and the write
 * actions return 401. Otherwise the cloud call runs with the cached token, and any
 * CloudApiException becomes a 400 carrying its code and message. After a successful bind, unbind
 * or replace, the entitlement service is refreshed with the fingerprint the cloud reports, and
 * only then is the shared response shape returned.
 */
using Dalnono.Host.Cloud;
using Dalnono.Host.Cloud.Abstractions;
using Dalnono.Host.Cloud.Contracts;
using Microsoft.AspNetCore.Mvc;

namespace Dalnono.Host.Controllers;

[ApiController]
[Route("api/devices")]
public sealed class DevicesController(
    IAuthCacheService authCacheService,
    IDeviceClient deviceClient,
    IDeviceEntitlementService deviceEntitlementService) : ControllerBase
{
    /// <summary>
    /// Unlike the write actions, this read never answers 401; a signed-out caller still gets a
    /// device description.
    /// </summary>
    [HttpGet("current")]
    public async Task<IActionResult> Current(
        [FromQuery] string deviceFingerprint,
        [FromQuery] string deviceName,
        CancellationToken cancellationToken)
    {
        var currentCache = await authCacheService.GetAsync(cancellationToken);
        if (currentCache is null || string.IsNullOrWhiteSpace(currentCache.AccessToken))
        {
            // Signed-out placeholder: it echoes the query fingerprint and uses the trimmed
            // deviceName, or a fixed default name when that is blank, with status "unbound", a
            // limit of 1, a count of 0 and no bound details. For example, deviceName " PC " yields
            // "PC".
            return Ok(BuildDeviceInfoResponse(
                deviceFingerprint,
                string.IsNullOrWhiteSpace(deviceName) ? "本机 Windows 桌面端" : deviceName.Trim(),
                "unbound",
                1,
                0,
                null,
                null,
                null));
        }

        try
        {
            // Here the query fingerprint and name are passed untrimmed, whereas the placeholder
            // path trims the name. The response takes every value from the cloud result.
            var result = await deviceClient.GetCurrentAsync(currentCache.AccessToken, deviceFingerprint, deviceName, cancellationToken);
            return Ok(BuildDeviceInfoResponse(
                result.CurrentDeviceFingerprint,
                result.CurrentDeviceName,
                result.Status,
                result.MaxDeviceCount,
                result.BoundDeviceCount,
                result.BoundDeviceName,
                result.BoundAtUtc,
                result.LastActiveAtUtc));
        }
        catch (CloudApiException ex)
        {
            // Only CloudApiException is mapped to 400; any other exception propagates out of the
            // action.
            return BadRequest(new
            {
                code = ex.Code,
                message = ex.Message
            });
        }
    }

    [HttpPost("bind")]
    public async Task<IActionResult> Bind([FromBody] DeviceBindApiRequest request, CancellationToken cancellationToken)
    {
        var currentCache = await authCacheService.GetAsync(cancellationToken);
        if (currentCache is null || string.IsNullOrWhiteSpace(currentCache.AccessToken))
        {
            // Write actions reject a missing token instead of returning a placeholder, since the
            // cloud call needs it.
            return Unauthorized(new
            {
                code = "unauthorized",
                message = "Please sign in before binding a device."
            });
        }

        try
        {
            // The four descriptive strings are trimmed before sending. MetadataJson is forwarded
            // exactly as received.
            var result = await deviceClient.BindAsync(
                currentCache.AccessToken,
                new CloudBindDeviceRequest(
                    request.DeviceFingerprint.Trim(),
                    request.DeviceName.Trim(),
                    request.Platform.Trim(),
                    request.AppVersion.Trim(),
                    request.MetadataJson),
                cancellationToken);
            // The refresh uses the fingerprint returned by the cloud rather than the request
            // value. It runs inside the try, so a CloudApiException raised here also becomes a
            // 400.
            await deviceEntitlementService.RefreshCurrentDeviceAsync(result.CurrentDeviceFingerprint, cancellationToken);
            return Ok(BuildDeviceInfoResponse(
                result.CurrentDeviceFingerprint,
                result.CurrentDeviceName,
                result.Status,
                result.MaxDeviceCount,
                result.BoundDeviceCount,
                result.BoundDeviceName,
                result.BoundAtUtc,
                result.LastActiveAtUtc));
        }
        catch (CloudApiException ex)
        {
            return BadRequest(new { code = ex.Code, message = ex.Message });
        }
    }

    [HttpPost("unbind")]
    public async Task<IActionResult> Unbind([FromBody] DeviceUnbindApiRequest request, CancellationToken cancellationToken)
    {
        var currentCache = await authCacheService.GetAsync(cancellationToken);
        if (currentCache is null || string.IsNullOrWhiteSpace(currentCache.AccessToken))
        {
            return Unauthorized(new
            {
                code = "unauthorized",
                message = "Please sign in before unbinding a device."
            });
        }

        try
        {
            // Only the fingerprint travels to the cloud. The later refresh uses
            // result.CurrentDeviceFingerprint, the cloud's current device, which need not be the
            // fingerprint just unbound.
            var result = await deviceClient.UnbindAsync(currentCache.AccessToken, new CloudUnbindDeviceRequest(request.DeviceFingerprint.Trim()), cancellationToken);
            await deviceEntitlementService.RefreshCurrentDeviceAsync(result.CurrentDeviceFingerprint, cancellationToken);
            return Ok(BuildDeviceInfoResponse(
                result.CurrentDeviceFingerprint,
                result.CurrentDeviceName,
                result.Status,
                result.MaxDeviceCount,
                result.BoundDeviceCount,
                result.BoundDeviceName,
                result.BoundAtUtc,
                result.LastActiveAtUtc));
        }
        catch (CloudApiException ex)
        {
            return BadRequest(new { code = ex.Code, message = ex.Message });
        }
    }

    /// <summary>
    /// Replace reuses the bind body and builds the same cloud payload as Bind; only the client
    /// method differs.
    /// </summary>
    [HttpPost("replace")]
    public async Task<IActionResult> Replace([FromBody] DeviceBindApiRequest request, CancellationToken cancellationToken)
    {
        var currentCache = await authCacheService.GetAsync(cancellationToken);
        if (currentCache is null || string.IsNullOrWhiteSpace(currentCache.AccessToken))
        {
            return Unauthorized(new
            {
                code = "unauthorized",
                message = "Please sign in before replacing a device."
            });
        }

        try
        {
            var result = await deviceClient.ReplaceAsync(
                currentCache.AccessToken,
                new CloudBindDeviceRequest(
                    request.DeviceFingerprint.Trim(),
                    request.DeviceName.Trim(),
                    request.Platform.Trim(),
                    request.AppVersion.Trim(),
                    request.MetadataJson),
                cancellationToken);
            await deviceEntitlementService.RefreshCurrentDeviceAsync(result.CurrentDeviceFingerprint, cancellationToken);
            return Ok(BuildDeviceInfoResponse(
                result.CurrentDeviceFingerprint,
                result.CurrentDeviceName,
                result.Status,
                result.MaxDeviceCount,
                result.BoundDeviceCount,
                result.BoundDeviceName,
                result.BoundAtUtc,
                result.LastActiveAtUtc));
        }
        catch (CloudApiException ex)
        {
            return BadRequest(new { code = ex.Code, message = ex.Message });
        }
    }

    /// <summary>
    /// Every success path goes through this one shape so that clients always see the same eight
    /// fields. currentDeviceId carries the device fingerprint, and the nullable bound details stay
    /// null when the cloud reports none.
    /// </summary>
    private static object BuildDeviceInfoResponse(
        string currentDeviceId,
        string currentDeviceName,
        string status,
        int maxDeviceCount,
        int boundDeviceCount,
        string? boundDeviceName,
        DateTimeOffset? boundAtUtc,
        DateTimeOffset? lastActiveAtUtc)
    {
        return new
        {
            currentDeviceId,
            currentDeviceName,
            status,
            maxDeviceCount,
            boundDeviceCount,
            boundDeviceName,
            boundAtUtc,
            lastActiveAtUtc
        };
    }
}

/// <summary>
/// Request body shared by bind and replace. The four string fields are trimmed by the actions, and
/// MetadataJson is forwarded untouched.
/// </summary>
public sealed record DeviceBindApiRequest(
    string DeviceFingerprint,
    string DeviceName,
    string Platform,
    string AppVersion,
    string MetadataJson);

/// <summary>
/// Request body for unbind; its fingerprint is trimmed before it is sent.
/// </summary>
public sealed record DeviceUnbindApiRequest(
    string DeviceFingerprint);
