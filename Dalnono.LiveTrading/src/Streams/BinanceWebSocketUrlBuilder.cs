/*
 * Builds Binance public market-data WebSocket URIs from an environment, a market type, a traffic
 * kind and one or more stream names. The overloads without options and the per-market helpers all
 * forward to the options-taking Build. That method rejects private traffic and empty stream lists,
 * gets the host from BinanceEndpointResolver, and then appends a path. Combined mode joins the
 * names under /stream?streams=, while raw mode takes exactly one name under /ws/. Only USD-M
 * futures add a /public or /market prefix in front of the path.
 */
using System;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;

namespace Dalnono.LiveTrading.Streams;

public static class BinanceWebSocketUrlBuilder
{
    /// <summary>
    /// Passes null options, so the choice of host is left to how BinanceEndpointResolver handles a
    /// null options argument.
    /// </summary>
    public static Uri Build(
        ExchangeEnvironment environment,
        ExchangeMarketType marketType,
        BinanceWebSocketTraffic traffic,
        bool combined,
        params string[] streams) =>
        Build(null, environment, marketType, traffic, combined, streams);

    /// <summary>
    /// As above, on the hosts set in LiveTrading:Execution:Binance where they are set.
    /// </summary>
    public static Uri Build(
        BinanceExecutionOptions? options,
        ExchangeEnvironment environment,
        ExchangeMarketType marketType,
        BinanceWebSocketTraffic traffic,
        bool combined,
        params string[] streams)
    {
        // Private traffic is refused first, so it never reaches the resolver or the path prefix
        // logic.
        if (traffic == BinanceWebSocketTraffic.Private)
        {
            throw new InvalidOperationException(
                "Private WebSocket streams (listenKey, user data) must not be routed through the public market-data URL builder. " +
                "Use the dedicated user-data stream client instead.");
        }

        if (streams is null || streams.Length == 0)
            throw new ArgumentException("At least one stream name must be provided.", nameof(streams));

        // The base URL and path are concatenated without adding a separator, so every path starts
        // with "/". For example, UsdmFutures with Market traffic, combined set, and streams
        // "a@trade" and "b@trade" gives base + "/market/stream?streams=a@trade/b@trade".
        var baseUrl = ResolveBaseUrl(options, environment, marketType, traffic);
        var path = BuildPath(marketType, traffic, combined, streams);
        return new Uri(baseUrl + path);
    }

    /// <summary>
    /// Spot and COIN-M always use Public traffic, and only the USD-M helper lets the caller choose
    /// the traffic kind.
    /// </summary>
    public static Uri BuildSpot(ExchangeEnvironment environment, bool combined, params string[] streams) =>
        Build(environment, ExchangeMarketType.Spot, BinanceWebSocketTraffic.Public, combined, streams);

    public static Uri BuildUsdm(ExchangeEnvironment environment, BinanceWebSocketTraffic traffic, bool combined, params string[] streams) =>
        Build(environment, ExchangeMarketType.UsdmFutures, traffic, combined, streams);

    public static Uri BuildCoinm(ExchangeEnvironment environment, bool combined, params string[] streams) =>
        Build(environment, ExchangeMarketType.CoinmFutures, BinanceWebSocketTraffic.Public, combined, streams);

    /// <summary>
    /// For USD-M, Public and Market traffic share the same base URL and differ only in the path
    /// prefix. Build already rejects Private, so that arm here is a second guard.
    /// </summary>
    private static string ResolveBaseUrl(BinanceExecutionOptions? options, ExchangeEnvironment environment, ExchangeMarketType marketType, BinanceWebSocketTraffic traffic) =>
        marketType switch
        {
            ExchangeMarketType.Spot => BinanceEndpointResolver.ResolveSpotPublicWebSocketBaseUrl(environment, options),
            ExchangeMarketType.UsdmFutures => traffic switch
            {
                BinanceWebSocketTraffic.Public => BinanceEndpointResolver.ResolveUsdmPublicWebSocketBaseUrl(environment, options),
                BinanceWebSocketTraffic.Market => BinanceEndpointResolver.ResolveUsdmPublicWebSocketBaseUrl(environment, options),
                BinanceWebSocketTraffic.Private => throw new InvalidOperationException(
                    "UM Private WebSocket streams (listenKey, user data) must not be routed through the public market-data URL builder. " +
                    "Use the dedicated user-data stream client instead."),
                _ => throw new NotSupportedException($"Unsupported Binance UM WebSocket traffic '{traffic}'.")
            },
            ExchangeMarketType.CoinmFutures => BinanceEndpointResolver.ResolveCoinmPublicWebSocketBaseUrl(environment, options),
            _ => throw new NotSupportedException($"Unsupported Binance WebSocket market type '{marketType}'.")
        };

    private static string BuildPath(ExchangeMarketType marketType, BinanceWebSocketTraffic traffic, bool combined, string[] streams)
    {
        var prefix = GetPathPrefix(marketType, traffic);
        // Combined mode accepts any number of names and joins them with "/" as they are, with no
        // encoding.
        if (combined)
        {
            var joined = string.Join("/", streams);
            return prefix + "/stream?streams=" + joined;
        }

        // Raw mode has room for one name only, so a second name is rejected instead of being
        // silently dropped.
        if (streams.Length > 1)
            throw new ArgumentException("Raw streams support exactly one stream name. Use combined=true for multiple streams.", nameof(streams));

        return prefix + "/ws/" + streams[0];
    }

    private static string GetPathPrefix(ExchangeMarketType marketType, BinanceWebSocketTraffic traffic)
    {
        // Traffic is ignored for Spot and COIN-M, so their paths begin directly with /ws/ or
        // /stream.
        if (marketType != ExchangeMarketType.UsdmFutures)
        {
            return "";
        }

        return traffic switch
        {
            BinanceWebSocketTraffic.Public => "/public",
            BinanceWebSocketTraffic.Market => "/market",
            _ => throw new NotSupportedException($"Unsupported Binance UM WebSocket traffic '{traffic}'.")
        };
    }
}
