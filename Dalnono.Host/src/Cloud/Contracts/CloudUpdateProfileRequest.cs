namespace Dalnono.Host.Cloud.Contracts;

/// <summary>
/// A null field is left unchanged by the cloud.
/// </summary>
public sealed record CloudUpdateProfileRequest(string? DisplayName, string? AvatarUrl);
