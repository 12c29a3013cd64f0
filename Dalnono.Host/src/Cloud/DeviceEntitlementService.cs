/*
 * Decides whether the current request's device may use a feature by asking the cloud device
 * service about its fingerprint's binding, and keeps each answer in memory keyed by user and
 * fingerprint. ValidateCurrentDeviceAsync finds the fingerprint and requires cached sign-in with
 * an access token. It then serves a recent "bound_current" entry from the memory cache, or
 * otherwise calls the cloud, stores the answer and maps its status to an allow or a denial.
 * RefreshCurrentDeviceAsync writes the same cache entry without returning a result, and Invalidate
 * removes one. When the cloud call fails, an earlier "bound_current" entry can still allow the
 * device within a grace window.
 */
using Dalnono.Host.Cloud.Abstractions;
using Dalnono.Host.Cloud.Configuration;
using Dalnono.Host.Cloud.Contracts;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dalnono.Host.Cloud;

public sealed class DeviceEntitlementService : IDeviceEntitlementService
{
    /// <summary>
    /// Request header checked first for the device fingerprint; its raw value is trimmed by the
    /// caller before use.
    /// </summary>
    public const string HeaderName = "X-Device-Fingerprint";

    /// <summary>
    /// Used as the user part of the cache key when the cached auth carries no user, and it is the
    /// only user part Invalidate removes.
    /// </summary>
    private const string UnknownUserId = "anonymous";

    private readonly IAuthCacheService _authCacheService;
    private readonly IDeviceClient _deviceClient;
    /// <summary>
    /// Holds DeviceBindingCacheEntry values under keys from BuildCacheKey, each set with
    /// DeviceBindingCacheTtl as its expiration.
    /// </summary>
    private readonly IMemoryCache _cache;
    private readonly IOptions<CloudServiceOptions> _options;
    private readonly ILogger<DeviceEntitlementService> _logger;

    public DeviceEntitlementService(
        IAuthCacheService authCacheService,
        IDeviceClient deviceClient,
        IMemoryCache cache,
        IOptions<CloudServiceOptions> options,
        ILogger<DeviceEntitlementService> logger)
    {
        _authCacheService = authCacheService;
        _deviceClient = deviceClient;
        _cache = cache;
        _options = options;
        _logger = logger;
    }

