/*
 * Exposes HTTP endpoints that list membership plans and redeem a license code through a cloud
 * membership client. Redeeming needs a signed-in session: the access token is read from the auth
 * cache, and on success the cache is rewritten with the returned membership and a new validation
 * time. Failures come back as JSON bodies with a code and a message.
 */
using Dalnono.Host.Cloud;
using Microsoft.AspNetCore.Mvc;

namespace Dalnono.Host.Controllers;

using Dalnono.Host.Cloud.Abstractions;

[ApiController]
[Route("api/membership")]
public sealed class MembershipController(
    IAuthCacheService authCacheService,
    IMembershipClient membershipClient) : ControllerBase
{
    [HttpGet("plans")]
    public async Task<IActionResult> Plans(CancellationToken cancellationToken)
    {
        try
        {
            var plans = await membershipClient.GetPlansAsync(cancellationToken);
            return Ok(plans);
        }
        catch (CloudApiException exception)
        {
            // A cloud error keeps its own code and message but is still reported as 502, the same
            // status as the general failure below.
            return StatusCode(StatusCodes.Status502BadGateway, new { Code = exception.Code, Message = exception.Message });
        }
        catch (Exception exception)
        {
            return StatusCode(StatusCodes.Status502BadGateway, new
            {
                Code = "membership_plans_unavailable",
                Message = $"Membership plans are unavailable: {exception.Message}"
            });
        }
    }

    [HttpPost("redeem")]
    public async Task<IActionResult> Redeem([FromBody] MembershipRedeemApiRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Code))
        {
            return BadRequest(new { Code = "invalid_redeem_request", Message = "License code is required." });
        }

        var cache = await authCacheService.GetAsync(cancellationToken);
        // With no cached access token there is nothing to send to the cloud, so the request stops
        // with 401 before any redeem call.
        if (cache is null || string.IsNullOrWhiteSpace(cache.AccessToken))
        {
            return Unauthorized(new { Code = "unauthorized", Message = "Please sign in before redeeming a license code." });
        }

        try
        {
            var result = await membershipClient.RedeemAsync(cache.AccessToken, request.Code.Trim(), cancellationToken);
            // The with-expression builds a new cache record in which only Membership and
            // LastValidatedAtUtc change. It is saved only after the redeem call succeeds.
            var updatedCache = cache with
            {
                Membership = result.Membership,
                LastValidatedAtUtc = DateTimeOffset.UtcNow
            };
            await authCacheService.SaveAsync(updatedCache, cancellationToken);
            return Ok(new MembershipRedeemApiResponse(result.Message, result.Membership));
        }
        catch (CloudApiException exception)
        {
            // Here a cloud error is returned as 400, unlike the 502 that Plans uses for the same
            // exception type.
            return BadRequest(new { Code = exception.Code, Message = exception.Message });
        }
        catch (Exception exception)
        {
            return StatusCode(StatusCodes.Status502BadGateway, new
            {
                Code = "membership_redeem_unavailable",
                Message = $"Membership redeem is unavailable: {exception.Message}"
            });
        }
    }
}

public sealed record MembershipRedeemApiRequest(string Code);

public sealed record MembershipRedeemApiResponse(string Message, Cloud.Contracts.CloudMembershipStatusDto Membership);
