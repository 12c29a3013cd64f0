/*
 * Declares membership calls. Listing plans needs no access token, while status, code redemption
 * and the current-user lookup each require one.
 */
using Dalnono.Host.Cloud.Contracts;

namespace Dalnono.Host.Cloud.Abstractions;

public interface IMembershipClient
{
    Task<IReadOnlyList<CloudMembershipPlanDto>> GetPlansAsync(CancellationToken cancellationToken = default);

    Task<CloudMembershipStatusDto> GetMembershipStatusAsync(string accessToken, CancellationToken cancellationToken = default);

    Task<CloudMembershipRedeemDto> RedeemAsync(string accessToken, string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the same profile DTO type as ICloudAuthClient.UpdateProfileAsync.
    /// </summary>
    Task<CloudUserProfileDto> GetCurrentUserAsync(string accessToken, CancellationToken cancellationToken = default);
}