    public async Task<DeviceEntitlementResult> ValidateCurrentDeviceAsync(
        HttpContext httpContext,
        CancellationToken cancellationToken = default)
    {
        // Header first, then the fingerprint stored with cached auth; null or whitespace means the
        // device cannot be identified.
        var initialFingerprint = ResolveFingerprint(httpContext);

        if (string.IsNullOrWhiteSpace(initialFingerprint))
        {
            return DeviceEntitlementResult.Denied(
                "device_fingerprint_missing",
                "Device fingerprint is missing. Please sign in and bind this device first.",
                maxDeviceCount: 1,
                boundDeviceCount: 0,
                deviceFingerprint: null);
        }

        var fingerprint = initialFingerprint.Trim();
        // Without cached auth holding an access token the cloud cannot be asked, so the request is
        // denied before any cache lookup.
        var cachedAuth = await _authCacheService.GetAsync(cancellationToken);
        if (cachedAuth is null || string.IsNullOrWhiteSpace(cachedAuth.AccessToken))
        {
            return DeviceEntitlementResult.Denied(
                "cloud_auth_required",
                "Please sign in before using this feature.",
                maxDeviceCount: 1,
                boundDeviceCount: 0,
                deviceFingerprint: fingerprint);
        }

        var userId = cachedAuth.User?.Id.ToString() ?? UnknownUserId;
        var cacheKey = BuildCacheKey(userId, fingerprint);
        // Only an entry whose status is "bound_current", compared without regard to case, is
        // served from cache; other statuses fall through to a fresh cloud check. The value read
        // here stays in scope for the failure fallback below.
        if (_cache.TryGetValue(cacheKey, out DeviceBindingCacheEntry? cached) &&
            cached is not null &&
            string.Equals(cached.Status, "bound_current", StringComparison.OrdinalIgnoreCase))
        {
            var cachedAt = cached.CheckedAtUtc;
            // Freshness is measured from CheckedAtUtc: with a 5-minute TTL and a check at 10:00,
            // the cached allow holds until 10:05 inclusive.
            if (DateTimeOffset.UtcNow <= cachedAt.Add(_options.Value.DeviceBindingCacheTtl))
            {
                return DeviceEntitlementResult.AllowedCurrent(
                    fingerprint,
                    cached.MaxDeviceCount,
                    cached.BoundDeviceCount,
                    fromCache: true);
            }
        }

        try
        {
            var status = await _deviceClient.GetCurrentAsync(
                cachedAuth.AccessToken,
                fingerprint,
                cachedAuth.DeviceName,
                cancellationToken);

            var cacheEntry = new DeviceBindingCacheEntry(
                fingerprint,
                status.Status,
                DateTimeOffset.UtcNow,
                status.MaxDeviceCount,
                status.BoundDeviceCount);
            // Every returned status is stored and replaces any older entry; denials are stored
            // too, but only a "bound_current" entry is ever served from cache.
            _cache.Set(cacheKey, cacheEntry, _options.Value.DeviceBindingCacheTtl);

            // Status is trimmed and lower-cased before matching, so " Bound_Current " allows; any
            // unknown value is denied with the raw status in the message.
            return status.Status.Trim().ToLowerInvariant() switch
            {
                "bound_current" => DeviceEntitlementResult.AllowedCurrent(
                    fingerprint,
                    status.MaxDeviceCount,
                    status.BoundDeviceCount,
                    fromCache: false),
                "bound_other" => DeviceEntitlementResult.Denied(
                    "device_other_bound",
                    "This account is bound to another device. Please replace the device or unbind the old one.",
                    status.MaxDeviceCount,
                    status.BoundDeviceCount,
                    fingerprint),
                "unbound" => DeviceEntitlementResult.Denied(
                    "device_not_bound",
                    "Current device is not authorized. Please bind this device first.",
                    status.MaxDeviceCount,
                    status.BoundDeviceCount,
                    fingerprint),
                _ => DeviceEntitlementResult.Denied(
                    "device_binding_check_failed",
                    $"Unexpected device binding status: {status.Status}.",
                    status.MaxDeviceCount,
                    status.BoundDeviceCount,
                    fingerprint)
            };
        }
        catch (CloudApiException ex) when (ex.Code == "device_limit_exceeded")
        {
            // A limit error carries no counts, so the maximum comes from the cached membership and
            // the bound count is reported as 0; nothing is cached on this path.
            _logger.LogWarning(
                ex,
                "Device binding check reported limit exceeded for {Fingerprint}.",
                MaskFingerprint(fingerprint));

            return DeviceEntitlementResult.Denied(
                "device_limit_exceeded",
                $"Device limit exceeded. This account can bind at most {cachedAuth.Membership.MaxDevices} device(s).",
                cachedAuth.Membership.MaxDevices,
                0,
                fingerprint);
        }
        catch (Exception ex)
        {
            // Any other failure is logged with a masked fingerprint before falling back to the
            // entry read earlier.
            _logger.LogWarning(
                ex,
                "Cloud device binding check failed for {Fingerprint}; checking local cache.",
                MaskFingerprint(fingerprint));

            // Uses the entry read before the cloud call, not one written after it; only a
            // "bound_current" entry can grant access here.
            if (cached is not null &&
                string.Equals(cached.Status, "bound_current", StringComparison.OrdinalIgnoreCase))
            {
                var cachedAt = cached.CheckedAtUtc;
                // The grace window counts minutes from the last successful check: checked at 10:00
                // with 30 grace minutes allows until 10:30.
                var graceExpiresAt = cachedAt.AddMinutes(_options.Value.AuthorizationGraceMinutes);
                if (DateTimeOffset.UtcNow <= graceExpiresAt)
                {
                    return DeviceEntitlementResult.AllowedCurrent(
                        fingerprint,
                        cached.MaxDeviceCount,
                        cached.BoundDeviceCount,
                        fromCache: true);
                }
            }

            // With no usable cached allow, the request is denied using the membership's maximum
            // and a bound count of 0.
            return DeviceEntitlementResult.Denied(
                "device_binding_check_failed",
                "Unable to verify device authorization. Please check your network and try again.",
                cachedAuth.Membership.MaxDevices,
                0,
                fingerprint);
        }
    }

