// A plain stand-in for the cloud sign-in/membership/device/strategy-sync service: every account, e-mail
// code, session, refresh token, device and strategy asset lives in this object's memory and is gone on restart.
using System.Security.Cryptography;

namespace Dalnono.Stubs.CloudStandIn;

/// <summary>
/// Holds the stand-in's state behind one lock. It answers as an unpaid service: every account is a free
/// non-member, free accounts bind one device, licence codes are refused and cloud sync needs membership.
/// </summary>
internal sealed class CloudStore(ILogger<CloudStore> logger)
{
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    private const int CodeCooldownSeconds = 60;
    private const int MaxCodeAttempts = 5;

    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EmailCode> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RefreshGrant> _refreshGrants = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Avatar> _avatars = new(StringComparer.Ordinal);

    /// <summary>Plans shown for display only; nothing in the stand-in sells or grants them.</summary>
    public static readonly object[] Plans =
    [
        new { code = "free", name = "免费版", priceLabel = "¥0", description = "Free account: one device, one bot symbol.", deviceLimit = 1, maxRobotLabel = "1", recommended = false, highlights = new[] { "Backtests", "One bound device" }, durationDays = 0 },
        new { code = "pro_month", name = "月度会员", priceLabel = "not sold by the stand-in", description = "Member plan (display only).", deviceLimit = 2, maxRobotLabel = "5", recommended = true, highlights = new[] { "Multiple bots", "Advanced statistics", "Strategy cloud sync" }, durationDays = 30 },
        new { code = "pro_year", name = "年度会员", priceLabel = "not sold by the stand-in", description = "Member plan (display only).", deviceLimit = 3, maxRobotLabel = "10", recommended = false, highlights = new[] { "Everything in the monthly plan" }, durationDays = 365 }
    ];

    public object SendCode(string purpose, SendCodeRequest body)
    {
        var email = RequireEmail(body.Email);
        lock (_gate)
        {
            var registered = _accounts.ContainsKey(email);
            if (purpose == "register" && registered) throw new CloudRefusal(409, "email_already_registered", "This e-mail address is already registered.");
            if (purpose == "reset" && !registered) throw new CloudRefusal(404, "email_not_registered", "No account is registered with this e-mail address.");
            var now = DateTimeOffset.UtcNow;
            var key = purpose + ":" + email;
            if (_codes.TryGetValue(key, out var previous) && now - previous.SentAtUtc < TimeSpan.FromSeconds(CodeCooldownSeconds))
                throw new CloudRefusal(429, "email_send_too_frequent", $"A code was sent less than {CodeCooldownSeconds} seconds ago; wait before asking again.");
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            var entry = new EmailCode(code, now, now + CodeLifetime);
            _codes[key] = entry;
            logger.LogInformation("Stand-in e-mail (not sent): {Purpose} verification code for {Email} is {Code}, valid until {ExpiresAtUtc:O}", purpose, email, code, entry.ExpiresAtUtc);
            return new { email, expiresAtUtc = entry.ExpiresAtUtc, cooldownSeconds = CodeCooldownSeconds };
        }
    }

    public object Register(RegisterRequest body)
    {
        var email = RequireEmail(body.Email);
        var password = RequirePassword(body.Password);
        lock (_gate)
        {
            if (_accounts.ContainsKey(email)) throw new CloudRefusal(409, "email_already_registered", "This e-mail address is already registered.");
            TakeCode("register:" + email, body.VerificationCode);
            var now = DateTimeOffset.UtcNow;
            var account = new Account
            {
                Email = email,
                DisplayName = string.IsNullOrWhiteSpace(body.DisplayName) ? email.Split('@')[0] : body.DisplayName.Trim(),
                PasswordHash = Hash(password),
                CreatedAtUtc = now,
                LastLoginAtUtc = now
            };
            _accounts[email] = account;
            if (!string.IsNullOrWhiteSpace(body.DeviceFingerprint))
                account.Device = new Device(Guid.NewGuid(), body.DeviceFingerprint.Trim(), "", "", "", now) { LastSeenAtUtc = now };
            logger.LogInformation("Stand-in account registered: {Email}", email);
            return Issue(account, null);
        }
    }

