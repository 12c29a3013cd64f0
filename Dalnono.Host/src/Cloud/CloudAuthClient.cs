/*
 * Wraps the cloud authentication endpoints in typed async calls over the HttpClient held by
 * CloudApiClientBase. Most methods hand a route and a request to the base PostAsync or PutAsync,
 * and the account-settings calls also pass an access token. Register and password reset build and
 * parse the HTTP exchange themselves, so they can return the envelope's message as well as its
 * data. They turn a failed status, a body that parses to null, or an unsuccessful envelope into a
 * CloudApiException. Logout swallows CloudApiException, so a failed server logout does not stop
 * the caller.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Dalnono.Host.Cloud.Abstractions;
using Dalnono.Host.Cloud.Contracts;

namespace Dalnono.Host.Cloud;

public sealed class CloudAuthClient : CloudApiClientBase, ICloudAuthClient
{
    /// <summary>
    /// The HttpClient is passed to the base class; the HttpClient and JsonOptions members used
    /// below come from that base.
    /// </summary>
    public CloudAuthClient(HttpClient httpClient)
        : base(httpClient)
    {
    }

    public Task<CloudSendRegisterEmailCodeResult> SendRegisterEmailCodeAsync(
        CloudSendRegisterEmailCodeRequest request,
        CancellationToken cancellationToken = default)
    {
        return PostAsync<CloudSendRegisterEmailCodeResult>(
            "/api/auth/register/send-email-code",
            request,
            cancellationToken: cancellationToken);
    }

    public Task<CloudSendPasswordResetCodeResult> SendPasswordResetCodeAsync(
        CloudSendPasswordResetCodeRequest request,
        CancellationToken cancellationToken = default)
    {
        return PostAsync<CloudSendPasswordResetCodeResult>(
            "/api/auth/password/send-reset-code",
            request,
            cancellationToken: cancellationToken);
    }

    public Task<CloudAuthSessionDto> LoginAsync(CloudLoginRequest request, CancellationToken cancellationToken = default)
    {
        return PostAsync<CloudAuthSessionDto>("/api/auth/login", request, cancellationToken: cancellationToken);
    }

    public Task<CloudRefreshSessionResponse> RefreshAsync(CloudRefreshSessionRequest request, CancellationToken cancellationToken = default)
    {
        return PostAsync<CloudRefreshSessionResponse>("/api/auth/refresh", request, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Only CloudApiException and its subclasses are swallowed; other exception types still reach
    /// the caller. The response body is discarded by typing it as object.
    /// </summary>
    public async Task LogoutAsync(CloudLogoutRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            _ = await PostAsync<object>("/api/auth/logout", request, cancellationToken: cancellationToken);
        }
        catch (CloudApiException)
        {
            // Logout is best effort.
        }
    }

    public async Task<CloudRegisterSessionResult> RegisterAsync(
        CloudRegisterRequest request,
        CancellationToken cancellationToken = default)
    {
        // The request is built by hand rather than through PostAsync so that the envelope's
        // Message can be returned with the session. The body is serialized with the base
        // JsonOptions as UTF-8 JSON.
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/auth/register")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(request, JsonOptions),
                Encoding.UTF8,
                "application/json")
        };

        using var response = await HttpClient.SendAsync(httpRequest, cancellationToken);
        // The body is read and parsed before the status is checked, so an error response can still
        // supply its code and message. A body that is not valid JSON makes DeserializeAsync throw
        // JsonException rather than CloudApiException.
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var result = await JsonSerializer.DeserializeAsync<CloudApiResult<CloudAuthSessionDto>>(stream, JsonOptions, cancellationToken);

        // Any one of the four conditions fails the call. Example: a 503 whose body parses to null
        // throws with code "http_503" and message "Cloud request failed with 503.". An envelope
        // that carries its own Code and Message uses those instead.
        if (!response.IsSuccessStatusCode || result == null || !result.Success || result.Data == null)
        {
            throw new CloudApiException(
                result?.Code ?? $"http_{(int)response.StatusCode}",
                result?.Message ?? $"Cloud request failed with {(int)response.StatusCode}.");
        }

        // A null or whitespace envelope message is replaced by a fixed default text.
        return new CloudRegisterSessionResult(
            result.Data,
            string.IsNullOrWhiteSpace(result.Message) ? "Cloud account created and authorization refreshed." : result.Message);
    }

    public async Task<CloudResetPasswordResult> ResetPasswordAsync(
        CloudResetPasswordRequest request,
        CancellationToken cancellationToken = default)
    {
        // This follows the same hand-built flow as RegisterAsync, except that the envelope's data
        // is itself the returned result.
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/auth/password/reset")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(request, JsonOptions),
                Encoding.UTF8,
                "application/json")
        };

        using var response = await HttpClient.SendAsync(httpRequest, cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var result = await JsonSerializer.DeserializeAsync<CloudApiResult<CloudResetPasswordResult>>(stream, JsonOptions, cancellationToken);

        if (!response.IsSuccessStatusCode || result == null || !result.Success || result.Data == null)
        {
            throw new CloudApiException(
                result?.Code ?? $"http_{(int)response.StatusCode}",
                result?.Message ?? $"Cloud request failed with {(int)response.StatusCode}.");
        }

        // The envelope's Message takes precedence over the one inside Data unless it is null or
        // whitespace. Every other Data field passes through unchanged.
        return result.Data with
        {
            Message = string.IsNullOrWhiteSpace(result.Message) ? result.Data.Message : result.Message
        };
    }

    /// <summary>
    /// Unlike the sign-in and registration routes above, this call sends the caller's access token.
    /// </summary>
    public Task<CloudChangePasswordResult> ChangePasswordAsync(
        CloudChangePasswordRequest request,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        return PostAsync<CloudChangePasswordResult>(
            "/api/auth/password/change",
            request,
            accessToken,
            cancellationToken);
    }

    public Task<CloudUserProfileDto> UpdateProfileAsync(
        CloudUpdateProfileRequest request,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        return PutAsync<CloudUserProfileDto>(
            "/api/auth/profile",
            request,
            accessToken,
            cancellationToken);
    }

    public Task<CloudAvatarUploadUrlsDto> GetAvatarUploadUrlsAsync(
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        // The request body is an empty anonymous object; only the access token identifies whose
        // avatar the URLs are for.
        return PostAsync<CloudAvatarUploadUrlsDto>(
            "/api/auth/avatar/upload-urls",
            new { },
            accessToken,
            cancellationToken);
    }
}
