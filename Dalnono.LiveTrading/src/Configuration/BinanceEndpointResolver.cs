using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading.Configuration;

/// <summary>
/// Application-layer endpoint resolver that derives concrete Binance REST and
/// WebSocket base URLs from the repository-supported exchange environment, unless the
/// matching URL field of <see cref="BinanceExecutionOptions"/> is set.
/// </summary>
public static class BinanceEndpointResolver
{
    /// <summary>
    /// Resolves the exchange environment using persisted credential context first,
    /// then the legacy testnet option.
    /// </summary>
    public static ExchangeEnvironment ResolveEnvironment(
        BinanceExecutionOptions options,
        LiveExecutionCredential? credential = null)
    {
        // Only options is checked for null; a null credential is a normal input and selects the
        // options-based fallback below.
        ArgumentNullException.ThrowIfNull(options);

        // A persisted credential wins over UseTestnet, so a Demo credential resolves to Demo even
        // when UseTestnet is true. The options flag can only yield Testnet or Live, never Demo.
        if (credential is not null)
        {
            return credential.Environment;
        }

        // Without a credential the choice is binary: UseTestnet true gives Testnet, anything else
        // gives Live.
        return options.UseTestnet
            ? ExchangeEnvironment.Testnet
            : ExchangeEnvironment.Live;
    }

    /// <summary>
    /// Resolves the spot public market-data REST base URL for an environment.
    /// </summary>
    public static string ResolveSpotPublicRestBaseUrl(ExchangeEnvironment environment, BinanceExecutionOptions? options = null)
    {
        if (Configured(options?.SpotPublicRestBaseUrl) is { } configured) return configured;
        // Live market data comes from the public-data host rather than api.binance.com, while
        // Testnet and Demo reuse the same host for public and private calls.
        return environment switch
        {
            ExchangeEnvironment.Live => "https://data-api.binance.vision",
            ExchangeEnvironment.Testnet => "https://testnet.binance.vision",
            ExchangeEnvironment.Demo => "https://demo-api.binance.com",
            _ => throw new NotSupportedException(
                $"Unsupported Binance Spot public REST environment '{environment}'.")
        };
    }

    /// <summary>
    /// Resolves the spot private REST base URL for an environment.
    /// Kept separate from public market-data to support future endpoint splits.
    /// </summary>
    public static string ResolveSpotPrivateRestBaseUrl(ExchangeEnvironment environment, BinanceExecutionOptions? options = null)
    {
        if (Configured(options?.SpotPrivateRestBaseUrl) is { } configured) return configured;
        // Only Live differs from the public resolver; Testnet and Demo return the same host as
        // their public counterpart.
        return environment switch
        {
            ExchangeEnvironment.Live => "https://api.binance.com",
            ExchangeEnvironment.Testnet => "https://testnet.binance.vision",
            ExchangeEnvironment.Demo => "https://demo-api.binance.com",
            _ => throw new NotSupportedException(
                $"Unsupported Binance Spot private REST environment '{environment}'.")
        };
    }

    /// <summary>
    /// Compatibility wrapper for the historical single-endpoint resolver.
    /// New callers should use the explicit public/private method.
    /// </summary>
    public static string ResolveSpotRestBaseUrl(ExchangeEnvironment environment, BinanceExecutionOptions? options = null)
    {
        // Always returns the private host, so callers of this wrapper get api.binance.com on Live,
        // not the public-data host.
        return ResolveSpotPrivateRestBaseUrl(environment, options);
    }

