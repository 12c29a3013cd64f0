/*
 * Serves the live trading safety settings at api/live/settings/safety. GET returns the store's
 * current settings, and PUT passes the request body to the store's UpdateAsync and returns
 * whatever settings that call gives back.
 */
using Dalnono.LiveTrading;
using Microsoft.AspNetCore.Mvc;

namespace Dalnono.Host.Controllers;

[ApiController]
[Route("api/live/settings/safety")]
public sealed class LiveSafetySettingsController : ControllerBase
{
    private readonly LiveTradingSafetySettingsStore _store;

    public LiveSafetySettingsController(LiveTradingSafetySettingsStore store)
    {
        _store = store;
    }

    [HttpGet]
    public IActionResult Get()
    {
        return Ok(_store.Get());
    }

    [HttpPut]
    public async Task<IActionResult> Update(
        [FromBody] UpdateLiveTradingSafetySettingsRequest request,
        CancellationToken cancellationToken)
    {
        var updated = await _store.UpdateAsync(request, cancellationToken);
        return Ok(updated);
    }
}
