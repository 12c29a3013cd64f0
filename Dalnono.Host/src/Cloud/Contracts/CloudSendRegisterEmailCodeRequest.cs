/*
 * Record holding an email plus an optional display name, which may be null.
 */
namespace Dalnono.Host.Cloud.Contracts;

public sealed record CloudSendRegisterEmailCodeRequest(string Email, string? DisplayName);
