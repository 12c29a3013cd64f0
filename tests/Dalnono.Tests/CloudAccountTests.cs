/*
 * Exercises the cloud account endpoints of the real Program held by the shared fixture. Each test
 * first signs up a fresh account through SignUpAsync, which reads the emailed verification code
 * from the fixture and leaves the host signed in as that account, so no test reuses another's
 * account. Calls expected to succeed go through Ok, which asserts the status with the request and
 * body in its message and then parses the JSON. Refusals are read by hand for their status and
 * code. The tests cover sign-in state, the password flows, profile and avatar, plans and
 * redemption, and device-binding limits.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Dalnono.Tests;

/// <summary>
/// The host's cloud account jobs (sign-up, sign-in, status, password, profile, avatar, plans, licence
/// codes, device binding) through the real Program against the cloud stand-in, whose accounts are all
/// free and unpaid. The host keeps one signed-in account, so each test signs up its own first.
/// </summary>
public sealed class CloudAccountTests : IClassFixture<HostFixture>
{
    /// <summary>
    /// Every sign-up uses this password, and the password test moves the account away from it.
    /// </summary>
    private const string Password = "first-pass-123";
    private readonly HostFixture _host;

    public CloudAccountTests(HostFixture host)
    {
        _host = host;
    }

    [Fact]
    public async Task Sign_up_sign_in_status_refresh_and_sign_out()
    {
        using var client = _host.CreateClient();
        var email = await SignUpAsync(client);
        // Signs out first, so the following login starts from a signed-out host.
        await Ok(await client.PostAsync("/api/cloud-auth/logout", null));

        // A trusted sign-in with a fingerprint binds this device on the way.
        using var login = await Ok(await client.PostAsJsonAsync("/api/cloud-auth/login", new { email, password = Password, trustDevice = true, deviceFingerprint = "fp-login" }));
        Assert.True(login.RootElement.GetProperty("authenticated").GetBoolean());
        Assert.Equal("bound_current", login.RootElement.GetProperty("deviceBindingStatus").GetString());

        using var status = await Ok(await client.GetAsync("/api/cloud-auth/status"));
        Assert.True(status.RootElement.GetProperty("authenticated").GetBoolean());
        Assert.False(status.RootElement.GetProperty("isMember").GetBoolean());
        Assert.Equal("free", status.RootElement.GetProperty("membership").GetProperty("tier").GetString());
        Assert.Equal(email, status.RootElement.GetProperty("user").GetProperty("email").GetString());
        // The feature list holds one entry per gate. Single fails if MultiSimBots is missing or
        // repeated, and a free account is not allowed it.
        var multiBots = status.RootElement.GetProperty("features").EnumerateArray().Single(f => f.GetProperty("gate").GetString() == "MultiSimBots");
        Assert.False(multiBots.GetProperty("allowed").GetBoolean());

        using var refreshed = await Ok(await client.PostAsync("/api/cloud-auth/refresh", null));
        Assert.True(refreshed.RootElement.GetProperty("authenticated").GetBoolean());

        using var logout = await Ok(await client.PostAsync("/api/cloud-auth/logout", null));
        // The logout body names its flag isAuthenticated, while status, login and refresh use
        // authenticated.
        Assert.False(logout.RootElement.GetProperty("isAuthenticated").GetBoolean());
        using var after = await Ok(await client.GetAsync("/api/cloud-auth/status"));
        Assert.False(after.RootElement.GetProperty("authenticated").GetBoolean());
    }

    [Fact]
    public async Task A_wrong_password_gives_the_clouds_code()
    {
        using var client = _host.CreateClient();
        var email = await SignUpAsync(client);

        // This login has no trustDevice or fingerprint. The refusal is a 400 that carries the
        // cloud's code and message.
        using var response = await client.PostAsJsonAsync("/api/cloud-auth/login", new { email, password = "not-the-password" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("invalid_credentials", body.RootElement.GetProperty("code").GetString());
        Assert.Contains("password is wrong", body.RootElement.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Password_reset_and_change()
    {
        using var client = _host.CreateClient();
        var email = await SignUpAsync(client);

        await Ok(await client.PostAsJsonAsync("/api/cloud-auth/password/send-reset-code", new { email }));
        // The reset sends its own code, which is read under the "reset" purpose.
        var code = await _host.ReadEmailedCodeAsync("reset", email);
        // The reset takes the new password twice plus the emailed code. The login right after it
        // shows the new password took effect.
        await Ok(await client.PostAsJsonAsync("/api/cloud-auth/password/reset", new { email, password = "second-pass-123", confirmPassword = "second-pass-123", verificationCode = code }));
        await Ok(await client.PostAsJsonAsync("/api/cloud-auth/login", new { email, password = "second-pass-123" }));

        await Ok(await client.PostAsJsonAsync("/api/cloud-auth/password/change", new { currentPassword = "second-pass-123", newPassword = "third-pass-123", confirmPassword = "third-pass-123" }));

        // A change signs the host out; only the new password signs in again.
        using var status = await Ok(await client.GetAsync("/api/cloud-auth/status"));
        Assert.False(status.RootElement.GetProperty("authenticated").GetBoolean());
        // The old password now gets a 400, the same refusal a wrong password gets.
        using var old = await client.PostAsJsonAsync("/api/cloud-auth/login", new { email, password = "second-pass-123" });
        Assert.Equal(HttpStatusCode.BadRequest, old.StatusCode);
        await Ok(await client.PostAsJsonAsync("/api/cloud-auth/login", new { email, password = "third-pass-123" }));
    }

    [Fact]
    public async Task Profile_update_and_avatar_upload()
    {
        using var client = _host.CreateClient();
        await SignUpAsync(client);

        using var urls = await Ok(await client.PostAsync("/api/cloud/avatar/upload-urls", null));
        // The upload URLs are keyed by image size, and only the 128 key is checked.
        Assert.True(urls.RootElement.GetProperty("uploadUrls").TryGetProperty("128", out _));
        // The test only needs these bytes to come back byte for byte.
        var image = new byte[] { 0x52, 0x49, 0x46, 0x46, 1, 2, 3, 4 };
        // Images go up as base64 strings keyed by the same size, and the response gives one read
        // URL per key.
        using var upload = await Ok(await client.PostAsJsonAsync("/api/cloud/avatar/upload", new { imagesBase64 = new Dictionary<string, string> { ["128"] = Convert.ToBase64String(image) } }));
        var readUrl = upload.RootElement.GetProperty("readUrls").GetProperty("128").GetString()!;
        // This is a separate HttpClient with no base address and no test handler, so readUrl must
        // be an absolute address that can be fetched without the host client.
        using (var plain = new HttpClient())
        {
            Assert.Equal(image, await plain.GetByteArrayAsync(readUrl));
        }

        // The profile update takes the read URL as the new avatar and returns the updated user.
        using var profile = await Ok(await client.PutAsJsonAsync("/api/cloud-auth/profile", new { displayName = "Renamed Trader", avatarUrl = readUrl }));
        var user = profile.RootElement.GetProperty("user");
        Assert.Equal("Renamed Trader", user.GetProperty("displayName").GetString());
        Assert.Equal(readUrl, user.GetProperty("avatarUrl").GetString());
    }

    [Fact]
    public async Task Plans_are_listed_and_a_licence_code_is_refused()
    {
        using var client = _host.CreateClient();
        await SignUpAsync(client);

        using var plans = await Ok(await client.GetAsync("/api/membership/plans"));
        Assert.Contains(plans.RootElement.EnumerateArray(), p => p.GetProperty("code").GetString() == "free");

        // This code is refused with 400 and redeem_code_invalid, and the status read afterwards
        // shows the account is still not a member.
        using var redeem = await client.PostAsJsonAsync("/api/membership/redeem", new { code = "LICENCE-0001" });
        Assert.Equal(HttpStatusCode.BadRequest, redeem.StatusCode);
        using var body = JsonDocument.Parse(await redeem.Content.ReadAsStringAsync());
        Assert.Equal("redeem_code_invalid", body.RootElement.GetProperty("code").GetString());
        using var status = await Ok(await client.GetAsync("/api/cloud-auth/status"));
        Assert.False(status.RootElement.GetProperty("isMember").GetBoolean());
    }

    [Fact]
    public async Task Devices_bind_current_replace_unbind_and_a_second_device_is_refused()
    {
        using var client = _host.CreateClient();
        await SignUpAsync(client);
        // Builds a bind body whose fingerprint and name differ per device.
        object Device(string fingerprint) => new { deviceFingerprint = fingerprint, deviceName = "Desk " + fingerprint, platform = "linux", appVersion = "test", metadataJson = "{}" };

        using var before = await Ok(await client.GetAsync("/api/devices/current?deviceFingerprint=fp-a&deviceName=Desk"));
        Assert.Equal("unbound", before.RootElement.GetProperty("status").GetString());
        using var bound = await Ok(await client.PostAsJsonAsync("/api/devices/bind", Device("fp-a")));
        Assert.Equal("bound_current", bound.RootElement.GetProperty("status").GetString());
        using var current = await Ok(await client.GetAsync("/api/devices/current?deviceFingerprint=fp-a&deviceName=Desk"));
        Assert.Equal("bound_current", current.RootElement.GetProperty("status").GetString());
        Assert.Equal(1, current.RootElement.GetProperty("boundDeviceCount").GetInt32());

        // A free account binds one device.
        using var second = await client.PostAsJsonAsync("/api/devices/bind", Device("fp-b"));
        Assert.Equal(HttpStatusCode.BadRequest, second.StatusCode);
        using var refusal = JsonDocument.Parse(await second.Content.ReadAsStringAsync());
        Assert.Equal("device_limit_exceeded", refusal.RootElement.GetProperty("code").GetString());

        // Replace moves the single binding to fp-b without the limit refusal, and fp-a then
        // reports bound_other.
        using var replaced = await Ok(await client.PostAsJsonAsync("/api/devices/replace", Device("fp-b")));
        Assert.Equal("bound_current", replaced.RootElement.GetProperty("status").GetString());
        using var old = await Ok(await client.GetAsync("/api/devices/current?deviceFingerprint=fp-a&deviceName=Desk"));
        Assert.Equal("bound_other", old.RootElement.GetProperty("status").GetString());

        // Unbinding the only bound device brings the count back to 0.
        using var unbound = await Ok(await client.PostAsJsonAsync("/api/devices/unbind", new { deviceFingerprint = "fp-b" }));
        Assert.Equal("unbound", unbound.RootElement.GetProperty("status").GetString());
        Assert.Equal(0, unbound.RootElement.GetProperty("boundDeviceCount").GetInt32());
    }

    /// <summary>Signs up a new account with the code the stand-in logs, which leaves the host signed in.</summary>
    private async Task<string> SignUpAsync(HttpClient client)
    {
        // A random GUID makes each address unique, so sign-ups on the shared host never collide.
        var email = $"u{Guid.NewGuid():N}@example.test";
        await Ok(await client.PostAsJsonAsync("/api/cloud-auth/register/send-email-code", new { email, displayName = "Trader" }));
        // The verification code comes from the fixture, looked up by purpose and address, not from
        // the response.
        var code = await _host.ReadEmailedCodeAsync("register", email);
        // Registration takes the password twice along with the code, signs the host in, and puts
        // the new account on the free plan.
        using var registered = await Ok(await client.PostAsJsonAsync("/api/cloud-auth/register", new { email, password = Password, confirmPassword = Password, displayName = "Trader", verificationCode = code }));
        Assert.True(registered.RootElement.GetProperty("authenticated").GetBoolean());
        Assert.Equal("free", registered.RootElement.GetProperty("membership").GetProperty("planCode").GetString());
        return email;
    }

    private static async Task<JsonDocument> Ok(HttpResponseMessage response)
    {
        // The response is disposed here once its body is read, while the returned JsonDocument
        // belongs to the caller.
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync();
            // The failure message carries the method, URI, status number and body, so a failing
            // call names itself.
            Assert.True(response.IsSuccessStatusCode, $"{response.RequestMessage?.Method} {response.RequestMessage?.RequestUri} gave {(int)response.StatusCode}: {text}");
            // A blank body parses as an empty object, so endpoints that return no content still
            // pass through Ok.
            return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        }
    }
}
