/*
 * HTTP endpoints that list, read, create, update, validate and delete saved exchange credentials,
 * backed by ProtectedExchangeCredentialStore. Create, Update and the stateless Validate share one
 * path: the API request becomes a store request, a credential is built from it and checked by
 * ExchangeCredentialValidationService, and the outcome is written back to the store. Only when
 * validation succeeds do Create and Update save the request, with the capabilities the check
 * discovered attached. ValidateExisting re-checks a stored credential the same way, and every
 * failure reply uses one JSON shape with Error, ReasonCode, Stage and Message.
 */
using Dalnono.Host.Filters;
using Dalnono.Host.LiveTrading;
using Dalnono.LiveTrading.Abstractions;
using Microsoft.AspNetCore.Mvc;

namespace Dalnono.Host.Controllers;

/// <summary>
/// Both route prefixes map to the same actions, so each endpoint is reachable under either path.
/// </summary>
[ApiController]
[Route("api/live/credentials")]
[Route("api/exchange-credentials")]
public sealed class LiveCredentialsController : ControllerBase
{
    /// <summary>
    /// Every action reads summaries or credentials through this store, and each validation outcome
    /// is recorded back into it.
    /// </summary>
    private readonly ProtectedExchangeCredentialStore _credentialStore;
    private readonly ExchangeCredentialValidationService _credentialValidationService;
    private readonly ILogger<LiveCredentialsController> _logger;

    public LiveCredentialsController(
        ProtectedExchangeCredentialStore credentialStore,
        ExchangeCredentialValidationService credentialValidationService,
        ILogger<LiveCredentialsController> logger)
    {
        _credentialStore = credentialStore;
        _credentialValidationService = credentialValidationService;
        _logger = logger;
    }

    /// <summary>
    /// The two read-only actions lack the RequireCurrentDeviceBound filter that every other action
    /// in this controller carries.
    /// </summary>
    [HttpGet]
    public IActionResult GetAll()
    {
        return Ok(_credentialStore.GetAllSummaries());
    }

    [HttpGet("{credentialId}")]
    public IActionResult Get(string credentialId)
    {
        var credential = _credentialStore.GetSummary(credentialId);
        return credential is null ? NotFound() : Ok(credential);
    }

    [HttpPost]
    [RequireCurrentDeviceBound]
    public async Task<IActionResult> Create(
        [FromBody] UpsertLiveCredentialApiRequest request,
        CancellationToken cancellationToken)
    {
        // Create passes false and no id to ToStoreRequest. Update passes true and the route id.
        var storeRequest = request.ToStoreRequest(false, null);
        var (error, discoveredCaps) = await ValidateAndCaptureAsync(storeRequest, cancellationToken);
        if (error is not null)
        {
            return error;
        }
        // Capabilities come from the validation just run, so a credential is saved only after it
        // passed and only with what that check found.
        storeRequest = storeRequest with { Capabilities = discoveredCaps };
        var credential = await _credentialStore.UpsertAsync(storeRequest, cancellationToken);
        return Ok(credential);
    }

    [HttpPut("{credentialId}")]
    [RequireCurrentDeviceBound]
    public async Task<IActionResult> Update(
        string credentialId,
        [FromBody] UpsertLiveCredentialApiRequest request,
        CancellationToken cancellationToken)
    {
        // This existence check comes first so a PUT to an unknown id returns 404 instead of
        // creating a new credential through UpsertAsync.
        if (_credentialStore.GetSummary(credentialId) is null)
        {
            return NotFound();
        }

        var storeRequest = request.ToStoreRequest(true, credentialId);
        var (error, discoveredCaps) = await ValidateAndCaptureAsync(storeRequest, cancellationToken);
        if (error is not null)
        {
            return error;
        }
        storeRequest = storeRequest with { Capabilities = discoveredCaps };
        var credential = await _credentialStore.UpsertAsync(storeRequest, cancellationToken);
        return Ok(credential);
    }

