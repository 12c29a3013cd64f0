/*
 * Resolves and maintains the host's cloud sign-in state by persisting one AuthCacheRecord through
 * IAuthCacheService and turning it into CloudAuthorizationSnapshot values. Login and registration
 * build the record from the session returned by ICloudAuthClient, try to bind the current device,
 * then save it. Password changes and profile updates first require an unexpired cached access
 * token. GetEffectiveAuthorizationAsync tries options in a fixed order: a live membership check
 * while the access token is valid, then a refresh-token restore, then a grace window counted from
 * the last successful validation, and finally a free offline snapshot. Device binding failures are
 * logged and do not fail the operation around them.
 */
using Dalnono.Host.Cloud.Abstractions;
using Dalnono.Host.Cloud.Configuration;
using Dalnono.Host.Cloud.Contracts;
using Microsoft.Extensions.Options;

namespace Dalnono.Host.Cloud;

public sealed class CloudAuthorizationService : ICloudAuthorizationService
{
    private readonly ICloudAuthClient _cloudAuthClient;
    private readonly IMembershipClient _membershipClient;
    private readonly IDeviceClient _deviceClient;
    private readonly IAuthCacheService _authCacheService;
    /// <summary>
    /// Only AuthorizationGraceMinutes is read from these options, through Value on each call to
    /// GetEffectiveAuthorizationAsync.
    /// </summary>
    private readonly IOptions<CloudServiceOptions> _options;
    private readonly ILogger<CloudAuthorizationService> _logger;

    public CloudAuthorizationService(
        ICloudAuthClient cloudAuthClient,
        IMembershipClient membershipClient,
        IDeviceClient deviceClient,
        IAuthCacheService authCacheService,
        IOptions<CloudServiceOptions> options,
        ILogger<CloudAuthorizationService> logger)
    {
        _cloudAuthClient = cloudAuthClient;
        _membershipClient = membershipClient;
        _deviceClient = deviceClient;
        _authCacheService = authCacheService;
        _options = options;
        _logger = logger;
    }

    public async Task<CloudAuthorizationSnapshot> LoginAsync(CloudLoginRequest request, CancellationToken cancellationToken = default)
    {
        // When TrustDevice is set, the prepared request carries a device id, name and fingerprint
        // taken from the request, the cache or generated values. Otherwise it is the caller's
        // request unchanged.
        var trustedRequest = await PrepareLoginRequestAsync(request, cancellationToken);
        var session = await _cloudAuthClient.LoginAsync(trustedRequest, cancellationToken);
        // The device fields come from the prepared request, so later refresh and logout calls send
        // the same DeviceId that this login used.
        var record = new AuthCacheRecord(
            AccessToken: session.AccessToken,
            AccessTokenExpiresAtUtc: session.ExpiresAtUtc,
            User: session.User,
            Membership: session.Membership,
            LastValidatedAtUtc: DateTimeOffset.UtcNow,
            RefreshToken: session.RefreshToken,
            RefreshTokenExpiresAtUtc: session.RefreshTokenExpiresAtUtc,
            DeviceId: trustedRequest.DeviceId,
            DeviceName: trustedRequest.DeviceName,
            DeviceFingerprint: trustedRequest.DeviceFingerprint);

        // Binding runs with the new access token before the save, so the first saved record
        // already carries the binding status. A failed bind still lets the login succeed.
        var boundRecord = await TryBindCurrentDeviceAsync(record, cancellationToken);
        await _authCacheService.SaveAsync(boundRecord, cancellationToken);
        return ToSnapshot(boundRecord, isFromCache: false, isInGraceWindow: false, message: "Cloud authorization refreshed.");
    }

    public Task<CloudSendRegisterEmailCodeResult> SendRegisterEmailCodeAsync(
        CloudSendRegisterEmailCodeRequest request,
        CancellationToken cancellationToken = default)
    {
        return _cloudAuthClient.SendRegisterEmailCodeAsync(request, cancellationToken);
    }

    public Task<CloudSendPasswordResetCodeResult> SendPasswordResetCodeAsync(
        CloudSendPasswordResetCodeRequest request,
        CancellationToken cancellationToken = default)
    {
        return _cloudAuthClient.SendPasswordResetCodeAsync(request, cancellationToken);
    }

