/*
 * Authorization filter for controllers or actions that lets a request through only when the device
 * entitlement service accepts the current device. The service is resolved from request services on
 * each call. If none is registered, the request is stopped with a 500 and a fixed error code. If
 * validation fails, it is stopped with a 403 carrying the service's error code, message, device
 * limit, bound count and fingerprint.
 */
using Dalnono.Host.Cloud.Abstractions;
using Dalnono.Host.Cloud.Contracts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Dalnono.Host.Filters;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
public sealed class RequireCurrentDeviceBoundAttribute : Attribute, IAsyncAuthorizationFilter
{
    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var deviceEntitlementService = context.HttpContext.RequestServices.GetService<IDeviceEntitlementService>();
        if (deviceEntitlementService is null)
        {
            context.Result = new ObjectResult(new
            {
                code = "device_binding_check_failed",
                message = "Device entitlement service is not available."
            })
            {
                StatusCode = StatusCodes.Status500InternalServerError
            };
            return;
        }

        // Passing RequestAborted lets the check be cancelled when the client disconnects.
        DeviceEntitlementResult result = await deviceEntitlementService.ValidateCurrentDeviceAsync(
            context.HttpContext,
            context.HttpContext.RequestAborted);

        // Leaving context.Result unset lets the request continue down the pipeline.
        if (result.Allowed)
        {
            return;
        }

        context.Result = new ObjectResult(new
        {
            code = result.ErrorCode,
            message = result.Message,
            maxDeviceCount = result.MaxDeviceCount,
            boundDeviceCount = result.BoundDeviceCount,
            deviceFingerprint = result.DeviceFingerprint
        })
        {
            StatusCode = StatusCodes.Status403Forbidden
        };
    }
}
