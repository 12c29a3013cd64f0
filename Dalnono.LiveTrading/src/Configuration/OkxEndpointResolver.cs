namespace Dalnono.LiveTrading.Configuration;

/// <summary>
/// Helpers that map Dalnono settings to concrete OKX endpoints.
/// Kept separate from configuration binding so endpoint resolution
/// can evolve without changing the public options contract.
/// </summary>
public static class OkxEndpointResolver
{
    /// <summary>
    /// Resolves the OKX REST base URL for the given options.
    /// Throws when endpoints are not configured.
    /// </summary>
    public static string ResolveRestBaseUrl(OkxExecutionOptions options)
    {
        // Unlike the WebSocket resolvers, the REST URL has no demo variant; UseDemoTrading does
        // not affect it.
        ArgumentNullException.ThrowIfNull(options);

        // Empty and whitespace-only values are treated as unset, so a blank value in bound
        // configuration fails here instead of at request time.
        if (string.IsNullOrWhiteSpace(options.BaseUrl))
        {
            throw new InvalidOperationException(
                "OkxExecutionOptions.BaseUrl is not configured.");
        }

        return options.BaseUrl;
    }

    /// <summary>
    /// Resolves the public OKX WebSocket stream URL for the given options.
    /// Routes to the demo endpoint when <see cref="OkxExecutionOptions.UseDemoTrading"/> is
    /// <c>true</c>, otherwise the live endpoint.
    /// </summary>
    public static string ResolvePublicWebSocketUrl(OkxExecutionOptions options)
    {
        // A null options is passed on with false, so the ArgumentNullException is raised by the
        // overload rather than by the dereference.
        return ResolvePublicWebSocketUrl(options, options?.UseDemoTrading ?? false);
    }

    /// <summary>
    /// Resolves the public OKX WebSocket stream URL for the supplied environment. The environment
    /// selects production vs demo independently of the options flag.
    /// </summary>
    public static string ResolvePublicWebSocketUrl(
        OkxExecutionOptions options,
        bool useDemoTrading)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The flag argument overrides options.UseDemoTrading, so a caller can open a demo stream
        // while the options point at production, or the reverse.
        var url = useDemoTrading
            ? options.DemoPublicWebSocketUrl
            : options.PublicWebSocketUrl;

        // Only the URL chosen by the flag is checked; a blank URL for the other environment goes
        // unnoticed.
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidOperationException(
                "OKX public WebSocket URL is not configured. Set OkxExecutionOptions.PublicWebSocketUrl (production) or OkxExecutionOptions.DemoPublicWebSocketUrl (demo).");
        }

        return url;
    }

    /// <summary>
    /// Resolves the private OKX WebSocket stream URL for the given options.
    /// Routes to the demo endpoint when <see cref="OkxExecutionOptions.UseDemoTrading"/> is
    /// <c>true</c>, otherwise the live endpoint.
    /// </summary>
    public static string ResolvePrivateWebSocketUrl(OkxExecutionOptions options)
    {
        // Null options is forwarded with false, so the overload raises the ArgumentNullException.
        return ResolvePrivateWebSocketUrl(options, options?.UseDemoTrading ?? false);
    }

    /// <summary>
    /// Resolves the private OKX WebSocket stream URL for the supplied environment.
    /// </summary>
    public static string ResolvePrivateWebSocketUrl(
        OkxExecutionOptions options,
        bool useDemoTrading)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The flag argument is used instead of options.UseDemoTrading.
        var url = useDemoTrading
            ? options.DemoPrivateWebSocketUrl
            : options.PrivateWebSocketUrl;

        if (string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidOperationException(
                "OKX private WebSocket URL is not configured. Set OkxExecutionOptions.PrivateWebSocketUrl (production) or OkxExecutionOptions.DemoPrivateWebSocketUrl (demo).");
        }

        return url;
    }

    /// <summary>
    /// Resolves the business OKX WebSocket stream URL for candle subscriptions.
    /// Routes to the demo endpoint when <see cref="OkxExecutionOptions.UseDemoTrading"/> is
    /// <c>true</c>, otherwise the live endpoint.
    /// </summary>
    public static string ResolveBusinessWebSocketUrl(OkxExecutionOptions options)
    {
        // Null options is forwarded with false, so the overload raises the ArgumentNullException.
        return ResolveBusinessWebSocketUrl(options, options?.UseDemoTrading ?? false);
    }

    /// <summary>
    /// Resolves the business OKX WebSocket stream URL for the supplied environment.
    /// </summary>
    public static string ResolveBusinessWebSocketUrl(
        OkxExecutionOptions options,
        bool useDemoTrading)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The default demo and production business URLs are the same string, so on defaults the
        // flag changes nothing for this stream.
        var url = useDemoTrading
            ? options.DemoBusinessWebSocketUrl
            : options.BusinessWebSocketUrl;

        if (string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidOperationException(
                "OKX business WebSocket URL is not configured. Set OkxExecutionOptions.BusinessWebSocketUrl (production) or OkxExecutionOptions.DemoBusinessWebSocketUrl (demo).");
        }

        return url;
    }

    /// <summary>
    /// Returns a human-readable label for the environment derived from the options,
    /// used for operator-facing log lines and exception messages.
    /// </summary>
    public static string FormatEnvironment(OkxExecutionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Only reflects UseDemoTrading. It can disagree with the environment actually used when a
        // caller passes an explicit flag to the WebSocket overloads.
        return options.UseDemoTrading ? "Demo" : "Live";
    }
}
