using Microsoft.AspNetCore.Authentication;

namespace Dalnono.Host.Auth;

/// <summary>
/// Options of the "LocalToken" scheme: the token the desktop app must send, read from
/// LOCAL_API_TOKEN at startup.
/// </summary>
public sealed class LocalTokenAuthOptions : AuthenticationSchemeOptions
{
    /// <summary>
    /// The header that carries the token.
    /// </summary>
    public const string HeaderName = "X-Local-Token";

    /// <summary>
    /// An empty token authenticates no request, so a host started without LOCAL_API_TOKEN serves
    /// only the anonymous endpoints.
    /// </summary>
    public string Token { get; set; } = string.Empty;
}
