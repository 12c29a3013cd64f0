/*
 * Same shape as the password-reset code result: email, expiry time and cooldown seconds.
 */
namespace Dalnono.Host.Cloud.Contracts;

public sealed record CloudSendRegisterEmailCodeResult(
    string Email,
    DateTimeOffset ExpiresAtUtc,
    int CooldownSeconds);
