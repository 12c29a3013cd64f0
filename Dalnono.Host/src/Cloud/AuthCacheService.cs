using System.Text.Json;
using Dalnono.Domain.Common;
using Dalnono.Host.Cloud.Abstractions;
using Dalnono.Host.Cloud.Contracts;
using Dalnono.Infrastructure.RuntimePaths;
using Microsoft.AspNetCore.DataProtection;

namespace Dalnono.Host.Cloud;

/// <summary>
/// Keeps the last cloud sign-in on disk beside the other stores, so authorization survives a
/// restart and the offline grace window can work. The file is protected with the host's
/// data-protection keys because it holds tokens. Reads come from memory and complete synchronously.
/// </summary>
public sealed class AuthCacheService : IAuthCacheService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _filePath;
    private readonly IDataProtector _protector;
    private readonly ILogger<AuthCacheService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private AuthCacheRecord? _current;

    public AuthCacheService(
        DalnonoRuntimePaths runtimePaths,
        IDataProtectionProvider dataProtectionProvider,
        ILogger<AuthCacheService> logger)
    {
        _filePath = Path.Combine(runtimePaths.AppDataRoot, "cloud_auth_cache.protected.json");
        _protector = dataProtectionProvider.CreateProtector("Dalnono.Host.Cloud.AuthCache.v1");
        _logger = logger;
        _current = Load();
    }

    public ValueTask<AuthCacheRecord?> GetAsync(CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(Volatile.Read(ref _current));

    public async ValueTask SaveAsync(AuthCacheRecord record, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var payload = _protector.Protect(JsonSerializer.Serialize(record, JsonOptions));
            await AtomicFileWriter.WriteAllTextAsync(_filePath, payload, createBackup: false, cancellationToken);
            Volatile.Write(ref _current, record);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask ClearAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            Volatile.Write(ref _current, null);
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private AuthCacheRecord? Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            var json = _protector.Unprotect(File.ReadAllText(_filePath));
            return JsonSerializer.Deserialize<AuthCacheRecord>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            // An unreadable cache (other keys, damaged file) only means the user signs in again.
            _logger.LogWarning(ex, "Cloud auth cache at {Path} could not be read; starting signed out.", _filePath);
            return null;
        }
    }
}