    /// <summary>
    /// Resolves the Spot Market Data Stream WebSocket base URL used for
    /// market-data routes (book ticker, trades, aggregate trades). Targets
    /// <c>data-stream.binance.vision</c> on Live and the Testnet stream host
    /// on Testnet.
    /// </summary>
    public static string ResolveSpotPublicWebSocketBaseUrl(ExchangeEnvironment environment, BinanceExecutionOptions? options = null)
    {
        if (Configured(options?.SpotPublicWsBaseUrl) is { } configured) return configured;
        // These base URLs carry no /ws suffix, unlike the private resolver, so callers append
        // their own stream path. Live also names port 443 explicitly.
        return environment switch
        {
            ExchangeEnvironment.Live => "wss://data-stream.binance.vision:443",
            ExchangeEnvironment.Testnet => "wss://stream.testnet.binance.vision",
            ExchangeEnvironment.Demo => "wss://demo-stream.binance.com",
            _ => throw new NotSupportedException(
                $"Unsupported Binance Spot public WebSocket environment '{environment}'.")
        };
    }

    /// <summary>
    /// Resolves the spot private WebSocket base URL for an environment.
    /// </summary>
    public static string ResolveSpotPrivateWebSocketBaseUrl(ExchangeEnvironment environment, BinanceExecutionOptions? options = null)
    {
        if (Configured(options?.SpotPrivateWsBaseUrl) is { } configured) return configured + "/ws";
        // Each value ends in /ws, and Live uses port 9443; the public resolver uses neither.
        return environment switch
        {
            ExchangeEnvironment.Live => "wss://stream.binance.com:9443/ws",
            ExchangeEnvironment.Testnet => "wss://stream.testnet.binance.vision/ws",
            ExchangeEnvironment.Demo => "wss://demo-stream.binance.com/ws",
            _ => throw new NotSupportedException(
                $"Unsupported Binance Spot private WebSocket environment '{environment}'.")
        };
    }

    /// <summary>
    /// Compatibility wrapper for callers that still resolve Spot WebSocket access
    /// through the older single method.
    /// </summary>
    public static string ResolveSpotWebSocketBaseUrl(ExchangeEnvironment environment, BinanceExecutionOptions? options = null)
    {
        if (Configured(options?.SpotPrivateWsBaseUrl) is { } configured) return configured + "/ws";
        // This repeats the private WebSocket table entry for entry. A change to one table has to
        // be made in the other, or the two entry points will disagree.
        return environment switch
        {
            ExchangeEnvironment.Live => "wss://stream.binance.com:9443/ws",
            ExchangeEnvironment.Testnet => "wss://stream.testnet.binance.vision/ws",
            ExchangeEnvironment.Demo => "wss://demo-stream.binance.com/ws",
            _ => throw new NotSupportedException(
                $"Unsupported Binance Spot WebSocket environment '{environment}'.")
        };
    }

    /// <summary>
    /// Resolves the USD-M public market-data REST base URL for the currently
    /// supported lifecycle slice. Testnet USD-M remains intentionally rejected.
    /// </summary>
    public static string ResolveUsdmPublicRestBaseUrl(ExchangeEnvironment environment, BinanceExecutionOptions? options = null)
    {
        if (Configured(options?.UsdmPublicRestBaseUrl) is { } configured) return configured;
        // Testnet has no arm here, so it falls through to NotSupportedException with the generic
        // message; only the futures wrappers give the Demo-specific hint.
        return environment switch
        {
            ExchangeEnvironment.Live => "https://fapi.binance.com",
            ExchangeEnvironment.Demo => "https://demo-fapi.binance.com",
            _ => throw new NotSupportedException(
                $"Unsupported Binance UM public REST environment '{environment}'.")
        };
    }

    /// <summary>
    /// Resolves the USD-M private REST base URL for an explicit profile.
    /// </summary>
    public static string ResolveUsdmPrivateRestBaseUrl(ExchangeEnvironment environment, BinanceExecutionOptions? options = null)
    {
        if (Configured(options?.UsdmPrivateRestBaseUrl) is { } configured) return configured;
        return environment switch
        {
            ExchangeEnvironment.Live => "https://fapi.binance.com",
            ExchangeEnvironment.Demo => "https://demo-fapi.binance.com",
            _ => throw new NotSupportedException(
                $"Unsupported Binance UM private REST environment '{environment}'.")
        };
    }

