/*
 * Wraps the cloud membership and user HTTP endpoints behind IMembershipClient. The plan, status
 * and profile lookups go through the base class GetAsync helper. Redeeming a code builds its own
 * POST request with a bearer token and a JSON body. It then unwraps the CloudApiResult envelope
 * itself and turns any failure into a CloudApiException.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Dalnono.Host.Cloud.Abstractions;
using Dalnono.Host.Cloud.Contracts;

namespace Dalnono.Host.Cloud;

public sealed class MembershipClient : CloudApiClientBase, IMembershipClient
{
    public MembershipClient(HttpClient httpClient)
        : base(httpClient)
    {
    }

    /// <summary>
    /// Passes null instead of an access token, since plans are requested without a caller token.
    /// </summary>
    public Task<IReadOnlyList<CloudMembershipPlanDto>> GetPlansAsync(CancellationToken cancellationToken = default) =>
        GetAsync<IReadOnlyList<CloudMembershipPlanDto>>("/api/membership/plans", null, cancellationToken);

    public Task<CloudMembershipStatusDto> GetMembershipStatusAsync(
        string accessToken,
        CancellationToken cancellationToken = default) =>
        GetAsync<CloudMembershipStatusDto>("/api/membership/me", accessToken, cancellationToken);

    public async Task<CloudMembershipRedeemDto> RedeemAsync(
        string accessToken,
        string code,
        CancellationToken cancellationToken = default)
    {
        // Built by hand because this call is a POST with a body, which the GetAsync helper does
        // not cover.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/membership/redeem");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // The anonymous object serializes to a one-property JSON object holding the code, named
        // according to JsonOptions.
        request.Content = new StringContent(
            JsonSerializer.Serialize(new
            {
                code
            }, JsonOptions),
            Encoding.UTF8,
            "application/json");

        using var response = await HttpClient.SendAsync(request, cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var payload = await JsonSerializer.DeserializeAsync<CloudApiResult<CloudMembershipStatusDto>>(
            stream,
            JsonOptions,
            cancellationToken);

        // The server's own code and message win; otherwise, for example, a 404 yields code
        // "http_404".
        if (!response.IsSuccessStatusCode || payload is null || !payload.Success)
        {
            throw new CloudApiException(
                payload?.Code ?? $"http_{(int)response.StatusCode}",
                payload?.Message ?? $"Cloud request failed with {(int)response.StatusCode}.");
        }

        // A successful envelope with null Data still counts as a failure.
        var status = payload.Data ?? throw new CloudApiException("cloud_empty_payload", "The cloud API returned an empty payload.");
        return new CloudMembershipRedeemDto(status, payload.Message);
    }

    public Task<CloudUserProfileDto> GetCurrentUserAsync(
        string accessToken,
        CancellationToken cancellationToken = default) =>
        GetAsync<CloudUserProfileDto>("/api/users/me", accessToken, cancellationToken);
}
