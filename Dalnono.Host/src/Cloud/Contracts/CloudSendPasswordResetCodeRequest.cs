/*
 * Immutable single-field positional record carrying only an email address string.
 */
namespace Dalnono.Host.Cloud.Contracts;

public sealed record CloudSendPasswordResetCodeRequest(string Email);
