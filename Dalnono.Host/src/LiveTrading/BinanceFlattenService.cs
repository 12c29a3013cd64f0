/*
 * Sells every non-USDT Spot balance with a free amount above zero, at market against USDT, and
 * reports the outcome. ExecuteAsync reads a signed account snapshot, then posts one signed market
 * SELL per asset into the matching asset-plus-USDT symbol, then reads the account again to count
 * what is left. Each request is signed by Sign over its exact query text and carries the API key
 * header. One HttpClient serves all calls and is disposed on every exit path.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;

namespace Dalnono.Host.LiveTrading;

/// <summary>
/// Sells all non-USDT balances for Binance Spot. Used by the flatten endpoint.
/// </summary>
public static class BinanceFlattenService
{
    public static async Task<object> ExecuteAsync(
        string apiKey, string apiSecret,
        ExchangeEnvironment environment, ExchangeMarketType marketType,
        BinanceExecutionOptions? options = null)
    {
        // Only Spot is handled, so any other market type throws before a request is sent.
        if (marketType != ExchangeMarketType.Spot)
        {
            throw new NotSupportedException(
                $"Binance flatten currently only supports Spot. Credential market type: {marketType}.");
        }

        var baseUrl = BinanceEndpointResolver.ResolveSpotRestBaseUrl(environment, options);
        var http = new HttpClient { BaseAddress = new Uri(baseUrl) };

        try
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            var query = $"timestamp={timestamp}&recvWindow=5000";
            // The signature covers exactly this query text, so the same parameters must follow in
            // the URL in the same order.
            var signature = Sign(query, apiSecret);

            var request = new HttpRequestMessage(HttpMethod.Get,
                $"/api/v3/account?{query}&signature={signature}");
            request.Headers.Add("X-MBX-APIKEY", apiKey);

            var response = await http.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();
            response.Dispose();
            request.Dispose();

            // The HTTP status is not checked. A body without "balances", such as an error reply,
            // makes GetProperty throw, and the outer catch disposes the client and rethrows.
            var doc = JsonDocument.Parse(json);
            // Free stays the original string, so the order quantity is sent exactly as the account
            // reported it.
            var balances = doc.RootElement.GetProperty("balances")
                .EnumerateArray()
                .Where(b => decimal.TryParse(b.GetProperty("free").GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var free) && free > 0)
                .Where(b => !string.Equals(b.GetProperty("asset").GetString(), "USDT", StringComparison.OrdinalIgnoreCase))
                .Select(b => new
                {
                    Asset = b.GetProperty("asset").GetString()!,
                    Free = b.GetProperty("free").GetString()!
                })
                .ToList();
            doc.Dispose();

            // With nothing to sell, the method returns before placing any orders or doing the
            // recheck.
            if (balances.Count == 0)
            {
                http.Dispose();
                return new { sold = 0, details = "No non-USDT balances." };
            }

            var results = new List<object>();
            foreach (var b in balances)
            {
                // For example, asset "BTC" gives symbol "BTCUSDT" and a quantity equal to its full
                // free amount.
                var symbol = b.Asset + "USDT";
                // Each order gets a fresh timestamp, because earlier sends and delays make the
                // previous one older.
                var orderTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
                var orderQuery = $"symbol={symbol}&side=SELL&type=MARKET&quantity={b.Free}&timestamp={orderTimestamp}&recvWindow=5000";
                try
                {
                    var orderMsg = new HttpRequestMessage(HttpMethod.Post,
                        $"/api/v3/order?{orderQuery}&signature={Sign(orderQuery, apiSecret)}");
                    orderMsg.Headers.Add("X-MBX-APIKEY", apiKey);
                    var orderResp = await http.SendAsync(orderMsg);
                    var body = await orderResp.Content.ReadAsStringAsync();
                    orderResp.Dispose();
                    orderMsg.Dispose();
                    var orderDoc = JsonDocument.Parse(body);
                    results.Add(new
                    {
                        symbol,
                        quantity = b.Free,
                        status = orderDoc.RootElement.TryGetProperty("status", out var s) ? s.GetString() : "?"
                    });
                    orderDoc.Dispose();
                }
                catch (Exception ex)
                {
                    // A failure on one asset is recorded as "err" with its message, and the loop
                    // moves on to the next asset.
                    results.Add(new { symbol, quantity = b.Free, status = "err", error = ex.Message });
                }

                // This pause adds 300 ms per asset, so 4 assets add about 1.2 s.
                await Task.Delay(300);
            }

            var recheckTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            var recheckQuery = $"timestamp={recheckTimestamp}&recvWindow=5000";
            var recheckRequest = new HttpRequestMessage(HttpMethod.Get,
                $"/api/v3/account?{recheckQuery}&signature={Sign(recheckQuery, apiSecret)}");
            recheckRequest.Headers.Add("X-MBX-APIKEY", apiKey);
            var recheckResponse = await http.SendAsync(recheckRequest);
            var recheckJson = await recheckResponse.Content.ReadAsStringAsync();
            recheckResponse.Dispose();
            recheckRequest.Dispose();
            var recheckDoc = JsonDocument.Parse(recheckJson);
            // The recheck uses the same non-USDT, above-zero filter as the first pass.
            var remaining = recheckDoc.RootElement.GetProperty("balances")
                .EnumerateArray()
                .Count(b => decimal.TryParse(b.GetProperty("free").GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var f) && f > 0
                    && !string.Equals(b.GetProperty("asset").GetString(), "USDT", StringComparison.OrdinalIgnoreCase));
            recheckDoc.Dispose();

            http.Dispose();
            // sold counts attempted orders, not filled ones, so 3 assets with one error still give
            // sold = 3.
            return new { sold = results.Count, results, remainingAssets = remaining };
        }
        catch
        {
            http.Dispose();
            throw;
        }
    }

    private static string Sign(string query, string secret)
    {
        var key = Encoding.UTF8.GetBytes(secret);
        var data = Encoding.UTF8.GetBytes(query);
        using var hmac = new HMACSHA256(key);
        // The result is a lowercase hex HMAC-SHA256 of the UTF-8 query, keyed by the UTF-8 secret.
        return Convert.ToHexString(hmac.ComputeHash(data)).ToLowerInvariant();
    }
}
