/*
 * Declares token-authenticated strategy sync calls: list strategy assets, upload one, or obtain a
 * download token for an asset.
 */
using Dalnono.Host.Cloud.Contracts;

namespace Dalnono.Host.Cloud.Abstractions;

public interface IStrategySyncClient
{
    Task<IReadOnlyList<CloudStrategyAssetDto>> GetStrategiesAsync(string accessToken, CancellationToken cancellationToken = default);

    Task<CloudStrategyUploadResultDto> UploadStrategyAsync(string accessToken, CloudStrategyUploadRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// assetId is required; versionId is optional and defaults to null.
    /// </summary>
    Task<CloudStrategyDownloadTokenDto> CreateDownloadTokenAsync(string accessToken, Guid assetId, Guid? versionId = null, CancellationToken cancellationToken = default);
}