    /// <summary>
    /// Resolves the COIN-M public market-data REST base URL for an environment.
    /// </summary>
    public static string ResolveCoinmPublicRestBaseUrl(ExchangeEnvironment environment, BinanceExecutionOptions? options = null)
    {
        if (Configured(options?.CoinmPublicRestBaseUrl) is { } configured) return configured;
        // Demo and Live both map to the same production COIN-M host.
        return environment switch
        {
            ExchangeEnvironment.Live => "https://dapi.binance.com",
            ExchangeEnvironment.Demo => "https://dapi.binance.com",
            _ => throw new NotSupportedException(
                $"Unsupported Binance CM public REST environment '{environment}'.")
        };
    }

    /// <summary>
    /// Resolves the COIN-M private REST base URL for an environment.
    /// </summary>
    public static string ResolveCoinmPrivateRestBaseUrl(ExchangeEnvironment environment, BinanceExecutionOptions? options = null)
    {
        if (Configured(options?.CoinmPrivateRestBaseUrl) is { } configured) return configured;
        // Demo maps to the same host as Live, as in the public COIN-M resolver.
        return environment switch
        {
            ExchangeEnvironment.Live => "https://dapi.binance.com",
            ExchangeEnvironment.Demo => "https://dapi.binance.com",
            _ => throw new NotSupportedException(
                $"Unsupported Binance CM private REST environment '{environment}'.")
        };
    }

    /// <summary>
    /// Resolves the futures public market-data REST base URL for a specific settlement track.
    /// </summary>
    public static string ResolveFuturesRestBaseUrl(
        ExchangeEnvironment environment,
        ExchangeMarketType marketType,
        BinanceExecutionOptions? options = null)
    {
        // The COIN-M branch returns before the Testnet check, so Testnet only throws from the
        // COIN-M resolver's default arm, with its generic message.
        if (marketType == ExchangeMarketType.CoinmFutures)
        {
            return ResolveCoinmPublicRestBaseUrl(environment, options);
        }

        if (Configured(options?.UsdmPublicRestBaseUrl) is { } configured) return configured;

        // Any market type other than COIN-M is treated as USD-M from this point on, including
        // values that are not futures at all.
        RejectUnsupportedTestnet(environment, marketType);

        return ResolveUsdmPublicRestBaseUrl(environment);
    }

    /// <summary>
    /// Resolves the USD-M public market-data WebSocket base URL for an environment.
    /// </summary>
    public static string ResolveUsdmPublicWebSocketBaseUrl(ExchangeEnvironment environment, BinanceExecutionOptions? options = null)
    {
        if (Configured(options?.UsdmPublicWsBaseUrl) is { } configured) return configured;
        // Demo streams use a separate futures host, not a demo-prefixed binance.com host as spot
        // does.
        return environment switch
        {
            ExchangeEnvironment.Live => "wss://fstream.binance.com",
            ExchangeEnvironment.Demo => "wss://fstream.binancefuture.com",
            _ => throw new NotSupportedException(
                $"Unsupported Binance UM public WebSocket environment '{environment}'.")
        };
    }

    /// <summary>
    /// Resolves the USD-M private trading WebSocket base URL for an environment.
    /// </summary>
    public static string ResolveUsdmPrivateWebSocketBaseUrl(ExchangeEnvironment environment, BinanceExecutionOptions? options = null)
    {
        if (Configured(options?.UsdmPrivateWsBaseUrl) is { } configured) return configured;
        return environment switch
        {
            ExchangeEnvironment.Live => "wss://fstream.binance.com",
            ExchangeEnvironment.Demo => "wss://fstream.binancefuture.com",
            _ => throw new NotSupportedException(
                $"Unsupported Binance UM private WebSocket environment '{environment}'.")
        };
    }

