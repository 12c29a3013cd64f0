/*
 * Exposes HTTP endpoints under api/cloud-auth that check request bodies, forward them to the cloud
 * authorization service and turn results or failures into JSON responses. A failed local check
 * returns 400 with a code and message before the service is ever called. Inside the try blocks, a
 * CloudApiException keeps its code and maps to 400, or to 429 or 404 for specific codes; any other
 * exception becomes 502 with the exception text in the message. Login, register, profile update,
 * status and refresh pass the service's authorization snapshot through BuildStatusResponseAsync,
 * which flattens user, membership and device data and evaluates each supported feature gate with
 * BuildFeatureStatus.
 */
using Dalnono.Host.Cloud;
using Dalnono.Host.Cloud.Abstractions;
using Dalnono.Host.Cloud.Contracts;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;

namespace Dalnono.Host.Controllers;

[ApiController]
[Route("api/cloud-auth")]
public sealed class CloudAuthController : ControllerBase
{
    private readonly ICloudAuthorizationService _cloudAuthorizationService;
    /// <summary>
    /// Read only by the MultiSimBots gate, which is opened in the Development environment whatever
    /// the membership says.
    /// </summary>
    private readonly Microsoft.Extensions.Hosting.IHostEnvironment _environment;

    /// <summary>
    /// The order here sets the order of the features list in every status response; a gate left out
    /// of this array is never reported to the client.
    /// </summary>
    private static readonly Dalnono.Host.Features.FeatureGate[] SupportedGates =
    [
        Dalnono.Host.Features.FeatureGate.BasicBacktest,
        Dalnono.Host.Features.FeatureGate.SingleSimBot,
        Dalnono.Host.Features.FeatureGate.MultiSimBots,
        Dalnono.Host.Features.FeatureGate.FullBacktestStatistics,
        Dalnono.Host.Features.FeatureGate.AdvancedStrategies,
        Dalnono.Host.Features.FeatureGate.StrategyCloudSync,
        Dalnono.Host.Features.FeatureGate.MultiSymbolBot
    ];

    public CloudAuthController(ICloudAuthorizationService cloudAuthorizationService, Microsoft.Extensions.Hosting.IHostEnvironment environment)
    {
        _cloudAuthorizationService = cloudAuthorizationService;
        _environment = environment;
    }

