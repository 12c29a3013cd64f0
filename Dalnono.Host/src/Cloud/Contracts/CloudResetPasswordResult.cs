/*
 * Immutable positional record pairing an email with a message string, compared by value.
 */
namespace Dalnono.Host.Cloud.Contracts;

public sealed record CloudResetPasswordResult(string Email, string Message);