    [HttpPost("validate")]
    [RequireCurrentDeviceBound]
    public async Task<IActionResult> Validate(
        [FromBody] UpsertLiveCredentialApiRequest request,
        CancellationToken cancellationToken)
    {
        // The nullable PreserveExistingSecrets is read as false when the client omits it.
        var storeRequest = request.ToStoreRequest(
            request.PreserveExistingSecrets.GetValueOrDefault(),
            null);
        var (error, discoveredCaps) = await ValidateAndCaptureAsync(storeRequest, cancellationToken);
        // Nothing is saved here, yet the helper has still recorded the validation outcome under
        // the built credential's id.
        return error ?? Ok(new { Status = "credential-valid", DiscoveredCapabilities = discoveredCaps });
    }

    [HttpPost("{credentialId}/validate")]
    [RequireCurrentDeviceBound]
    public async Task<IActionResult> ValidateExisting(
        string credentialId,
        CancellationToken cancellationToken)
    {
        var summary = _credentialStore.GetSummary(credentialId);
        if (summary is null)
        {
            return NotFound();
        }

        // A summary can exist while no usable credential is returned; that case answers 400
        // credential_disabled instead of 404.
        var credential = _credentialStore.GetCredential(credentialId, summary.Exchange);
        if (credential is null)
        {
            return BadRequest(new
            {
                Error = "credential_disabled",
                Message = "Credential is disabled or unavailable."
            });
        }

        var validation = await _credentialValidationService.ValidateAsync(
            summary.Exchange,
            credential,
            cancellationToken);
        // The outcome is stored before the reply whether it passed or failed, so the summary
        // reflects the latest check.
        await _credentialStore.UpdateValidationAsync(credentialId, validation, cancellationToken);
        return validation.IsValid
            ? Ok(new { Status = validation.Message })
            : BadRequest(new
            {
                Error = validation.Code ?? "credential_validation_failed",
                ReasonCode = validation.ReasonCode ?? "unknown",
                Stage = validation.Stage ?? "unknown",
                Message = validation.Message
            });
    }

    [HttpDelete("{credentialId}")]
    [RequireCurrentDeviceBound]
    public async Task<IActionResult> Delete(
        string credentialId,
        CancellationToken cancellationToken)
    {
        // DeleteAsync reports whether anything was removed; false becomes 404.
        var removed = await _credentialStore.DeleteAsync(credentialId, cancellationToken);
        return removed
            ? Ok(new { Status = "credential-deleted", CredentialId = credentialId })
            : NotFound();
    }

    /// <summary>
    /// Returns a null Error with the discovered capabilities on success. On failure it returns a
    /// 400 result, still paired with any capabilities the service reported. Callers check Error
    /// first and return it unchanged.
    /// </summary>
    private async Task<(IActionResult? Error, CredentialCapabilities? Capabilities)> ValidateAndCaptureAsync(
        UpsertExchangeCredentialRequest storeRequest,
        CancellationToken cancellationToken)
    {
        try
        {
            var credential = _credentialStore.BuildCredentialForValidation(storeRequest);
            var validation = await _credentialValidationService.ValidateAsync(
                storeRequest.Exchange,
                credential,
                cancellationToken);
            // This write happens before IsValid is examined, so failed attempts are recorded too.
            await _credentialStore.UpdateValidationAsync(credential.CredentialId, validation, cancellationToken);
            return validation.IsValid
                ? (null, validation.DiscoveredCapabilities)
                : (BadRequest(new
                {
                    Error = validation.Code ?? "credential_validation_failed",
                    ReasonCode = validation.ReasonCode ?? "unknown",
                    Stage = validation.Stage ?? "unknown",
                    Message = validation.Message
                }), validation.DiscoveredCapabilities);
        }
        catch (Exception exception)
        {
            // Unexpected exceptions, from building, validating or recording, are classified into a
            // reason code and stage for the log and the reply.
            var classification = CredentialValidationErrorClassifier.ClassifyException(exception);
            _logger.LogError(
                exception,
                "Credential validation failed unexpectedly. Exchange={Exchange} ReasonCode={ReasonCode} Stage={Stage} ExceptionType={ExceptionType}.",
                storeRequest.Exchange,
                classification.ReasonCode,
                classification.Stage,
                exception.GetType().Name);
            // The client gets a fixed message instead of exception details, and capabilities are
            // null because validation never finished.
            return (BadRequest(new
            {
                Error = "credential_validation_failed",
                ReasonCode = classification.ReasonCode,
                Stage = classification.Stage,
                Message = "Credential validation failed due to an internal error. Please try again."
            }), null);
        }
    }
}