    public async Task<CloudAuthorizationSnapshot> RegisterAsync(
        CloudRegisterRequest request,
        CancellationToken cancellationToken = default)
    {
        var registerResult = await _cloudAuthClient.RegisterAsync(request, cancellationToken);
        var session = registerResult.Session;
        // Registration derives all three device fields from the trimmed fingerprint alone.
        // Example: "  abc  " gives DeviceId and DeviceFingerprint "abc", with the machine name as
        // DeviceName. A blank fingerprint leaves all three null, so no bind is tried and later
        // trusted-session refreshes are skipped for lack of a DeviceId.
        var trustedRequest = !string.IsNullOrWhiteSpace(request.DeviceFingerprint)
            ? request.DeviceFingerprint!.Trim()
            : null;
        var record = new AuthCacheRecord(
            AccessToken: session.AccessToken,
            AccessTokenExpiresAtUtc: session.ExpiresAtUtc,
            User: session.User,
            Membership: session.Membership,
            LastValidatedAtUtc: DateTimeOffset.UtcNow,
            RefreshToken: session.RefreshToken,
            RefreshTokenExpiresAtUtc: session.RefreshTokenExpiresAtUtc,
            DeviceId: trustedRequest,
            DeviceName: !string.IsNullOrWhiteSpace(trustedRequest) ? Environment.MachineName : null,
            DeviceFingerprint: trustedRequest);

        var boundRecord = await TryBindCurrentDeviceAsync(record, cancellationToken);
        await _authCacheService.SaveAsync(boundRecord, cancellationToken);
        return ToSnapshot(boundRecord, isFromCache: false, isInGraceWindow: false, message: registerResult.Message);
    }

    public Task<CloudResetPasswordResult> ResetPasswordAsync(
        CloudResetPasswordRequest request,
        CancellationToken cancellationToken = default)
    {
        return _cloudAuthClient.ResetPasswordAsync(request, cancellationToken);
    }

    public async Task<CloudChangePasswordResult> ChangePasswordAsync(
        CloudChangePasswordRequest request,
        CancellationToken cancellationToken = default)
    {
        // RequireAuthCacheAsync throws before any server call when no usable access token is
        // cached.
        var cache = await RequireAuthCacheAsync(cancellationToken);
        var result = await _cloudAuthClient.ChangePasswordAsync(request, cache.AccessToken, cancellationToken);
        // The cache is cleared only after the server accepts the change, so the user must sign in
        // again. If the call throws, the cached session is kept.
        await _authCacheService.ClearAsync(cancellationToken);
        return result;
    }

    public async Task<CloudAuthorizationSnapshot> UpdateProfileAsync(
        CloudUpdateProfileRequest request,
        CancellationToken cancellationToken = default)
    {
        var cache = await RequireAuthCacheAsync(cancellationToken);
        var profile = await _cloudAuthClient.UpdateProfileAsync(request, cache.AccessToken, cancellationToken);
        // Only the user profile and the validation time change; tokens, membership and device
        // fields are carried over.
        var updated = cache with
        {
            User = profile,
            LastValidatedAtUtc = DateTimeOffset.UtcNow
        };
        await _authCacheService.SaveAsync(updated, cancellationToken);
        return ToSnapshot(updated, isFromCache: false, isInGraceWindow: false, message: "Cloud profile updated.");
    }

