/*
 * Exposes HTTP endpoints that list and flatten open exchange positions, using the first stored
 * credential found for OKX or Binance. For OKX, each request resolves the credential, builds a
 * short-lived HttpClient and sends signed calls. Close-all queries swap positions, closes each
 * non-zero one in turn, then queries again to count what remains. The Binance endpoint only
 * resolves the credential and hands the work to BinanceFlattenService.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dalnono.Host.LiveTrading;
using Dalnono.LiveTrading.Configuration;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Dalnono.Host.Controllers;

[ApiController]
[Route("api/live/okx-flatten")]
public sealed class OkxFlattenController : ControllerBase
{
    /// <summary>
    /// Shared by both exchanges; each resolver takes the first summary whose Exchange matches
    /// case-insensitively, so only one credential per exchange is ever used.
    /// </summary>
    private readonly ProtectedExchangeCredentialStore _credentialStore;
    private readonly IOptions<LiveTradingExecutionOptions> _executionOptions;

    public OkxFlattenController(ProtectedExchangeCredentialStore credentialStore, IOptions<LiveTradingExecutionOptions> executionOptions)
    {
        _credentialStore = credentialStore;
        _executionOptions = executionOptions;
    }

    [HttpGet("positions")]
    public async Task<IActionResult> ListPositions(CancellationToken ct)
    {
        if (!TryResolveOkx(out var cred)) return BadRequest(new { error = "No OKX credential found." });
        using var http = CreateOkxClient();
        // The OKX body is passed through unparsed, so an OKX error payload still reaches the
        // caller as content with a success status.
        var body = await SignedGetAsync(http, cred, "/api/v5/account/positions?instType=SWAP", ct);
        return Content(body, "application/json");
    }

    [HttpPost("close-all")]
    public async Task<IActionResult> CloseAllPositions(CancellationToken ct)
    {
        if (!TryResolveOkx(out var cred)) return BadRequest(new { error = "No OKX credential found." });

        using var http = CreateOkxClient();
        var posBody = await SignedGetAsync(http, cred, "/api/v5/account/positions?instType=SWAP", ct);
        using var doc = JsonDocument.Parse(posBody);
        var code = doc.RootElement.GetProperty("code").GetString();
        // OKX reports success as the string "0" in "code"; any other value aborts before anything
        // is closed.
        if (code != "0") return BadRequest(new { error = "Failed to query positions", code, msg = doc.RootElement.GetProperty("msg").GetString() });

        // The quantity is compared as a string, so only an exact "0" is filtered out.
        var positions = doc.RootElement.GetProperty("data").EnumerateArray()
            .Where(p => p.GetProperty("pos").GetString() != "0")
            .ToList();

        if (positions.Count == 0) return Ok(new { closed = 0, message = "No open positions found." });

        var results = new List<object>();
        foreach (var p in positions)
        {
            var instId = p.GetProperty("instId").GetString()!;
            var posSide = p.GetProperty("posSide").GetString()!;
            // If a position carries no "mgnMode", the close request falls back to "cross".
            var mgnMode = p.TryGetProperty("mgnMode", out var mm) ? mm.GetString()! : "cross";
            var posQty = p.GetProperty("pos").GetString()!;

            // The currency is picked by substring, e.g. "BTC-USDT-SWAP" gives "USDT" and
            // "BTC-USD-SWAP" gives "USD". The serialized string is both signed and sent, so it
            // must not be re-serialized between those steps.
            var closeBody = JsonSerializer.Serialize(new
            {
                instId,
                mgnMode,
                posSide,
                ccy = instId.Contains("USDT") ? "USDT" : "USD",
                autoCxl = true
            });

            // Closes run one at a time. A failed close is only recorded in the results and does
            // not stop the loop.
            var closeResult = await SignedPostAsync(http, cred, "/api/v5/trade/close-position", closeBody, ct);

            using var closeDoc = JsonDocument.Parse(closeResult);
            var resultCode = closeDoc.RootElement.GetProperty("code").GetString();
            var resultMsg = closeDoc.RootElement.GetProperty("msg").GetString();

            // The "closed" count is built from these entries, so it counts attempts, not confirmed
            // closes; the per-position code shows which ones succeeded.
            results.Add(new { instId, posSide, posQty, code = resultCode, msg = resultMsg });

            // Throttle between positions
            await Task.Delay(300, ct);
        }

        // Brief settle before final check
        await Task.Delay(1000, ct);

        // This re-query does not check "code", so an error response without "data" makes
        // GetProperty throw.
        var afterBody = await SignedGetAsync(http, cred, "/api/v5/account/positions?instType=SWAP", ct);
        using var afterDoc = JsonDocument.Parse(afterBody);
        var remaining = afterDoc.RootElement.GetProperty("data").EnumerateArray()
            .Count(p => p.GetProperty("pos").GetString() != "0");

        return Ok(new { closed = results.Count, results, remainingPositions = remaining });
    }

    /// <summary>
    /// Returns false unless key, secret and passphrase are all non-blank, so a signed call is never
    /// attempted with a partial credential.
    /// </summary>
    private bool TryResolveOkx(out OkxCred cred)
    {
        cred = null!;
        var summary = _credentialStore.GetAllSummaries().FirstOrDefault(s =>
            string.Equals(s.Exchange, "okx", StringComparison.OrdinalIgnoreCase));
        if (summary is null) return false;
        var credential = _credentialStore.GetCredential(summary.CredentialId, "okx");
        if (credential is null) return false;
        if (string.IsNullOrWhiteSpace(credential.ApiKey) ||
            string.IsNullOrWhiteSpace(credential.ApiSecret) ||
            string.IsNullOrWhiteSpace(credential.Passphrase)) return false;
        cred = new OkxCred(credential.ApiKey, credential.ApiSecret, credential.Passphrase, credential.UseDemoTrading);
        return true;
    }

    /// <summary>
    /// A new client is created per request and disposed by the caller's using, with the base
    /// address taken from options at call time.
    /// </summary>
    private HttpClient CreateOkxClient()
        => new HttpClient { BaseAddress = new Uri(_executionOptions.Value.Okx.BaseUrl) };

    /// <summary>
    /// The signature covers timestamp, upper-cased method, path with its query string, and body, in
    /// that order. It is an HMAC-SHA256 keyed with the UTF-8 secret and Base64-encoded. For GET the
    /// body part is empty.
    /// </summary>
    private static string OkxSign(string timestamp, string method, string path, string body, string secret)
    {
        var message = timestamp + method.ToUpper() + path + body;
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Convert.ToBase64String(
            hmac.ComputeHash(Encoding.UTF8.GetBytes(message)));
    }

    private async Task<string> SignedGetAsync(HttpClient http, OkxCred cred, string path, CancellationToken ct)
    {
        // The same timestamp string goes into both the signature and the header, so it is computed
        // once and reused.
        var timestamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        var sign = OkxSign(timestamp, "GET", path, "", cred.ApiSecret);
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        req.Headers.Add("OK-ACCESS-KEY", cred.ApiKey);
        req.Headers.Add("OK-ACCESS-SIGN", sign);
        req.Headers.Add("OK-ACCESS-TIMESTAMP", timestamp);
        req.Headers.Add("OK-ACCESS-PASSPHRASE", cred.Passphrase);
        // Demo credentials add the simulated-trading header on every signed call.
        if (cred.UseDemoTrading) req.Headers.Add("x-simulated-trading", "1");
        // The HTTP status is not checked; the body is returned for any status, and callers parse
        // it as JSON.
        var res = await http.SendAsync(req, ct);
        return await res.Content.ReadAsStringAsync(ct);
    }

    private async Task<string> SignedPostAsync(HttpClient http, OkxCred cred, string path, string body, CancellationToken ct)
    {
        var timestamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        // The signed path must be exactly the request path relative to the base address, or the
        // signature will not match.
        var sign = OkxSign(timestamp, "POST", path, body, cred.ApiSecret);
        using var req = new HttpRequestMessage(HttpMethod.Post, path);
        req.Headers.Add("OK-ACCESS-KEY", cred.ApiKey);
        req.Headers.Add("OK-ACCESS-SIGN", sign);
        req.Headers.Add("OK-ACCESS-TIMESTAMP", timestamp);
        req.Headers.Add("OK-ACCESS-PASSPHRASE", cred.Passphrase);
        if (cred.UseDemoTrading) req.Headers.Add("x-simulated-trading", "1");
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        var res = await http.SendAsync(req, ct);
        return await res.Content.ReadAsStringAsync(ct);
    }

    private record OkxCred(string ApiKey, string ApiSecret, string Passphrase, bool UseDemoTrading);

    [HttpPost("bn")]
    public async Task<IActionResult> CloseBinanceAll()
    {
        // Unlike OKX, a Binance credential needs only a key and a secret.
        if (!TryResolveBinance(out string apiKey, out string apiSecret, out var env, out var marketType))
            return BadRequest(new { error = "No Binance credential." });

        try
        {
            // All flatten logic and the Binance endpoint options come from the service; this
            // action only maps the outcome.
            var result = await BinanceFlattenService.ExecuteAsync(apiKey, apiSecret, env, marketType, _executionOptions.Value.Binance);
            return Ok(result);
        }
        catch (Exception ex)
        {
            // Any exception is returned as a 400 with its message and, if present, the inner
            // exception's message.
            return BadRequest(new { error = ex.Message, details = ex.InnerException?.Message });
        }
    }

    private bool TryResolveBinance(out string apiKey, out string apiSecret, out Dalnono.LiveTrading.Abstractions.ExchangeEnvironment environment, out Dalnono.LiveTrading.Abstractions.ExchangeMarketType marketType)
    {
        // Defaults are assigned because out parameters must be set even on the false paths;
        // callers read them only when true is returned.
        apiKey = apiSecret = "";
        environment = Dalnono.LiveTrading.Abstractions.ExchangeEnvironment.Demo;
        marketType = Dalnono.LiveTrading.Abstractions.ExchangeMarketType.UsdmFutures;

        var summary = _credentialStore.GetAllSummaries().FirstOrDefault(x => string.Equals(x.Exchange, "binance", StringComparison.OrdinalIgnoreCase));
        if (summary is null) return false;
        var cred = _credentialStore.GetCredential(summary.CredentialId, "binance");
        if (cred is null) return false;
        apiKey = cred.ApiKey;
        apiSecret = cred.ApiSecret;
        environment = cred.Environment;
        marketType = cred.MarketType;
        // Environment and market type are copied before this check, so they are set even when the
        // method returns false.
        return !string.IsNullOrWhiteSpace(apiKey) && !string.IsNullOrWhiteSpace(apiSecret);
    }
}
