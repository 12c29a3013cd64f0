using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Dalnono.Host.Auth;

/// <summary>
/// Authenticates a request that carries the local API token in the X-Local-Token header, so only
/// the desktop app that started the host can call it. Endpoints marked AllowAnonymous never reach
/// the challenge.
/// </summary>
public sealed class LocalTokenAuthHandler : AuthenticationHandler<LocalTokenAuthOptions>
{
    public LocalTokenAuthHandler(
        IOptionsMonitor<LocalTokenAuthOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Request.Headers.TryGetValue(LocalTokenAuthOptions.HeaderName, out var values) || values.Count == 0)
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        if (string.IsNullOrEmpty(Options.Token))
        {
            return Task.FromResult(AuthenticateResult.Fail("The host has no local API token configured."));
        }

        // Fixed-time comparison, so the answer time does not reveal how much of the token matched.
        var sent = Encoding.UTF8.GetBytes(values.ToString());
        var expected = Encoding.UTF8.GetBytes(Options.Token);
        if (!CryptographicOperations.FixedTimeEquals(sent, expected))
        {
            return Task.FromResult(AuthenticateResult.Fail("Invalid local API token."));
        }

        var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "local-desktop") }, Scheme.Name);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
    }
}
