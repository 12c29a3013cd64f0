namespace Dalnono.Host.Cloud.Contracts;

/// <summary>
/// Only the e-mail is returned; the caller signs in again after a change.
/// </summary>
public sealed record CloudChangePasswordResult(string Email, string? Message = null, DateTimeOffset? ChangedAtUtc = null);