    public object Login(LoginRequest body)
    {
        var email = RequireEmail(body.Email);
        lock (_gate)
        {
            if (!_accounts.TryGetValue(email, out var account) || !Verify(body.Password ?? "", account.PasswordHash))
                throw new CloudRefusal(401, "invalid_credentials", "The e-mail address or password is wrong.");
            account.LastLoginAtUtc = DateTimeOffset.UtcNow;
            return Issue(account, body.DeviceId);
        }
    }

    public object Refresh(RefreshRequest body)
    {
        lock (_gate)
        {
            // Each refresh token works once; a wrong device or an expired token ends its whole sign-in.
            if (string.IsNullOrWhiteSpace(body.RefreshToken) || !_refreshGrants.Remove(body.RefreshToken, out var grant))
                throw new CloudRefusal(401, "refresh_token_invalid", "The refresh token is invalid or already used; sign in again.");
            if (grant.ExpiresAtUtc <= DateTimeOffset.UtcNow || (!string.IsNullOrEmpty(grant.DeviceId) && grant.DeviceId != body.DeviceId))
            {
                RevokeFamily(grant.Family);
                throw new CloudRefusal(401, "refresh_token_invalid", "The refresh token is expired or belongs to another device; sign in again.");
            }
            return Issue(grant.Account, grant.DeviceId, grant.Family);
        }
    }

    public object Logout(RefreshRequest body)
    {
        lock (_gate)
        {
            if (!string.IsNullOrWhiteSpace(body.RefreshToken) && _refreshGrants.Remove(body.RefreshToken, out var grant))
                RevokeFamily(grant.Family);
            return new { };
        }
    }

    public object ResetPassword(ResetPasswordRequest body)
    {
        var email = RequireEmail(body.Email);
        var password = RequirePassword(body.Password);
        lock (_gate)
        {
            if (!_accounts.TryGetValue(email, out var account)) throw new CloudRefusal(404, "email_not_registered", "No account is registered with this e-mail address.");
            TakeCode("reset:" + email, body.VerificationCode);
            account.PasswordHash = Hash(password);
            RevokeAccount(account);
            return new { email, message = "Password reset; sign in with the new password." };
        }
    }

    public object ChangePassword(Account account, ChangePasswordRequest body)
    {
        var password = RequirePassword(body.NewPassword);
        lock (_gate)
        {
            if (!Verify(body.CurrentPassword ?? "", account.PasswordHash))
                throw new CloudRefusal(400, "invalid_credentials", "The current password is wrong.");
            account.PasswordHash = Hash(password);
            return new { email = account.Email, message = "Password changed.", changedAtUtc = DateTimeOffset.UtcNow };
        }
    }

    public object UpdateProfile(Account account, UpdateProfileRequest body)
    {
        lock (_gate)
        {
            if (body.DisplayName is not null)
            {
                if (string.IsNullOrWhiteSpace(body.DisplayName) || body.DisplayName.Trim().Length > 64)
                    throw new CloudRefusal(400, "display_name_invalid", "The display name must be 1 to 64 characters.");
                account.DisplayName = body.DisplayName.Trim();
            }
            if (body.AvatarUrl is not null) account.AvatarUrl = body.AvatarUrl.Trim();
            return Profile(account);
        }
    }

    /// <summary>Upload and read links point back at this stand-in; the random id in the path is the only key.</summary>
    public object AvatarUploadUrls(Account account, string baseUrl)
    {
        var id = Token(16);
        lock (_gate)
        {
            foreach (var size in new[] { "128", "512" }) _avatars[id + "/" + size] = new Avatar(null, "");
        }
        Dictionary<string, string> Links() => new[] { "128", "512" }.ToDictionary(s => s, s => $"{baseUrl}/avatars/{id}/{s}");
        return new { uploadUrls = Links(), readUrls = Links() };
    }

    public bool PutAvatar(string key, byte[] bytes, string contentType)
    {
        lock (_gate)
        {
            if (!_avatars.TryGetValue(key, out var slot)) return false;
            _avatars[key] = slot with { Bytes = bytes, ContentType = contentType };
            return true;
        }
    }

    public (byte[] Bytes, string ContentType)? GetAvatar(string key)
    {
        lock (_gate)
            return _avatars.TryGetValue(key, out var slot) && slot.Bytes is not null ? (slot.Bytes, slot.ContentType) : null;
    }

    public object DeviceStatus(Account account, string? fingerprint, string? name)
    {
        lock (_gate)
        {
            fingerprint = fingerprint?.Trim() ?? "";
            if (account.Device is { } device && device.Fingerprint == fingerprint) device.LastSeenAtUtc = DateTimeOffset.UtcNow;
            return Status(account, fingerprint, name ?? "");
        }
    }

