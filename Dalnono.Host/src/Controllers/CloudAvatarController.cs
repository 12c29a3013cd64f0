/*
 * Lets a signed-in user get avatar upload and read URLs from the cloud service, or upload avatar
 * images through this host. Both endpoints first require a cached access token and then pass it to
 * the cloud auth client to get the signed URL sets. The upload endpoint also decodes each base64
 * image and PUTs it to the upload URL for its size. Cloud API errors become 502 with the cloud's
 * own code and message; any other exception becomes 502 with a generic code.
 */
using System.Net.Http.Headers;
using Dalnono.Host.Cloud;
using Dalnono.Host.Cloud.Abstractions;
using Dalnono.Host.Cloud.Contracts;
using Microsoft.AspNetCore.Mvc;

namespace Dalnono.Host.Controllers;

[ApiController]
[Route("api/cloud/avatar")]
public sealed class CloudAvatarController(
    IAuthCacheService authCacheService,
    ICloudAuthClient cloudAuthClient,
    IHttpClientFactory httpClientFactory) : ControllerBase
{
    [HttpPost("upload-urls")]
    public async Task<IActionResult> GetUploadUrls(CancellationToken cancellationToken)
    {
        // A missing record or a blank token both count as signed out, so the cloud is never called
        // without a token.
        AuthCacheRecord? cached = await authCacheService.GetAsync(cancellationToken);
        if (cached is null || string.IsNullOrWhiteSpace(cached.AccessToken))
        {
            return Unauthorized(new { code = "unauthorized", message = "Please sign in before uploading an avatar." });
        }

        try
        {
            CloudAvatarUploadUrlsDto urls = await cloudAuthClient.GetAvatarUploadUrlsAsync(cached.AccessToken, cancellationToken);
            return Ok(new { uploadUrls = urls.UploadUrls, readUrls = urls.ReadUrls });
        }
        catch (CloudApiException ex)
        {
            return StatusCode(StatusCodes.Status502BadGateway, new { code = ex.Code, message = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status502BadGateway, new { code = "cloud_avatar_unavailable", message = $"Cloud avatar upload is unavailable: {ex.Message}" });
        }
    }

    /// <summary>
    /// Accepts base64 WebP renditions keyed by size, asks the cloud for signed upload URLs,
    /// then performs the PUT server-side.
    /// </summary>
    [HttpPost("upload")]
    public async Task<IActionResult> Upload([FromBody] CloudAvatarUploadRequest request, CancellationToken cancellationToken)
    {
        // The null-conditional access makes a null body give a 400 here rather than an exception.
        IReadOnlyDictionary<string, string>? images = request?.ImagesBase64;
        if (images is null || images.Count == 0)
        {
            return BadRequest(new { code = "avatar_empty_payload", message = "No avatar images were provided." });
        }

        // The payload is checked before the token, so an empty request gets 400 even when the user
        // is signed out.
        AuthCacheRecord? cached = await authCacheService.GetAsync(cancellationToken);
        if (cached is null || string.IsNullOrWhiteSpace(cached.AccessToken))
        {
            return Unauthorized(new { code = "unauthorized", message = "Please sign in before uploading an avatar." });
        }

        try
        {
            CloudAvatarUploadUrlsDto urls = await cloudAuthClient.GetAvatarUploadUrlsAsync(cached.AccessToken, cancellationToken);
            HttpClient http = httpClientFactory.CreateClient();
            // Each image key must also be a key in UploadUrls, so images for "64" and "256" need
            // both URLs. The loop stops at the first failure, and sizes already PUT stay uploaded.
            foreach ((string size, string base64Payload) in images)
            {
                if (!urls.UploadUrls.TryGetValue(size, out string? uploadUrl) || string.IsNullOrWhiteSpace(uploadUrl))
                {
                    return BadRequest(new { code = "avatar_upload_url_missing", message = $"Missing upload URL for avatar size {size}." });
                }

                byte[] bytes;
                try
                {
                    bytes = Convert.FromBase64String(base64Payload);
                }
                catch (FormatException)
                {
                    return BadRequest(new { code = "avatar_invalid_base64", message = $"Avatar image {size} is not valid base64." });
                }

                using var content = new ByteArrayContent(bytes);
                content.Headers.ContentType = new MediaTypeHeaderValue("image/webp");
                using HttpResponseMessage response = await http.PutAsync(uploadUrl, content, cancellationToken);
                // Any non-2xx reply stops the upload; a 403, for example, ends the message with
                // "403.".
                if (!response.IsSuccessStatusCode)
                {
                    return StatusCode(StatusCodes.Status502BadGateway, new { code = "avatar_oss_upload_failed", message = $"Avatar upload failed for size {size}: {(int)response.StatusCode}." });
                }
            }

            // Only the read URLs go back to the caller; the signed upload URLs stay on the server.
            return Ok(new { readUrls = urls.ReadUrls });
        }
        catch (CloudApiException ex)
        {
            return StatusCode(StatusCodes.Status502BadGateway, new { code = ex.Code, message = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status502BadGateway, new { code = "cloud_avatar_unavailable", message = $"Cloud avatar upload is unavailable: {ex.Message}" });
        }
    }
}

/// <summary>
/// Maps each size key to its base64 image payload, which the upload endpoint labels as WebP.
/// </summary>
public sealed record CloudAvatarUploadRequest(IReadOnlyDictionary<string, string> ImagesBase64);
