/*
 * Immutable positional record holding an email, password and verification code, compared by value.
 */
namespace Dalnono.Host.Cloud.Contracts;

public sealed record CloudResetPasswordRequest(string Email, string Password, string VerificationCode);