    public object Bind(Account account, BindDeviceRequest body)
    {
        var fingerprint = RequireFingerprint(body.DeviceFingerprint);
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            if (account.Device is { } bound && bound.Fingerprint != fingerprint)
                throw new CloudRefusal(409, "device_limit_exceeded", $"This account may bind {MaxDevices(account)} device(s) and '{bound.Name}' is already bound; unbind or replace it first.");
            var device = account.Device is null
                ? new Device(Guid.NewGuid(), fingerprint, body.DeviceName?.Trim() ?? "", body.Platform ?? "", body.AppVersion ?? "", now)
                : account.Device with { Name = string.IsNullOrWhiteSpace(body.DeviceName) ? account.Device.Name : body.DeviceName.Trim(), Platform = body.Platform ?? account.Device.Platform, AppVersion = body.AppVersion ?? account.Device.AppVersion };
            device.LastSeenAtUtc = now;
            account.Device = device;
            return new { id = device.Id, deviceFingerprint = device.Fingerprint, deviceName = device.Name, platform = device.Platform, appVersion = device.AppVersion, status = "active", boundAtUtc = device.BoundAtUtc, lastSeenAtUtc = device.LastSeenAtUtc };
        }
    }

    public object Unbind(Account account, UnbindDeviceRequest body)
    {
        var fingerprint = RequireFingerprint(body.DeviceFingerprint);
        lock (_gate)
        {
            if (account.Device?.Fingerprint != fingerprint)
                throw new CloudRefusal(404, "device_not_bound", "This device is not bound to the account.");
            account.Device = null;
            return Status(account, fingerprint, "");
        }
    }

    /// <summary>Swaps the bound device for the caller's; the one-device limit still holds afterwards.</summary>
    public object Replace(Account account, BindDeviceRequest body)
    {
        var fingerprint = RequireFingerprint(body.DeviceFingerprint);
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            account.Device = new Device(Guid.NewGuid(), fingerprint, body.DeviceName?.Trim() ?? "", body.Platform ?? "", body.AppVersion ?? "", now) { LastSeenAtUtc = now };
            return Status(account, fingerprint, account.Device.Name);
        }
    }

    public object Redeem(RedeemRequest body) =>
        throw new CloudRefusal(400, "redeem_code_invalid", "The licence code is not valid. This service does not sell or grant memberships.");

    public List<object> Strategies(Account account)
    {
        RequireCloudSync(account);
        lock (_gate)
            return account.Assets.Select(AssetDto).ToList();
    }

    public object UploadStrategy(Account account, StrategyUploadRequest body)
    {
        RequireCloudSync(account);
        if (string.IsNullOrWhiteSpace(body.Name) || string.IsNullOrEmpty(body.PackageContent))
            throw new CloudRefusal(400, "strategy_invalid", "A strategy needs a name and package content.");
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            var asset = body.AssetId is { } id ? account.Assets.FirstOrDefault(a => a.Id == id) ?? throw new CloudRefusal(404, "strategy_not_found", "No such strategy asset.") : null;
            if (asset is null)
            {
                var newId = Guid.NewGuid();
                asset = new Asset { Id = newId, AssetKey = $"{new string(body.Name.Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray())}-{newId.ToString("N")[..8]}" };
                account.Assets.Add(asset);
            }
            asset.Name = body.Name.Trim();
            asset.Summary = body.Summary ?? "";
            asset.StrategyType = body.StrategyType ?? "";
            asset.Visibility = body.Visibility ?? "private";
            asset.Status = body.Status ?? "published";
            asset.RequiresMembership = body.RequiresMembership;
            asset.UpdatedAtUtc = now;
            var version = new Version(Guid.NewGuid(), asset.Versions.Count + 1, body.VersionLabel, "published", now, body.ChangeLog ?? "", body.PackageContent, body.MetadataJson ?? "");
            asset.Versions.Add(version);
            return new { assetId = asset.Id, versionId = version.Id, assetKey = asset.AssetKey, versionNumber = version.Number, versionLabel = version.Label ?? "" };
        }
    }

    public object DownloadToken(Account account, Guid assetId, DownloadTokenRequest? body)
    {
        RequireCloudSync(account);
        lock (_gate)
        {
            var asset = account.Assets.FirstOrDefault(a => a.Id == assetId) ?? throw new CloudRefusal(404, "strategy_not_found", "No such strategy asset.");
            var version = (body?.VersionId is { } v ? asset.Versions.FirstOrDefault(x => x.Id == v) : asset.Versions.LastOrDefault())
                ?? throw new CloudRefusal(404, "strategy_version_not_found", "No such strategy version.");
            return new { assetId = asset.Id, versionId = version.Id, token = Token(24), expiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(5) };
        }
    }

    /// <summary>Resolves the Bearer token; an unknown or expired one is a 401 with its own code.</summary>
    public Account Authenticate(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        lock (_gate)
        {
            if (token.Length == 0 || !_sessions.TryGetValue(token, out var session))
                throw new CloudRefusal(401, "access_token_invalid", "A valid Bearer access token is required.");
            if (session.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            {
                _sessions.Remove(token);
                throw new CloudRefusal(401, "access_token_expired", "The access token has expired; refresh it.");
            }
            return session.Account;
        }
    }

    /// <summary>The stand-in never grants membership, so every account reads as free and unpaid.</summary>
    public static object Membership(Account account) => new
    {
        isMember = false, tier = "free", planCode = "free", planName = "免费版", expiresAtUtc = (DateTimeOffset?)null,
        maxDevices = MaxDevices(account), allowMultiBots = false, allowAdvancedStatistics = false, allowAdvancedStrategies = false,
        allowStrategyCloudSync = AllowsCloudSync(account), maxBotSymbolsPerBot = 1
    };

    public static object Profile(Account a) =>
        new { id = a.Id, email = a.Email, displayName = a.DisplayName, avatarUrl = a.AvatarUrl, status = "active", createdAtUtc = a.CreatedAtUtc, lastLoginAtUtc = a.LastLoginAtUtc };

    private static int MaxDevices(Account account) => 1;

    /// <summary>Free plan: no strategy cloud sync. Membership reports the same value.</summary>
    private static bool AllowsCloudSync(Account account) => false;

    private static void RequireCloudSync(Account account)
    {
        if (!AllowsCloudSync(account))
            throw new CloudRefusal(403, "membership_required", "Strategy cloud sync needs a membership; this account is on the free plan.");
    }

    private object Status(Account account, string fingerprint, string name)
    {
        var bound = account.Device;
        var status = bound is null ? "unbound" : bound.Fingerprint == fingerprint ? "bound_current" : "bound_other";
        var mine = status == "bound_current" ? 1 : 0;
        return new
        {
            deviceFingerprint = fingerprint, deviceName = name, deviceStatus = status, status,
            isBoundToCurrentAccount = mine, isCurrentDeviceBound = mine,
            currentDeviceFingerprint = fingerprint, currentDeviceName = name,
            boundDeviceName = bound?.Name, boundAtUtc = bound?.BoundAtUtc, lastSeenAtUtc = bound?.LastSeenAtUtc, lastActiveAtUtc = bound?.LastSeenAtUtc,
            maxDeviceCount = MaxDevices(account), boundDeviceCount = bound is null ? 0 : 1
        };
    }

    /// <summary>Tokens of one sign-in share a family, so logout ends the access tokens issued along the way.</summary>
    private object Issue(Account account, string? deviceId, Guid? family = null)
    {
        var now = DateTimeOffset.UtcNow;
        family ??= Guid.NewGuid();
        var access = Token(32);
        var refresh = Token(32);
        _sessions[access] = new Session(account, family.Value, now + AccessLifetime);
        _refreshGrants[refresh] = new RefreshGrant(account, family.Value, deviceId, now + RefreshLifetime);
        return new { accessToken = access, expiresAtUtc = now + AccessLifetime, refreshToken = refresh, refreshTokenExpiresAtUtc = now + RefreshLifetime, user = Profile(account), membership = Membership(account) };
    }

    private void RevokeFamily(Guid family)
    {
        foreach (var key in _sessions.Where(s => s.Value.Family == family).Select(s => s.Key).ToList()) _sessions.Remove(key);
        foreach (var key in _refreshGrants.Where(g => g.Value.Family == family).Select(g => g.Key).ToList()) _refreshGrants.Remove(key);
    }

    private void RevokeAccount(Account account)
    {
        foreach (var key in _sessions.Where(s => s.Value.Account == account).Select(s => s.Key).ToList()) _sessions.Remove(key);
        foreach (var key in _refreshGrants.Where(g => g.Value.Account == account).Select(g => g.Key).ToList()) _refreshGrants.Remove(key);
    }

    private void TakeCode(string key, string? given)
    {
        if (!_codes.TryGetValue(key, out var entry) || entry.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            throw new CloudRefusal(400, "verification_code_expired", "No valid verification code for this e-mail; ask for a new one.");
        if (!CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(given?.Trim() ?? ""), System.Text.Encoding.UTF8.GetBytes(entry.Code)))
        {
            if (++entry.Attempts >= MaxCodeAttempts) _codes.Remove(key);
            throw new CloudRefusal(400, "verification_code_invalid", "The verification code is wrong.");
        }
        _codes.Remove(key);
    }

    private static string RequireEmail(string? email)
    {
        email = email?.Trim() ?? "";
        if (email.Length is < 3 or > 254 || email.IndexOf('@') is < 1 || email.EndsWith('@'))
            throw new CloudRefusal(400, "email_invalid", "A valid e-mail address is required.");
        return email.ToLowerInvariant();
    }

    private static string RequirePassword(string? password) =>
        password is { Length: >= 8 and <= 128 } ? password : throw new CloudRefusal(400, "password_invalid", "The password must be 8 to 128 characters.");

    private static string RequireFingerprint(string? fingerprint) =>
        string.IsNullOrWhiteSpace(fingerprint) ? throw new CloudRefusal(400, "device_fingerprint_missing", "A device fingerprint is required.") : fingerprint.Trim();

    private static string Token(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32));
    }

    private static bool Verify(string password, string stored)
    {
        var parts = stored.Split(':');
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[0]), 100_000, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parts[1]));
    }

    internal sealed class Account
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Email { get; init; } = "";
        public string DisplayName { get; set; } = "";
        public string? AvatarUrl { get; set; }
        public string PasswordHash { get; set; } = "";
        public DateTimeOffset CreatedAtUtc { get; init; }
        public DateTimeOffset? LastLoginAtUtc { get; set; }
        public Device? Device { get; set; }
        public List<Asset> Assets { get; } = [];
    }

    internal sealed record Device(Guid Id, string Fingerprint, string Name, string Platform, string AppVersion, DateTimeOffset BoundAtUtc)
    {
        public DateTimeOffset LastSeenAtUtc { get; set; }
    }

    internal sealed class Asset
    {
        public Guid Id { get; init; }
        public string AssetKey { get; init; } = "";
        public string Name { get; set; } = "";
        public string Summary { get; set; } = "";
        public string StrategyType { get; set; } = "";
        public string Visibility { get; set; } = "";
        public string Status { get; set; } = "";
        public bool RequiresMembership { get; set; }
        public DateTimeOffset UpdatedAtUtc { get; set; }
        public List<Version> Versions { get; } = [];
    }

    internal sealed record Version(Guid Id, int Number, string? Label, string Status, DateTimeOffset CreatedAtUtc, string ChangeLog, string PackageContent, string MetadataJson);

    private sealed class EmailCode(string code, DateTimeOffset sentAtUtc, DateTimeOffset expiresAtUtc)
    {
        public string Code { get; } = code;
        public DateTimeOffset SentAtUtc { get; } = sentAtUtc;
        public DateTimeOffset ExpiresAtUtc { get; } = expiresAtUtc;
        public int Attempts { get; set; }
    }

    private sealed record Session(Account Account, Guid Family, DateTimeOffset ExpiresAtUtc);

    private sealed record RefreshGrant(Account Account, Guid Family, string? DeviceId, DateTimeOffset ExpiresAtUtc);

    private sealed record Avatar(byte[]? Bytes, string ContentType);

    private static object AssetDto(Asset a)
    {
        var latest = a.Versions.LastOrDefault();
        return new
        {
            id = a.Id, assetKey = a.AssetKey, name = a.Name, summary = a.Summary, strategyType = a.StrategyType, visibility = a.Visibility,
            status = a.Status, requiresMembership = a.RequiresMembership, canDownload = latest is not null, updatedAtUtc = a.UpdatedAtUtc,
            latestVersion = latest is null ? null : new { id = latest.Id, versionNumber = latest.Number, versionLabel = latest.Label, status = latest.Status, createdAtUtc = latest.CreatedAtUtc, publishedAtUtc = (DateTimeOffset?)latest.CreatedAtUtc }
        };
    }
}
