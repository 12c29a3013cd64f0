extern alias host;

using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

// The host reads its settings from process environment variables at start, so test classes run one
// after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalnono.Tests;

/// <summary>
/// The real Program in-process, started as the README's start command starts it: the appsettings.json
/// beside Program.cs, every outside host pointed at the exchange and cloud stand-ins (each run as a
/// child process), and its data, logs and candle database in a temporary folder.
/// </summary>
public class HostFixture : IDisposable
{
    public const string Token = "host-test-token";

    private readonly string _root = Path.Combine(Path.GetTempPath(), "dalnono-host-" + Guid.NewGuid().ToString("N"));
    private readonly Dictionary<string, string?> _previous = new();

    public HostFixture()
    {
        Exchange = new StandInProcess("ExchangeStandIn");
        Cloud = new StandInProcess("CloudStandIn");
        var http = Exchange.BaseUrl;
        var ws = "ws" + http["http".Length..];
        var settings = new Dictionary<string, string>
        {
            ["LOCAL_API_TOKEN"] = Token,
            ["DALNONO_APPDATA_DIR"] = Path.Combine(_root, "appdata"),
            ["DALNONO_MARKET_DATA_DIR"] = Path.Combine(_root, "marketdata"),
            ["DALNONO_LOG_DIR"] = LogDirectory,
            ["XDG_DATA_HOME"] = Path.Combine(_root, "xdg"),
            ["CloudServices__BaseUrl"] = Cloud.BaseUrl,
            ["MarketData__Binance__ArchiveBaseUrl"] = http,
            ["LiveTrading__Execution__Okx__BaseUrl"] = http,
        };
        foreach (var name in new[] { "BaseUrl", "FuturesBaseUrl", "SpotPublicRestBaseUrl", "SpotPrivateRestBaseUrl", "UsdmPublicRestBaseUrl", "UsdmPrivateRestBaseUrl", "CoinmPublicRestBaseUrl", "CoinmPrivateRestBaseUrl" })
            settings["LiveTrading__Execution__Binance__" + name] = http;
        foreach (var name in new[] { "SpotPublicWsBaseUrl", "SpotPrivateWsBaseUrl", "UsdmPublicWsBaseUrl", "UsdmPrivateWsBaseUrl", "CoinmPublicWsBaseUrl", "CoinmPrivateWsBaseUrl" })
            settings["LiveTrading__Execution__Binance__" + name] = ws;
        foreach (var channel in new[] { "Public", "Private", "Business" })
        {
            settings[$"LiveTrading__Execution__Okx__{channel}WebSocketUrl"] = $"{ws}/ws/v5/{channel.ToLowerInvariant()}";
            settings[$"LiveTrading__Execution__Okx__Demo{channel}WebSocketUrl"] = $"{ws}/ws/v5/{channel.ToLowerInvariant()}";
        }

        foreach (var (name, value) in settings)
        {
            _previous[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        // LocalApplicationData reads as empty until the XDG_DATA_HOME folder exists.
        Directory.CreateDirectory(settings["XDG_DATA_HOME"]);

        Factory = new HostFactory();
    }

    public StandInProcess Exchange { get; }

    public StandInProcess Cloud { get; }

    public string LogDirectory => Path.Combine(_root, "logs");

    internal WebApplicationFactory<host::Program> Factory { get; private set; }

    /// <summary>A client of the host that carries the local token.</summary>
    public HttpClient CreateClient()
    {
        var client = Factory.CreateClient();
        client.DefaultRequestHeaders.Add("X-Local-Token", Token);
        return client;
    }

    /// <summary>The code the cloud stand-in wrote to its log for this e-mail instead of mailing it.</summary>
    public async Task<string> ReadEmailedCodeAsync(string purpose, string email)
    {
        var pattern = new Regex($"{purpose} verification code for {Regex.Escape(email)} is (\\d{{6}})");
        for (var i = 0; i < 50; i++)
        {
            var match = pattern.Match(Cloud.Output);
            if (match.Success) return match.Groups[1].Value;
            await Task.Delay(100);
        }

        throw new InvalidOperationException($"No {purpose} code for {email} in the stand-in's log.");
    }

    /// <summary>Signs the host up to a new free cloud account through its own routes and binds the device.</summary>
    public async Task SignUpAndBindAsync(HttpClient client, string device)
    {
        var email = $"u{Guid.NewGuid():N}@example.test";
        const string password = "password-123";
        await Expect(await client.PostAsJsonAsync("/api/cloud-auth/register/send-email-code", new { email }));
        var code = await ReadEmailedCodeAsync("register", email);
        await Expect(await client.PostAsJsonAsync("/api/cloud-auth/register", new { email, password, verificationCode = code, deviceFingerprint = device }));
        await Expect(await client.PostAsJsonAsync("/api/devices/bind", new { deviceFingerprint = device, deviceName = "Desk", platform = "linux", appVersion = "1.0", metadataJson = "{}" }));
    }

    private static async Task Expect(HttpResponseMessage response)
    {
        using (response)
        {
            Assert.True(response.IsSuccessStatusCode, $"{response.RequestMessage?.Method} {response.RequestMessage?.RequestUri} gave {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        }
    }

    /// <summary>Stops the host and starts it again on the same folders, as a restart of the app does.</summary>
    public void Restart()
    {
        Factory.Dispose();
        Factory = new HostFactory();
    }

    public void Dispose()
    {
        Factory.Dispose();
        Exchange.Dispose();
        Cloud.Dispose();
        foreach (var (name, value) in _previous)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        try { Directory.Delete(_root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private sealed class HostFactory : WebApplicationFactory<host::Program>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // appsettings.json sits beside Program.cs in src/.
            var projectDirectory = builder.GetSetting(WebHostDefaults.ContentRootKey)!;
            builder.UseContentRoot(Path.Combine(projectDirectory, "src"));
            builder.UseEnvironment("Production");
        }
    }
}
