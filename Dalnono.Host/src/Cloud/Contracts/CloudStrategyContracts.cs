/*
 * Immutable records that carry cloud strategy data: asset listings with an optional latest
 * version, upload requests and results, and download-token requests.
 */
namespace Dalnono.Host.Cloud.Contracts;

/// <summary>
/// LatestVersion is nullable, so an asset can be listed without a version.
/// </summary>
public sealed record CloudStrategyAssetDto(
    Guid Id,
    string AssetKey,
    string Name,
    string Summary,
    string StrategyType,
    string Visibility,
    string Status,
    bool RequiresMembership,
    bool CanDownload,
    DateTimeOffset UpdatedAtUtc,
    CloudStrategyVersionDto? LatestVersion);

/// <summary>
/// Only AssetId may be null.
/// </summary>
public sealed record CloudStrategyUploadRequest(
    Guid? AssetId,
    string Name,
    string Summary,
    string StrategyType,
    string Visibility,
    bool RequiresMembership,
    string VersionLabel,
    string ChangeLog,
    string PackageContent,
    string MetadataJson,
    string Status);

/// <summary>
/// Holds both a numeric VersionNumber and a free-text VersionLabel.
/// </summary>
public sealed record CloudStrategyUploadResultDto(
    Guid AssetId,
    Guid VersionId,
    string AssetKey,
    int VersionNumber,
    string VersionLabel);

/// <summary>
/// VersionId may be null.
/// </summary>
public sealed record CloudStrategyDownloadTokenRequest(
    Guid? VersionId);
