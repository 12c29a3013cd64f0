namespace Dalnono.Host.Cloud.Contracts;

/// <summary>
/// The signed-in cloud account as /api/users/me and the session replies return it.
/// </summary>
public sealed record CloudUserProfileDto(
    Guid Id,
    string Email,
    string DisplayName,
    string? AvatarUrl,
    string Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? LastLoginAtUtc);
