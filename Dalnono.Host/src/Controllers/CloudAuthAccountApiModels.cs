/*
 * Immutable records describe the JSON shapes used by the cloud account API. There are request
 * bodies for registration, for sending a registration or password-reset email code, and for
 * resetting a password, plus the authentication and membership status response. Every request
 * field is a nullable string, so an absent value arrives as null.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dalnono.Host.Controllers;

/// <summary>
/// 註冊 API 請求。
/// </summary>
public sealed record CloudAuthRegisterApiRequest(
    string? Email,
    string? Password,
    string? ConfirmPassword,
    string? DisplayName,
    string? VerificationCode,
    string? DeviceFingerprint = null);

/// <summary>
/// Request body for sending a registration verification code to Email.
/// </summary>
public sealed record CloudAuthSendRegisterEmailCodeApiRequest(
    string? Email,
    string? DisplayName);

/// <summary>
/// Request body that carries only the address that should receive a password-reset code.
/// </summary>
public sealed record CloudAuthSendPasswordResetCodeApiRequest(
    string? Email);

/// <summary>
/// Carries the new password and its confirmation together with the emailed reset code.
/// </summary>
public sealed record CloudAuthResetPasswordApiRequest(
    string? Email,
    string? Password,
    string? ConfirmPassword,
    string? VerificationCode);

/// <summary>
/// 認證與會員狀態 API 回應。
/// </summary>
public sealed record CloudAuthStatusResponse(
    bool Authenticated,
    bool IsMember,
    bool IsFromCache,
    bool IsInGraceWindow,
    string? Message,
    DateTimeOffset? AccessTokenExpiresAtUtc,
    DateTimeOffset? LastValidatedAtUtc,
    CloudUserStatusResponse? User,
    CloudMembershipStatusResponse? Membership,
    IReadOnlyList<FeatureGateStatusResponse> Features,
    string? DeviceFingerprint = null,
    string? DeviceBindingStatus = null,
    int BoundDeviceCount = 0,
    int MaxDeviceCount = 1,
    DateTimeOffset? DeviceBindingCheckedAtUtc = null);
