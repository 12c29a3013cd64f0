/*
 * Returns billing settings to anonymous GET callers: support-contact fields and the plan list from
 * bound options, with a root-relative QR image path turned into an absolute URL built from the
 * current request's scheme and host.
 */
using Dalnono.Host.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Dalnono.Host.Controllers;

[ApiController]
[Route("api/app-config")]
public sealed class AppConfigController : ControllerBase
{
    private readonly BillingOptions _options;

    public AppConfigController(IOptions<BillingOptions> options)
    {
        _options = options.Value;
    }

    [HttpGet("billing")]
    [AllowAnonymous]
    public IActionResult Billing()
    {
        var support = _options.Support;
        var qrImageUrl = support.QrImageUrl;
        if (!string.IsNullOrWhiteSpace(qrImageUrl) && qrImageUrl.StartsWith('/'))
            qrImageUrl = $"{Request.Scheme}://{Request.Host}{qrImageUrl}";

        return Ok(new
        {
            support = new
            {
                weChatId = support.WeChatId,
                qrImageUrl,
                workingHours = support.WorkingHours,
                workflowSteps = support.WorkflowSteps,
                qrHint = support.QrHint,
                enabled = support.Enabled
            },
            plans = _options.Plans
        });
    }
}
