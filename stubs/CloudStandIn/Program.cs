// A plain stand-in for the cloud sign-in/membership/device/strategy-sync service. It runs on loopback
// (port from --urls), keeps everything in memory and answers every account as free and unpaid.
// Start: dotnet run --project stubs/CloudStandIn --urls http://127.0.0.1:5102
using Dalnono.Stubs.CloudStandIn;
using Microsoft.AspNetCore.Http.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<CloudStore>();
// A body that does not bind throws, so the middleware below can still answer with a coded envelope.
builder.Services.Configure<RouteHandlerOptions>(o => o.ThrowOnBadRequest = true);
builder.Services.Configure<JsonOptions>(o => o.SerializerOptions.PropertyNameCaseInsensitive = true);
var app = builder.Build();

app.Use(async (context, next) =>
{
    try
    {
        await next(context);
    }
    catch (CloudRefusal refusal)
    {
        await Fail(refusal.StatusCode, refusal.Code, refusal.Message).ExecuteAsync(context);
    }
    catch (BadHttpRequestException ex)
    {
        await Fail(400, "invalid_request", ex.Message).ExecuteAsync(context);
    }
});

string BaseUrl(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

// Sign-in and account.
app.MapPost("/api/auth/register/send-email-code", (SendCodeRequest b, CloudStore s) => Ok(s.SendCode("register", b), "Verification code sent."));
app.MapPost("/api/auth/password/send-reset-code", (SendCodeRequest b, CloudStore s) => Ok(s.SendCode("reset", b), "Reset code sent."));
app.MapPost("/api/auth/register", (RegisterRequest b, CloudStore s) => Ok(s.Register(b), "Cloud account created."));
app.MapPost("/api/auth/login", (LoginRequest b, CloudStore s) => Ok(s.Login(b), "Signed in."));
app.MapPost("/api/auth/refresh", (RefreshRequest b, CloudStore s) => Ok(s.Refresh(b), "Session refreshed."));
app.MapPost("/api/auth/logout", (RefreshRequest b, CloudStore s) => Ok(s.Logout(b), "Signed out."));
app.MapPost("/api/auth/password/reset", (ResetPasswordRequest b, CloudStore s) => Ok(s.ResetPassword(b), "Password reset."));
app.MapPost("/api/auth/password/change", (ChangePasswordRequest b, HttpContext c, CloudStore s) => Ok(s.ChangePassword(s.Authenticate(c), b), "Password changed."));
app.MapPut("/api/auth/profile", (UpdateProfileRequest b, HttpContext c, CloudStore s) => Ok(s.UpdateProfile(s.Authenticate(c), b), "Profile updated."));
app.MapPost("/api/auth/avatar/upload-urls", (HttpContext c, CloudStore s) => Ok(s.AvatarUploadUrls(s.Authenticate(c), BaseUrl(c)), "Upload URLs issued."));
app.MapGet("/api/users/me", (HttpContext c, CloudStore s) => Ok(CloudStore.Profile(s.Authenticate(c)), "ok"));

// Avatar bytes: PUT at an issued upload URL, GET at the matching read URL.
app.MapPut("/avatars/{id}/{size}", async (string id, string size, HttpContext c, CloudStore s) =>
{
    if (c.Request.ContentLength > 5 * 1024 * 1024) return Fail(413, "avatar_too_large", "An avatar may be at most 5 MB.");
    using var buffer = new MemoryStream();
    await c.Request.Body.CopyToAsync(buffer);
    return s.PutAvatar(id + "/" + size, buffer.ToArray(), c.Request.ContentType ?? "application/octet-stream")
        ? Ok(new { }, "Avatar stored.")
        : Fail(404, "upload_url_invalid", "This upload URL was not issued.");
});
app.MapGet("/avatars/{id}/{size}", (string id, string size, CloudStore s) =>
    s.GetAvatar(id + "/" + size) is { } image ? Results.Bytes(image.Bytes, image.ContentType) : Fail(404, "avatar_not_found", "No avatar at this URL."));

// Membership: plans for display, every account free, licence codes refused.
app.MapGet("/api/membership/plans", () => Ok(CloudStore.Plans, "ok"));
app.MapGet("/api/membership/me", (HttpContext c, CloudStore s) => Ok(CloudStore.Membership(s.Authenticate(c)), "ok"));
app.MapPost("/api/membership/redeem", (RedeemRequest b, HttpContext c, CloudStore s) => { s.Authenticate(c); return Ok(s.Redeem(b), ""); });

// Devices: a free account binds one device.
app.MapGet("/api/devices/current", (string? deviceFingerprint, string? deviceName, HttpContext c, CloudStore s) =>
    Ok(s.DeviceStatus(s.Authenticate(c), deviceFingerprint, deviceName), "ok"));
app.MapPost("/api/devices/bind", (BindDeviceRequest b, HttpContext c, CloudStore s) => Ok(s.Bind(s.Authenticate(c), b), "Device bound."));
app.MapPost("/api/devices/unbind", (UnbindDeviceRequest b, HttpContext c, CloudStore s) => Ok(s.Unbind(s.Authenticate(c), b), "Device unbound."));
app.MapPost("/api/devices/replace", (BindDeviceRequest b, HttpContext c, CloudStore s) => Ok(s.Replace(s.Authenticate(c), b), "Device replaced."));

// Strategy sync: needs a plan with cloud sync, which no stand-in account has.
app.MapGet("/api/strategies", (HttpContext c, CloudStore s) => Ok(s.Strategies(s.Authenticate(c)), "ok"));
app.MapPost("/api/strategies/upload", (StrategyUploadRequest b, HttpContext c, CloudStore s) => Ok(s.UploadStrategy(s.Authenticate(c), b), "Strategy uploaded."));
app.MapPost("/api/strategies/{assetId:guid}/download-token", (Guid assetId, DownloadTokenRequest? b, HttpContext c, CloudStore s) =>
    Ok(s.DownloadToken(s.Authenticate(c), assetId, b), "Download token issued."));

app.MapFallback((HttpContext c) => Fail(404, "not_found", $"The stand-in has no route {c.Request.Method} {c.Request.Path}."));

app.Run();

static IResult Ok(object data, string message) => Results.Json(new { success = true, code = "ok", message, data });

static IResult Fail(int status, string code, string message) =>
    Results.Json(new { success = false, code, message, data = (object?)null }, statusCode: status);
