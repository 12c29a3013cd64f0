/*
 * Version record keyed by Guid; the label and publish time are nullable, and the status is a plain
 * string.
 */
namespace Dalnono.Host.Cloud.Contracts;

public sealed record CloudStrategyVersionDto(
    Guid Id,
    int VersionNumber,
    string? VersionLabel,
    string Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? PublishedAtUtc);