    /// <summary>
    /// Resolves the COIN-M public market-data WebSocket endpoint.
    /// </summary>
    public static string ResolveCoinmPublicWebSocketBaseUrl(ExchangeEnvironment environment, BinanceExecutionOptions? options = null)
    {
        if (Configured(options?.CoinmPublicWsBaseUrl) is { } configured) return configured;
        return environment switch
        {
            ExchangeEnvironment.Live => "wss://dstream.binance.com",
            ExchangeEnvironment.Demo => "wss://dstream.binance.com",
            _ => throw new NotSupportedException(
                $"Unsupported Binance CM public WebSocket environment '{environment}'.")
        };
    }

    /// <summary>
    /// Resolves the COIN-M private user-data WebSocket endpoint.
    /// </summary>
    public static string ResolveCoinmPrivateWebSocketBaseUrl(ExchangeEnvironment environment, BinanceExecutionOptions? options = null)
    {
        if (Configured(options?.CoinmPrivateWsBaseUrl) is { } configured) return configured;
        // Demo maps to the same host as Live.
        return environment switch
        {
            ExchangeEnvironment.Live => "wss://dstream.binance.com",
            ExchangeEnvironment.Demo => "wss://dstream.binance.com",
            _ => throw new NotSupportedException(
                $"Unsupported Binance CM private WebSocket environment '{environment}'.")
        };
    }

    /// <summary>
    /// Resolves the COIN-M or USD-M base futures WebSocket endpoint for an environment.
    /// Kept as a compatibility wrapper for callers that still request the classic base.
    /// </summary>
    public static string ResolveFuturesWebSocketBaseUrl(
        ExchangeEnvironment environment,
        ExchangeMarketType marketType,
        BinanceExecutionOptions? options = null)
    {
        var configured = Configured(marketType == ExchangeMarketType.CoinmFutures ? options?.CoinmPublicWsBaseUrl : options?.UsdmPublicWsBaseUrl);
        if (configured is not null) return configured + "/ws";

        // Checked before the Testnet rejection and before any environment switch. Every
        // environment, including Testnet and values outside the enum, gets the COIN-M /ws URL.
        if (marketType == ExchangeMarketType.CoinmFutures)
        {
            return "wss://dstream.binance.com/ws";
        }

        // Throws the Demo-specific message before the switch, so its default arm only handles
        // environments that are neither Testnet, Live nor Demo.
        RejectUnsupportedTestnet(environment, marketType);

        return environment switch
        {
            ExchangeEnvironment.Live => "wss://fstream.binance.com/ws",
            ExchangeEnvironment.Demo => "wss://fstream.binancefuture.com/ws",
            _ => throw new NotSupportedException(
                $"Unsupported Binance Futures WebSocket environment '{environment}'.")
        };
    }

    /// <summary>
    /// marketType is not read; only the environment decides whether this throws.
    /// </summary>
    private static void RejectUnsupportedTestnet(
        ExchangeEnvironment environment,
        ExchangeMarketType marketType)
    {
        if (environment == ExchangeEnvironment.Testnet)
        {
            throw new NotSupportedException(
                "Dalnono does not currently support USD-M Futures on the Binance Spot Testnet. Use Demo for Futures Demo Trading.");
        }
    }

    /// <summary>
    /// A host set in LiveTrading:Execution:Binance wins over the environment's default host, for
    /// every environment; blank means unset. A trailing slash is dropped so paths join cleanly.
    /// </summary>
    private static string? Configured(string? url)
        => string.IsNullOrWhiteSpace(url) ? null : url.Trim().TrimEnd('/');

    /// <summary>
    /// Returns a human-readable label for the given environment, used in
    /// operator-facing log lines and exception messages. Does not include
    /// credential material.
    /// </summary>
    public static string FormatEnvironment(ExchangeEnvironment environment)
    {
        // Values outside the defined enum fall back to their numeric or name form through ToString
        // rather than throwing, so this method is safe for logging.
        return environment switch
        {
            ExchangeEnvironment.Live => "Live",
            ExchangeEnvironment.Testnet => "Testnet",
            ExchangeEnvironment.Demo => "Demo",
            _ => environment.ToString()
        };
    }
}