    public async Task<CloudAuthorizationSnapshot> GetEffectiveAuthorizationAsync(CancellationToken cancellationToken = default)
    {
        var cache = await _authCacheService.GetAsync(cancellationToken);
        if (cache == null)
        {
            return CloudAuthorizationSnapshot.FreeOffline("No cached cloud authorization found.");
        }

        // The live check runs only while the access token is unexpired. It fetches membership and
        // user separately with that token and re-queries the device binding before saving.
        if (DateTimeOffset.UtcNow < cache.AccessTokenExpiresAtUtc)
        {
            try
            {
                var membership = await _membershipClient.GetMembershipStatusAsync(cache.AccessToken, cancellationToken);
                var user = await _membershipClient.GetCurrentUserAsync(cache.AccessToken, cancellationToken);

                var refreshed = cache with
                {
                    Membership = membership,
                    User = user,
                    LastValidatedAtUtc = DateTimeOffset.UtcNow
                };
                refreshed = await TryRefreshDeviceBindingAsync(refreshed, cancellationToken);

                await _authCacheService.SaveAsync(refreshed, cancellationToken);
                return ToSnapshot(refreshed, isFromCache: false, isInGraceWindow: false, message: "Cloud authorization is current.");
            }
            catch (Exception ex)
            {
                // Any failure in the live check, including one from the save, is only logged.
                // Control then falls through to the refresh-token path with the original cache.
                _logger.LogWarning(ex, "Cloud membership refresh failed, attempting to use cached authorization.");
            }
        }

        // A non-null result is final: either a restored session or a sign-out because the refresh
        // token expired or the server rejected it. Null means a refresh was not possible or failed
        // for another reason, so the grace window decides.
        var refreshedSession = await TryRefreshTrustedSessionAsync(cache, cancellationToken);
        if (refreshedSession != null)
        {
            return refreshedSession;
        }

        var now = DateTimeOffset.UtcNow;
        // Example: a record last validated at 10:00 with 60 grace minutes gives graceUntil 11:00.
        // At 10:45 the cache is used if the membership has no expiry or expires at or after 10:45.
        var graceUntil = cache.LastValidatedAtUtc.AddMinutes(_options.Value.AuthorizationGraceMinutes);
        var membershipValid = cache.Membership.ExpiresAtUtc is null || now <= cache.Membership.ExpiresAtUtc.Value;

        if (now <= graceUntil && membershipValid)
        {
            return ToSnapshot(
                cache,
                isFromCache: true,
                isInGraceWindow: true,
                message: "Using cached authorization during cloud grace window.");
        }

        // Past the grace window the result is free offline. Only when the access token has itself
        // expired are the cached user and IsAuthenticated kept, with IsAuthenticated true when a
        // user is cached. An unexpired token whose checks failed yields the plain offline
        // snapshot.
        var snapshot = CloudAuthorizationSnapshot.FreeOffline("Cached authorization expired.");
        if (cache.AccessTokenExpiresAtUtc < now)
        {
            snapshot = snapshot with
            {
                IsAuthenticated = cache.User is not null,
                User = cache.User,
                Message = "Cached authorization expired and cloud is currently unavailable."
            };
        }

        return snapshot;
    }

    public async ValueTask ClearAsync(CancellationToken cancellationToken = default)
    {
        // The server logout is sent only when a refresh token is cached, together with the cached
        // DeviceId; the local cache is cleared afterwards.
        var cache = await _authCacheService.GetAsync(cancellationToken);
        if (cache is not null && !string.IsNullOrWhiteSpace(cache.RefreshToken))
        {
            await _cloudAuthClient.LogoutAsync(
                new CloudLogoutRequest(cache.RefreshToken, cache.DeviceId),
                cancellationToken);
        }

        await _authCacheService.ClearAsync(cancellationToken);
    }

    private async Task<CloudLoginRequest> PrepareLoginRequestAsync(CloudLoginRequest request, CancellationToken cancellationToken)
    {
        // An untrusted login passes through untouched, so no device id is generated and the saved
        // device fields are whatever the caller sent.
        if (!request.TrustDevice)
        {
            return request;
        }

        var cache = await _authCacheService.GetAsync(cancellationToken);
        // The fingerprint comes from the request value, then the cached value, both trimmed. It is
        // null when both are blank.
        var fingerprint = !string.IsNullOrWhiteSpace(request.DeviceFingerprint)
            ? request.DeviceFingerprint.Trim()
            : (!string.IsNullOrWhiteSpace(cache?.DeviceFingerprint) ? cache.DeviceFingerprint!.Trim() : null);

        // The device id comes from the fingerprint, then the request DeviceId, then the cached
        // DeviceId, then a new "desktop-" id made from the GUID's 32 hex digits. Example: with no
        // fingerprint anywhere and a request DeviceId of "d1", DeviceId is "d1".
        var deviceId = !string.IsNullOrWhiteSpace(fingerprint)
            ? fingerprint!
            : (!string.IsNullOrWhiteSpace(request.DeviceId)
                ? request.DeviceId!
                : (!string.IsNullOrWhiteSpace(cache?.DeviceId) ? cache!.DeviceId! : $"desktop-{Guid.NewGuid():N}"));

        var deviceName = !string.IsNullOrWhiteSpace(request.DeviceName)
            ? request.DeviceName
            : (!string.IsNullOrWhiteSpace(cache?.DeviceName) ? cache!.DeviceName! : Environment.MachineName);

        // A null fingerprint falls back to the device id, so a trusted login always sends a
        // non-blank fingerprint; in the example above it also becomes "d1".
        return request with
        {
            DeviceId = deviceId,
            DeviceName = deviceName,
            DeviceFingerprint = fingerprint ?? deviceId
        };
    }

