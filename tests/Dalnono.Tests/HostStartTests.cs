using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Dalnono.Tests;

/// <summary>
/// Starts the real Program in-process (as the README's start command does, on the appsettings.json
/// beside Program.cs) with its data, logs and candle database in a temporary folder, and checks
/// what the desktop app relies on first: liveness, the local-token gate, the billing page and the
/// log folder.
/// </summary>
public sealed class HostStartTests : IClassFixture<HostFixture>
{
    private const string Token = HostFixture.Token;
    private readonly HostFixture _host;

    public HostStartTests(HostFixture host)
    {
        _host = host;
    }

    [Fact]
    public async Task Health_answers_without_the_token()
    {
        using var client = _host.Factory.CreateClient();

        using var response = await client.GetAsync("/health");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("Dalnono.Host", body.RootElement.GetProperty("application").GetString());
    }

    [Fact]
    public async Task A_controller_route_needs_the_local_token()
    {
        using var client = _host.Factory.CreateClient();

        using var withoutToken = await client.GetAsync("/api/cloud-auth/status");
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/cloud-auth/status");
        request.Headers.Add("X-Local-Token", Token);
        using var withToken = await client.SendAsync(request);

        Assert.Equal(HttpStatusCode.Unauthorized, withoutToken.StatusCode);
        Assert.Equal(HttpStatusCode.OK, withToken.StatusCode);
        // Nobody has signed in, so the host answers from its free offline state without the cloud.
        using var body = JsonDocument.Parse(await withToken.Content.ReadAsStringAsync());
        Assert.False(body.RootElement.GetProperty("authenticated").GetBoolean());
    }

    [Fact]
    public async Task Billing_shows_the_configured_plans()
    {
        using var client = _host.Factory.CreateClient();

        using var body = JsonDocument.Parse(await client.GetStringAsync("/api/app-config/billing"));

        var codes = body.RootElement.GetProperty("plans").EnumerateArray()
            .Select(plan => plan.GetProperty("code").GetString())
            .ToList();
        Assert.Equal(new[] { "free", "basic", "pro", "ultimate" }, codes);
    }

    [Fact]
    public async Task Log_directory_is_the_configured_log_folder()
    {
        using var client = _host.Factory.CreateClient();
        client.DefaultRequestHeaders.Add("X-Local-Token", Token);

        var body = await client.GetFromJsonAsync<JsonElement>("/api/diagnostics/log-directory");

        var dir = body.GetProperty("dir").GetString();
        Assert.Equal(Path.GetFullPath(_host.LogDirectory), dir);
        Assert.True(Directory.Exists(dir));
    }
}
