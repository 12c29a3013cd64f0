/*
 * Calls the cloud strategy endpoints to list strategy assets, upload one, and request a download
 * token. Each call is refused unless the device fingerprint in the auth cache passes the device
 * entitlement check. All three public methods run that check first, then send the request through
 * the base class's GetAsync or PostAsync with the caller's access token.
 */
using System.Net.Http.Json;
using Dalnono.Host.Cloud.Abstractions;
using Dalnono.Host.Cloud.Contracts;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Dalnono.Host.Cloud;

public sealed class StrategySyncClient : CloudApiClientBase, IStrategySyncClient
{
    private readonly IDeviceEntitlementService _deviceEntitlementService;
    private readonly IAuthCacheService _authCacheService;

    public StrategySyncClient(
        HttpClient httpClient,
        IDeviceEntitlementService deviceEntitlementService,
        IAuthCacheService authCacheService) : base(httpClient)
    {
        _deviceEntitlementService = deviceEntitlementService;
        _authCacheService = authCacheService;
    }

    public async Task<IReadOnlyList<CloudStrategyAssetDto>> GetStrategiesAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        await EnsureCurrentDeviceBoundAsync(cancellationToken);
        return await GetAsync<CloudStrategyAssetDto[]>("/api/strategies", accessToken, cancellationToken);
    }

    public async Task<CloudStrategyUploadResultDto> UploadStrategyAsync(string accessToken, CloudStrategyUploadRequest request, CancellationToken cancellationToken = default)
    {
        await EnsureCurrentDeviceBoundAsync(cancellationToken);
        return await PostAsync<CloudStrategyUploadResultDto>(
            "/api/strategies/upload",
            request,
            accessToken,
            cancellationToken);
    }

    /// <summary>
    /// The asset id goes in the path; a null versionId is passed into the request body as-is.
    /// </summary>
    public async Task<CloudStrategyDownloadTokenDto> CreateDownloadTokenAsync(string accessToken, Guid assetId, Guid? versionId = null, CancellationToken cancellationToken = default)
    {
        await EnsureCurrentDeviceBoundAsync(cancellationToken);
        return await PostAsync<CloudStrategyDownloadTokenDto>(
            $"/api/strategies/{assetId}/download-token",
            new CloudStrategyDownloadTokenRequest(versionId),
            accessToken,
            cancellationToken);
    }

    /// <summary>
    /// Throws CloudApiException when the cached fingerprint is absent or the validator disallows
    /// the device, so no request is sent in either case.
    /// </summary>
    private async Task EnsureCurrentDeviceBoundAsync(CancellationToken cancellationToken)
    {
        var cached = await _authCacheService.GetAsync(cancellationToken);
        // A missing cache record also lands here, because cached?.DeviceFingerprint yields null.
        if (string.IsNullOrWhiteSpace(cached?.DeviceFingerprint))
        {
            throw new CloudApiException(
                "device_fingerprint_missing",
                "Device fingerprint is missing. Please sign in and bind this device first.");
        }

        // Builds a throwaway HTTP context that carries the fingerprint in the X-Device-Fingerprint
        // header, because the entitlement service takes an HttpContext rather than a plain
        // fingerprint string.
        var context = new DefaultHttpContext();
        context.Request.Headers["X-Device-Fingerprint"] = new StringValues(cached.DeviceFingerprint);

        var validation = await _deviceEntitlementService.ValidateCurrentDeviceAsync(context, cancellationToken);
        if (!validation.Allowed)
        {
            // The validator's error code and message are passed on unchanged.
            throw new CloudApiException(validation.ErrorCode, validation.Message);
        }
    }
}