    /// <summary>
    /// Asks the cloud again and overwrites the cache entry, so the next ValidateCurrentDeviceAsync
    /// can answer from cache; it returns nothing and only logs failures.
    /// </summary>
    public async Task RefreshCurrentDeviceAsync(
        string? deviceFingerprint,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(deviceFingerprint))
        {
            return;
        }

        var fingerprint = deviceFingerprint.Trim();
        var cachedAuth = await _authCacheService.GetAsync(cancellationToken);
        if (cachedAuth is null || string.IsNullOrWhiteSpace(cachedAuth.AccessToken))
        {
            // When signed out, the cached binding for this fingerprint is dropped instead of
            // refreshed.
            Invalidate(fingerprint);
            return;
        }

        try
        {
            var status = await _deviceClient.GetCurrentAsync(
                cachedAuth.AccessToken,
                fingerprint,
                cachedAuth.DeviceName,
                cancellationToken);

            // Builds the same key as ValidateCurrentDeviceAsync, so the refreshed entry is the one
            // it reads.
            var userId = cachedAuth.User?.Id.ToString() ?? UnknownUserId;
            var cacheEntry = new DeviceBindingCacheEntry(
                fingerprint,
                status.Status,
                DateTimeOffset.UtcNow,
                status.MaxDeviceCount,
                status.BoundDeviceCount);

            _cache.Set(
                BuildCacheKey(userId, fingerprint),
                cacheEntry,
                _options.Value.DeviceBindingCacheTtl);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh device binding for {Fingerprint}.", MaskFingerprint(fingerprint));
        }
    }

    /// <summary>
    /// Removes a cached binding for a fingerprint; null or whitespace input does nothing.
    /// </summary>
    public void Invalidate(string? deviceFingerprint)
    {
        if (string.IsNullOrWhiteSpace(deviceFingerprint))
        {
            return;
        }

        var fingerprint = deviceFingerprint.Trim();

        // Only the key with the anonymous user part is removed; entries under a real user id stay
        // until their TTL expires.
        _cache.Remove(BuildCacheKey(UnknownUserId, fingerprint));
    }

    private string? ResolveFingerprint(HttpContext httpContext)
    {
        if (httpContext.Request.Headers.TryGetValue(HeaderName, out var headerValue) &&
            !string.IsNullOrWhiteSpace(headerValue))
        {
            return headerValue.ToString();
        }

        // The auth cache is used only if GetAsync has already completed; a pending task is not
        // awaited, so this path returns null rather than blocking the request.
        var authTask = _authCacheService.GetAsync(httpContext.RequestAborted);
        if (authTask.IsCompleted)
        {
            var cached = authTask.Result;
            if (cached is not null && !string.IsNullOrWhiteSpace(cached.DeviceFingerprint))
            {
                return cached.DeviceFingerprint;
            }
        }

        return null;
    }

    /// <summary>
    /// Example: user id 42 and fingerprint "fp1" give "device_binding:42:fp1".
    /// </summary>
    private static string BuildCacheKey(string userId, string fingerprint)
    {
        return $"device_binding:{userId}:{fingerprint}";
    }

    private static string MaskFingerprint(string value)
    {
        // Values of eight characters or fewer are returned unchanged.
        if (string.IsNullOrWhiteSpace(value) || value.Length <= 8)
        {
            return value;
        }

        // Keeps the first and last four characters: "abcdef123456" is logged as "abcd****3456".
        return $"{value[..4]}****{value[^4..]}";
    }

    /// <summary>
    /// Snapshot of one cloud answer; CheckedAtUtc drives both the TTL check and the grace window.
    /// </summary>
    private sealed record DeviceBindingCacheEntry(
        string DeviceFingerprint,
        string Status,
        DateTimeOffset CheckedAtUtc,
        int MaxDeviceCount,
        int BoundDeviceCount);
}
