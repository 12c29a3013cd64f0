namespace Dalnono.Host.Cloud.Contracts;

/// <summary>
/// A short-lived token for downloading one version of a strategy asset.
/// </summary>
public sealed record CloudStrategyDownloadTokenDto(
    Guid AssetId,
    Guid VersionId,
    string Token,
    DateTimeOffset ExpiresAtUtc);
