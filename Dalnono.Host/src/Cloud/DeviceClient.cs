/*
 * Calls the cloud device-binding endpoints, sending the caller's access token on each call. Get,
 * unbind and replace go through the base class's GetAsync and PostAsync helpers. BindAsync builds
 * and reads its own request because the server returns a binding record, and the method turns that
 * record into the same current-status shape the other calls return.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Dalnono.Host.Cloud.Abstractions;
using Dalnono.Host.Cloud.Contracts;

namespace Dalnono.Host.Cloud;

public sealed class DeviceClient : CloudApiClientBase, IDeviceClient
{
    public DeviceClient(HttpClient httpClient) : base(httpClient)
    {
    }

    public Task<CloudCurrentDeviceBindingStatusDto> GetCurrentAsync(
        string accessToken,
        string deviceFingerprint,
        string deviceName,
        CancellationToken cancellationToken = default)
    {
        // Both query values are escaped, and a null device name is sent as an empty parameter.
        var url =
            $"/api/devices/current?deviceFingerprint={Uri.EscapeDataString(deviceFingerprint)}&deviceName={Uri.EscapeDataString(deviceName ?? string.Empty)}";
        return GetAsync<CloudCurrentDeviceBindingStatusDto>(url, accessToken, cancellationToken);
    }

    public async Task<CloudCurrentDeviceBindingStatusDto> BindAsync(
        string accessToken,
        CloudBindDeviceRequest request,
        CancellationToken cancellationToken = default)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, "/api/devices/bind");
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        message.Content = new StringContent(JsonSerializer.Serialize(request, JsonOptions), Encoding.UTF8, "application/json");

        using var response = await HttpClient.SendAsync(message, cancellationToken);
        // The body is read before the status check so that a failed response's envelope can supply
        // the error code and message.
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var envelope = await JsonSerializer.DeserializeAsync<CloudApiResult<CloudDeviceBindingDto>>(stream, JsonOptions, cancellationToken);

        // Any of these three conditions fails the call. The code falls back to the HTTP status, so
        // a 403 without an envelope gives "http_403", and a 200 whose body deserializes to null
        // gives "http_200".
        if (!response.IsSuccessStatusCode || envelope is null || !envelope.Success)
        {
            throw new CloudApiException(envelope?.Code ?? $"http_{(int)response.StatusCode}", envelope?.Message ?? $"Cloud request failed with {(int)response.StatusCode}.");
        }

        // A successful envelope without data is still treated as an error.
        var data = envelope.Data ?? throw new CloudApiException("cloud_empty_payload", "The cloud API returned an empty payload.");
        // Fingerprint and name come from the request, while the bound name and timestamps come
        // from the server. The status and both flags are fixed, since reaching this point means
        // the bind succeeded for the current account.
        return new CloudCurrentDeviceBindingStatusDto(
            DeviceFingerprint: request.DeviceFingerprint,
            DeviceName: request.DeviceName,
            DeviceStatus: "bound_current",
            IsBoundToCurrentAccount: 1,
            IsCurrentDeviceBound: 1,
            BoundDeviceName: data.DeviceName,
            BoundAtUtc: data.BoundAtUtc,
            LastSeenAtUtc: data.LastSeenAtUtc);
    }

    public Task<CloudCurrentDeviceBindingStatusDto> UnbindAsync(
        string accessToken,
        CloudUnbindDeviceRequest request,
        CancellationToken cancellationToken = default) =>
        PostAsync<CloudCurrentDeviceBindingStatusDto>("/api/devices/unbind", request, accessToken, cancellationToken);

    /// <summary>
    /// Uses the bind request type, but unlike BindAsync it expects the status DTO directly from the
    /// shared helper.
    /// </summary>
    public Task<CloudCurrentDeviceBindingStatusDto> ReplaceAsync(
        string accessToken,
        CloudBindDeviceRequest request,
        CancellationToken cancellationToken = default) =>
        PostAsync<CloudCurrentDeviceBindingStatusDto>("/api/devices/replace", request, accessToken, cancellationToken);
}