    private async Task<CloudAuthorizationSnapshot?> TryRefreshTrustedSessionAsync(AuthCacheRecord cache, CancellationToken cancellationToken)
    {
        // Without both a refresh token and a device id, the refresh call is not attempted.
        if (string.IsNullOrWhiteSpace(cache.RefreshToken) || string.IsNullOrWhiteSpace(cache.DeviceId))
        {
            return null;
        }

        // A refresh token with no expiry is treated as still valid. An expired one clears the
        // cache at once, so the grace window is skipped.
        if (cache.RefreshTokenExpiresAtUtc.HasValue && cache.RefreshTokenExpiresAtUtc.Value <= DateTimeOffset.UtcNow)
        {
            await _authCacheService.ClearAsync(cancellationToken);
            return CloudAuthorizationSnapshot.FreeOffline("Automatic sign-in expired. Please sign in again.");
        }

        try
        {
            var refreshed = await _cloudAuthClient.RefreshAsync(
                new CloudRefreshSessionRequest(cache.RefreshToken!, cache.DeviceId!),
                cancellationToken);

            // Every session field is replaced from the refresh response, while the device id and
            // name are kept. A missing fingerprint is filled from the device id so the binding
            // check below has a value to send.
            var updated = cache with
            {
                AccessToken = refreshed.AccessToken,
                AccessTokenExpiresAtUtc = refreshed.ExpiresAtUtc,
                User = refreshed.User,
                Membership = refreshed.Membership,
                LastValidatedAtUtc = DateTimeOffset.UtcNow,
                RefreshToken = refreshed.RefreshToken,
                RefreshTokenExpiresAtUtc = refreshed.RefreshTokenExpiresAtUtc,
                DeviceFingerprint = !string.IsNullOrWhiteSpace(cache.DeviceFingerprint) ? cache.DeviceFingerprint : cache.DeviceId
            };

            updated = await TryRefreshDeviceBindingAsync(updated, cancellationToken);
            await _authCacheService.SaveAsync(updated, cancellationToken);
            return ToSnapshot(updated, isFromCache: false, isInGraceWindow: false, message: "Trusted device session restored.");
        }
        catch (CloudApiException ex) when (ex.Code == "refresh_token_invalid" || ex.Code == "http_401")
        {
            // These two codes mean the server refused the refresh token itself, so the cache is
            // cleared. Any other failure keeps the cache and returns null, so the grace window
            // still applies.
            _logger.LogInformation(ex, "Trusted device session was rejected by the cloud.");
            await _authCacheService.ClearAsync(cancellationToken);
            return CloudAuthorizationSnapshot.FreeOffline("Automatic sign-in failed. Please sign in again.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Trusted device session refresh failed.");
            return null;
        }
    }

    private async Task<AuthCacheRecord> RequireAuthCacheAsync(CancellationToken cancellationToken)
    {
        var cache = await _authCacheService.GetAsync(cancellationToken);
        // No refresh is attempted here, so an expired access token forces a new sign-in even when
        // a valid refresh token is cached.
        if (cache == null || string.IsNullOrWhiteSpace(cache.AccessToken) || cache.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            throw new CloudApiException("authentication_required", "Please sign in again before changing account settings.");
        }

        return cache;
    }