    [HttpPost("login")]
    public async Task<IActionResult> Login([FromBody] CloudAuthLoginApiRequest request, CancellationToken cancellationToken)
    {
        // Whitespace-only values count as missing. The email is trimmed before it is sent on, but
        // the password is passed exactly as typed, so leading or trailing spaces stay part of it.
        if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.Password))
        {
            return BadRequest(new { code = "invalid_login_request", message = "Email and password are required." });
        }

        try
        {
            var snapshot = await _cloudAuthorizationService.LoginAsync(new CloudLoginRequest(
                request.Email.Trim(),
                request.Password,
                request.TrustDevice,
                DeviceFingerprint: request.DeviceFingerprint), cancellationToken);

            var response = await BuildStatusResponseAsync(snapshot, cancellationToken);
            return Ok(response);
        }
        catch (CloudApiException ex)
        {
            // Cloud-side rejections such as wrong credentials keep the service's own code so the
            // client can tell them apart; they all map to 400 here.
            return BadRequest(new { code = ex.Code, message = ex.Message });
        }
        catch (Exception ex)
        {
            // Anything other than a CloudApiException is treated as the cloud being unreachable,
            // and the raw exception message is appended to the response text.
            return StatusCode(StatusCodes.Status502BadGateway, new { code = "cloud_auth_unavailable", message = $"Cloud authorization is unavailable: {ex.Message}" });
        }
    }

    [HttpPost("register/send-email-code")]
    public async Task<IActionResult> SendRegisterEmailCode([FromBody] CloudAuthSendRegisterEmailCodeApiRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Email))
        {
            return BadRequest(new { code = "invalid_email", message = "Please enter a valid email address." });
        }

        try
        {
            // A blank display name is sent as null rather than an empty string, so the service
            // sees no name at all.
            var result = await _cloudAuthorizationService.SendRegisterEmailCodeAsync(new CloudSendRegisterEmailCodeRequest(
                request.Email.Trim(),
                string.IsNullOrWhiteSpace(request.DisplayName) ? null : request.DisplayName.Trim()), cancellationToken);

            return Ok(new
            {
                email = result.Email,
                expiresAtUtc = result.ExpiresAtUtc,
                cooldownSeconds = result.CooldownSeconds,
                message = "Verification code sent."
            });
        }
        catch (CloudApiException ex)
        {
            // Only the rate-limit code is lifted to 429; every other cloud code from this call
            // stays 400.
            var statusCode = ex.Code == "email_send_too_frequent"
                ? StatusCodes.Status429TooManyRequests
                : StatusCodes.Status400BadRequest;

            return StatusCode(statusCode, new { code = ex.Code, message = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status502BadGateway, new { code = "cloud_register_unavailable", message = $"Cloud registration is unavailable: {ex.Message}" });
        }
    }

    [HttpPost("register")]
    public async Task<IActionResult> Register([FromBody] CloudAuthRegisterApiRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.Password))
        {
            return BadRequest(new { code = "invalid_register_request", message = "Email and password are required." });
        }

        // Length counts UTF-16 chars, so "abcdefg" (7) is rejected and "abcdefgh" (8) passes; the
        // check runs on the untrimmed password.
        if (request.Password.Length < 8)
        {
            return BadRequest(new { code = "password_too_short", message = "Password must be at least 8 characters." });
        }

        // Confirmation is optional here: a blank ConfirmPassword skips the comparison, and a
        // non-blank one must match exactly, case-sensitively, by ordinal comparison.
        if (!string.IsNullOrWhiteSpace(request.ConfirmPassword) && !string.Equals(request.Password, request.ConfirmPassword, StringComparison.Ordinal))
        {
            return BadRequest(new { code = "password_mismatch", message = "Password confirmation does not match." });
        }

        // This check comes after the password checks, so a request that is also missing its
        // password reports invalid_register_request first.
        if (string.IsNullOrWhiteSpace(request.VerificationCode))
        {
            return BadRequest(new { code = "email_verification_required", message = "Please enter the email verification code." });
        }

        try
        {
            // The verification code is trimmed but the password is not; the device fingerprint is
            // passed as given, null included.
            var snapshot = await _cloudAuthorizationService.RegisterAsync(new CloudRegisterRequest(
                request.Email.Trim(),
                request.Password,
                string.IsNullOrWhiteSpace(request.DisplayName) ? null : request.DisplayName.Trim(),
                request.VerificationCode.Trim(),
                request.DeviceFingerprint), cancellationToken);

            var response = await BuildStatusResponseAsync(snapshot, cancellationToken);
            return Ok(response);
        }
        catch (CloudApiException ex)
        {
            return BadRequest(new { code = ex.Code, message = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status502BadGateway, new { code = "cloud_register_unavailable", message = $"Cloud registration is unavailable: {ex.Message}" });
        }
    }

    [HttpPost("password/send-reset-code")]
    public async Task<IActionResult> SendPasswordResetCode([FromBody] CloudAuthSendPasswordResetCodeApiRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Email))
        {
            return BadRequest(new { code = "invalid_email", message = "Please enter a valid email address." });
        }

        try
        {
            var result = await _cloudAuthorizationService.SendPasswordResetCodeAsync(new CloudSendPasswordResetCodeRequest(
                request.Email.Trim()), cancellationToken);

            return Ok(new
            {
                email = result.Email,
                expiresAtUtc = result.ExpiresAtUtc,
                cooldownSeconds = result.CooldownSeconds,
                message = "Password reset code sent."
            });
        }
        catch (CloudApiException ex)
        {
            // Two cloud codes get their own status, 429 for sending too often and 404 for an
            // unknown email; all others fall back to 400.
            var statusCode = ex.Code == "email_send_too_frequent"
                ? StatusCodes.Status429TooManyRequests
                : ex.Code == "email_not_registered"
                    ? StatusCodes.Status404NotFound
                    : StatusCodes.Status400BadRequest;

            return StatusCode(statusCode, new { code = ex.Code, message = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status502BadGateway, new { code = "cloud_auth_unavailable", message = $"Cloud password reset is unavailable: {ex.Message}" });
        }
    }

    [HttpPost("password/reset")]
    public async Task<IActionResult> ResetPassword([FromBody] CloudAuthResetPasswordApiRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.Password))
        {
            return BadRequest(new { code = "validation_error", message = "Email and password are required." });
        }

        if (request.Password.Length < 8)
        {
            return BadRequest(new { code = "password_too_short", message = "Password must be at least 8 characters." });
        }

        // Same optional-confirmation rule as Register: the ordinal comparison runs only when
        // ConfirmPassword is not blank.
        if (!string.IsNullOrWhiteSpace(request.ConfirmPassword) && !string.Equals(request.Password, request.ConfirmPassword, StringComparison.Ordinal))
        {
            return BadRequest(new { code = "password_mismatch", message = "Password confirmation does not match." });
        }

        if (string.IsNullOrWhiteSpace(request.VerificationCode))
        {
            return BadRequest(new { code = "password_reset_code_required", message = "Please enter the password reset code." });
        }

        try
        {
            var result = await _cloudAuthorizationService.ResetPasswordAsync(new CloudResetPasswordRequest(
                request.Email.Trim(),
                request.Password,
                request.VerificationCode.Trim()), cancellationToken);

            // The success message is the one returned by the service, unlike ChangePassword, which
            // returns a fixed message.
            return Ok(new { email = result.Email, message = result.Message });
        }
        catch (CloudApiException ex)
        {
            // An unknown email becomes 404; other cloud codes, such as a bad reset code, stay 400.
            var statusCode = ex.Code == "email_not_registered"
                ? StatusCodes.Status404NotFound
                : StatusCodes.Status400BadRequest;

            return StatusCode(statusCode, new { code = ex.Code, message = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status502BadGateway, new { code = "cloud_auth_unavailable", message = $"Cloud password reset is unavailable: {ex.Message}" });
        }
    }

    [HttpPost("password/change")]
    public async Task<IActionResult> ChangePassword([FromBody] CloudAuthChangePasswordApiRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.CurrentPassword) || string.IsNullOrWhiteSpace(request.NewPassword))
        {
            return BadRequest(new { code = "validation_error", message = "Current password and new password are required." });
        }

        if (request.NewPassword.Length < 8)
        {
            return BadRequest(new { code = "password_too_short", message = "The new password must be at least 8 characters." });
        }

        // Unlike Register and ResetPassword, confirmation is required here: a null or blank
        // ConfirmPassword never equals a valid new password, so it fails with password_mismatch.
        if (!string.Equals(request.NewPassword, request.ConfirmPassword, StringComparison.Ordinal))
        {
            return BadRequest(new { code = "password_mismatch", message = "Password confirmation does not match." });
        }

        try
        {
            var result = await _cloudAuthorizationService.ChangePasswordAsync(new CloudChangePasswordRequest(
                request.CurrentPassword,
                request.NewPassword), cancellationToken);

            // The response carries no status snapshot, and its message tells the client to sign in
            // again.
            return Ok(new { email = result.Email, message = "Password changed successfully. Please sign in again." });
        }
        catch (CloudApiException ex)
        {
            return BadRequest(new { code = ex.Code, message = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status502BadGateway, new { code = "cloud_auth_unavailable", message = $"Cloud password change is unavailable: {ex.Message}" });
        }
    }

    [HttpPut("profile")]
    public async Task<IActionResult> UpdateProfile([FromBody] CloudAuthUpdateProfileApiRequest request, CancellationToken cancellationToken)
    {
        // A null DisplayName stays null and skips the length check, meaning no change is
        // requested, while a whitespace-only name trims to "" and is rejected.
        var displayName = request.DisplayName?.Trim();
        // Length is measured after trimming: "  Ann  " becomes "Ann" (3) and passes, and a
        // 129-char name fails.
        if (displayName is { Length: < 1 or > 128 })
        {
            return BadRequest(new { code = "display_name_invalid", message = "Display name must be between 1 and 128 characters." });
        }

        try
        {
            // AvatarUrl is forwarded untrimmed and without any local check.
            var snapshot = await _cloudAuthorizationService.UpdateProfileAsync(new Cloud.Contracts.CloudUpdateProfileRequest(displayName, request.AvatarUrl), cancellationToken);
            var response = await BuildStatusResponseAsync(snapshot, cancellationToken);
            return Ok(response);
        }
        catch (CloudApiException ex)
        {
            return BadRequest(new { code = ex.Code, message = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status502BadGateway, new { code = "cloud_auth_unavailable", message = $"Cloud profile update is unavailable: {ex.Message}" });
        }
    }

    [HttpGet("status")]
    public async Task<IActionResult> GetStatus(CancellationToken cancellationToken)
    {
        // No try/catch here, so any exception from the service is not turned into a 502 and goes
        // to the framework's normal handling.
        var snapshot = await _cloudAuthorizationService.GetEffectiveAuthorizationAsync(cancellationToken);
        var response = await BuildStatusResponseAsync(snapshot, cancellationToken);
        return Ok(response);
    }

    [HttpPost("refresh")]
    public async Task<IActionResult> Refresh(CancellationToken cancellationToken)
    {
        // Runs the same call as GetStatus; only the HTTP verb and route differ.
        var snapshot = await _cloudAuthorizationService.GetEffectiveAuthorizationAsync(cancellationToken);
        var response = await BuildStatusResponseAsync(snapshot, cancellationToken);
        return Ok(response);
    }

    [HttpPost("logout")]
    public async Task<IActionResult> Logout(CancellationToken cancellationToken)
    {
        await _cloudAuthorizationService.ClearAsync(cancellationToken);
        // The body is fixed and built without a new snapshot, so it holds no membership or feature
        // data.
        return Ok(new { isAuthenticated = false, message = "Cloud authorization cleared." });
    }

    /// <summary>
    /// Completes synchronously, since the only await is on an already completed task, and the
    /// cancellation token is never read. snapshot.Membership is used without a null check, so every
    /// snapshot given here must carry a membership.
    /// </summary>
    private async Task<CloudAuthStatusResponse> BuildStatusResponseAsync(CloudAuthorizationSnapshot snapshot, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // One entry per supported gate, in SupportedGates order, each evaluated against the same
        // snapshot.
        var features = new List<FeatureGateStatusResponse>(SupportedGates.Length);
        foreach (var gate in SupportedGates)
        {
            features.Add(BuildFeatureStatus(snapshot, gate));
        }

        return new CloudAuthStatusResponse(
            snapshot.IsAuthenticated,
            snapshot.IsMember,
            snapshot.IsFromCache,
            snapshot.IsInGraceWindow,
            snapshot.Message,
            snapshot.AccessTokenExpiresAtUtc,
            snapshot.LastValidatedAtUtc,
            snapshot.User is null ? null : new CloudUserStatusResponse(
                snapshot.User.Id,
                snapshot.User.Email,
                snapshot.User.DisplayName,
                snapshot.User.AvatarUrl,
                snapshot.User.Status,
                snapshot.User.CreatedAtUtc,
                snapshot.User.LastLoginAtUtc),
            new CloudMembershipStatusResponse(
                snapshot.Membership.IsMember,
                snapshot.Membership.Tier,
                snapshot.Membership.PlanCode,
                snapshot.Membership.PlanName,
                snapshot.Membership.ExpiresAtUtc,
                snapshot.Membership.MaxDevices,
                snapshot.Membership.AllowMultiBots,
                snapshot.Membership.AllowAdvancedStatistics,
                snapshot.Membership.AllowAdvancedStrategies,
                snapshot.Membership.AllowStrategyCloudSync,
                Dalnono.Host.Features.FeatureAccessHelpers.ResolveMaxBotSymbolsPerBot(snapshot.Membership)),
            features,
            snapshot.DeviceFingerprint,
            snapshot.DeviceBindingStatus,
            snapshot.BoundDeviceCount,
            snapshot.MaxDeviceCount,
            snapshot.DeviceBindingCheckedAtUtc);
    }

    /// <summary>
    /// Decides one gate from the snapshot's membership flags and returns either an "ok" entry or a
    /// denial carrying a gate-specific reason code and message. The gate name sent to clients is
    /// the enum member's name from ToString.
    /// </summary>
    private FeatureGateStatusResponse BuildFeatureStatus(CloudAuthorizationSnapshot snapshot, Dalnono.Host.Features.FeatureGate gate)
    {
        var membership = snapshot.Membership;
        bool isAllowed;
        string reasonCode;
        string message;

        // BasicBacktest and SingleSimBot are always allowed; any gate with no case here is denied
        // through the default branch.
        switch (gate)
        {
            case Dalnono.Host.Features.FeatureGate.BasicBacktest:
                isAllowed = true;
                break;
            case Dalnono.Host.Features.FeatureGate.SingleSimBot:
                isAllowed = true;
                break;
            case Dalnono.Host.Features.FeatureGate.MultiSimBots:
                // In the Development environment this gate opens even with no membership.
                isAllowed = _environment.IsDevelopment() || membership.AllowMultiBots;
                break;
            case Dalnono.Host.Features.FeatureGate.FullBacktestStatistics:
                isAllowed = membership.AllowAdvancedStatistics;
                break;
            case Dalnono.Host.Features.FeatureGate.AdvancedStrategies:
                isAllowed = membership.AllowAdvancedStrategies;
                break;
            case Dalnono.Host.Features.FeatureGate.StrategyCloudSync:
                isAllowed = membership.AllowStrategyCloudSync;
                break;
            case Dalnono.Host.Features.FeatureGate.MultiSymbolBot:
                var maxSymbols = Dalnono.Host.Features.FeatureAccessHelpers.ResolveMaxBotSymbolsPerBot(membership);
                // Needs a limit above one: a resolved limit of 1 gives false, and 3 gives true.
                isAllowed = maxSymbols > 1;
                break;
            default:
                isAllowed = false;
                break;
        }

        // Allowed gates return at once, so reasonCode and message are assigned only on the denial
        // path below.
        if (isAllowed)
        {
            return new FeatureGateStatusResponse(gate.ToString(), true, "ok", "Feature is available.");
        }

        (reasonCode, message) = gate switch
        {
            Dalnono.Host.Features.FeatureGate.MultiSimBots =>
                ("membership_required_multi_sim_bots", "This feature requires an active membership to run more than one simulated bot."),
            Dalnono.Host.Features.FeatureGate.FullBacktestStatistics =>
                ("membership_required_full_backtest_statistics", "This feature requires an active membership to view full backtest statistics."),
            Dalnono.Host.Features.FeatureGate.AdvancedStrategies =>
                ("membership_required_advanced_strategies", "This feature requires an active membership to use advanced strategy capabilities."),
            Dalnono.Host.Features.FeatureGate.StrategyCloudSync =>
                ("membership_required_strategy_cloud_sync", "This feature requires an active membership to upload or sync cloud strategies."),
            Dalnono.Host.Features.FeatureGate.MultiSymbolBot =>
                ("membership_required_multi_symbol_bot", "This feature requires a plan that supports more than one symbol per bot."),
            _ =>
                ("feature_not_available", "This feature is not available in the current plan.")
        };

        // Gates that reach the default branch get the generic feature_not_available code and
        // message.
        return new FeatureGateStatusResponse(gate.ToString(), false, reasonCode, message);
    }
}
