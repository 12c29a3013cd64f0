/*
 * Record pairing an email with an expiry timestamp and an integer cooldown in seconds.
 */
namespace Dalnono.Host.Cloud.Contracts;

public sealed record CloudSendPasswordResetCodeResult(
    string Email,
    DateTimeOffset ExpiresAtUtc,
    int CooldownSeconds);
