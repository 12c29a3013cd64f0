// Stand-in for how Binance reads a REST request: parameters from the query string and the form body,
// the X-MBX-APIKEY header, and the HMAC-SHA256 signature over query + body within recvWindow.
using System.Globalization;
using Microsoft.AspNetCore.WebUtilities;

namespace ExchangeStandIn;

/// <summary>One Binance REST request with its parameters and API key.</summary>
internal sealed class BinanceRequest
{
    private string _query = "", _body = "";
    private readonly Dictionary<string, string> _params = new();

    public string ApiKey { get; private set; } = "";

    public string? this[string name] => _params.TryGetValue(name, out var v) && v.Length > 0 ? v : null;

    public static async Task<BinanceRequest> ReadAsync(HttpContext c)
    {
        var r = new BinanceRequest
        {
            ApiKey = c.Request.Headers["X-MBX-APIKEY"].ToString(),
            _query = c.Request.QueryString.HasValue ? c.Request.QueryString.Value![1..] : "",
            _body = await new StreamReader(c.Request.Body).ReadToEndAsync(),
        };
        foreach (var part in new[] { r._query, r._body })
            foreach (var (k, v) in QueryHelpers.ParseQuery(part))
                r._params[k] = v.ToString();
        return r;
    }

    /// <summary>
    /// Null when the request may go on. API-key routes need only the header; signed routes also need
    /// timestamp (within recvWindow, default 5000 ms) and signature = hex HMAC-SHA256(secret, query + body)
    /// computed over the text before "signature=".
    /// </summary>
    public IResult? Verify(bool signed)
    {
        if (ApiKey.Length == 0) return Error(401, -2014, "API-key format invalid.");
        if (!signed) return null;
        if (!long.TryParse(this["timestamp"], out var ts))
            return Error(400, -1102, "Mandatory parameter 'timestamp' was not sent, was empty/null, or malformed.");
        var signature = this["signature"];
        if (signature is null) return Error(400, -1102, "Mandatory parameter 'signature' was not sent, was empty/null, or malformed.");
        var payload = WithoutSignature(_query) + WithoutSignature(_body);
        if (!KeyRule.Same(KeyRule.Hex(ApiKey, payload), signature.ToLowerInvariant()))
            return Error(400, -1022, "Signature for this request is not valid.");
        var window = long.TryParse(this["recvWindow"], out var w) ? w : 5000;
        if (window > 60000) return Error(400, -1131, "recvWindow must be less than 60000");
        var now = PriceModel.Now;
        if (ts >= now + 1000 || now - ts > window) return Error(400, -1021, "Timestamp for this request is outside of the recvWindow.");
        return null;
    }

    public decimal? Decimal(string name) =>
        decimal.TryParse(this[name], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    public static IResult Error(int status, int code, string msg) => Json.Reply(new { code, msg }, status);

    private static string WithoutSignature(string text) =>
        string.Join('&', text.Split('&', StringSplitOptions.RemoveEmptyEntries).Where(p => !p.StartsWith("signature=", StringComparison.Ordinal)));
}