    /// <summary>
    /// isFromCache and isInGraceWindow are passed through as given; only the grace-window branch
    /// sets them true.
    /// </summary>
    private static CloudAuthorizationSnapshot ToSnapshot(
        AuthCacheRecord record,
        bool isFromCache,
        bool isInGraceWindow,
        string message)
    {
        // Every snapshot built here is authenticated. MaxDeviceCount comes from the membership, not
        // from the binding check.
        return new CloudAuthorizationSnapshot(
            IsAuthenticated: true,
            IsMember: record.Membership.IsMember,
            AccessToken: record.AccessToken,
            AccessTokenExpiresAtUtc: record.AccessTokenExpiresAtUtc,
            User: record.User,
            Membership: record.Membership,
            LastValidatedAtUtc: record.LastValidatedAtUtc,
            IsFromCache: isFromCache,
            IsInGraceWindow: isInGraceWindow,
            Message: message,
            DeviceFingerprint: record.DeviceFingerprint,
            DeviceBindingStatus: record.DeviceBindingStatus,
            BoundDeviceCount: record.BoundDeviceCount,
            MaxDeviceCount: record.Membership.MaxDevices,
            DeviceBindingCheckedAtUtc: record.DeviceBindingCheckedAtUtc);
    }

    /// <summary>
    /// Queries the server's current binding for this fingerprint with the access token, without
    /// binding the device. On any failure, the previous binding status, count and check time stay
    /// as cached.
    /// </summary>
    private async Task<AuthCacheRecord> TryRefreshDeviceBindingAsync(AuthCacheRecord record, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(record.DeviceFingerprint))
        {
            return record;
        }

        try
        {
            var status = await _deviceClient.GetCurrentAsync(
                record.AccessToken,
                record.DeviceFingerprint!.Trim(),
                record.DeviceName,
                cancellationToken);

            return record with
            {
                DeviceBindingStatus = status.Status,
                DeviceBindingCheckedAtUtc = DateTimeOffset.UtcNow,
                BoundDeviceCount = status.BoundDeviceCount
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to refresh device binding for {DeviceFingerprint}; using cached binding state.",
                MaskFingerprint(record.DeviceFingerprint));

            return record;
        }
    }

    /// <summary>
    /// Asks the server to bind the trimmed fingerprint as a "windows" "desktop" device, using the
    /// machine name when DeviceName is blank.
    /// </summary>
    private async Task<AuthCacheRecord> TryBindCurrentDeviceAsync(AuthCacheRecord record, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(record.DeviceFingerprint))
        {
            return record;
        }

        try
        {
            var status = await _deviceClient.BindAsync(
                record.AccessToken,
                new CloudBindDeviceRequest(
                    record.DeviceFingerprint.Trim(),
                    !string.IsNullOrWhiteSpace(record.DeviceName) ? record.DeviceName.Trim() : Environment.MachineName,
                    "windows",
                    "desktop"),
                cancellationToken);

            return record with
            {
                DeviceBindingStatus = status.Status,
                DeviceBindingCheckedAtUtc = DateTimeOffset.UtcNow,
                BoundDeviceCount = status.BoundDeviceCount
            };
        }
        catch (CloudApiException ex) when (ex.Code == "device_limit_exceeded")
        {
            _logger.LogWarning(
                ex,
                "Auto-bind failed for device {DeviceFingerprint}: device limit exceeded.",
                MaskFingerprint(record.DeviceFingerprint));

            // In the device-limit case the status and check time are recorded, but the previous
            // BoundDeviceCount is kept because no status object came back.
            return record with
            {
                DeviceBindingStatus = "device_limit_exceeded",
                DeviceBindingCheckedAtUtc = DateTimeOffset.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Auto-bind failed for device {DeviceFingerprint}; will rely on explicit bind.",
                MaskFingerprint(record.DeviceFingerprint));

            // Any other failure leaves the record unchanged.
            return record;
        }
    }

    /// <summary>
    /// Shortens a fingerprint for logs to its first and last four characters. Example:
    /// "abcdef123456" becomes "abcd****3456". Blank values and values of eight characters or fewer
    /// are returned unmasked.
    /// </summary>
    private static string MaskFingerprint(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length <= 8)
        {
            return value;
        }

        return $"{value[..4]}****{value[^4..]}";
    }
}
