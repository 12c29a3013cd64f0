using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Dalnono.Host.Cloud.Contracts;

namespace Dalnono.Host.Cloud;

/// <summary>
/// Shared request/envelope handling for the cloud clients, so every call parses CloudApiResult the
/// same way the hand-written calls in the clients do.
/// </summary>
public abstract class CloudApiClientBase
{
    /// <summary>
    /// Web defaults: camelCase on the wire and case-insensitive reads, matching the cloud API.
    /// </summary>
    protected static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    protected CloudApiClientBase(HttpClient httpClient)
    {
        HttpClient = httpClient;
    }

    protected HttpClient HttpClient { get; }

    protected Task<T> GetAsync<T>(string path, string? accessToken, CancellationToken cancellationToken = default) =>
        SendAsync<T>(HttpMethod.Get, path, null, accessToken, cancellationToken);

    protected Task<T> PostAsync<T>(string path, object body, string? accessToken = null, CancellationToken cancellationToken = default) =>
        SendAsync<T>(HttpMethod.Post, path, body, accessToken, cancellationToken);

    protected Task<T> PutAsync<T>(string path, object body, string? accessToken = null, CancellationToken cancellationToken = default) =>
        SendAsync<T>(HttpMethod.Put, path, body, accessToken, cancellationToken);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? accessToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        // The token goes on this request only, leaving the shared HttpClient's headers unchanged.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        if (body is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), JsonOptions), Encoding.UTF8, "application/json");
        }

        using var response = await HttpClient.SendAsync(request, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        // The body is parsed before the status check so the server's code and message survive on
        // error replies; a body that is not an envelope counts as a failed call.
        CloudApiResult<T>? envelope = null;
        try
        {
            envelope = string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<CloudApiResult<T>>(text, JsonOptions);
        }
        catch (JsonException)
        {
        }

        if (!response.IsSuccessStatusCode || envelope is null || !envelope.Success)
        {
            throw new CloudApiException(
                string.IsNullOrWhiteSpace(envelope?.Code) ? $"http_{(int)response.StatusCode}" : envelope.Code,
                string.IsNullOrWhiteSpace(envelope?.Message) ? $"Cloud request failed with {(int)response.StatusCode}." : envelope.Message);
        }

        return envelope.Data ?? throw new CloudApiException("cloud_empty_payload", "The cloud API returned an empty payload.");
    }
}
