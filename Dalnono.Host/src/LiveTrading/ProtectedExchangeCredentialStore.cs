/*
 * Keeps exchange API credentials in memory, keyed by credential id ignoring case, and mirrors them
 * to a JSON file in which each record's key, secret and passphrase are encrypted by an ASP.NET
 * Core data protector. The constructor loads the file once; after that, reads go straight to the
 * dictionary, while upserts, soft deletes and validation updates take a single-slot semaphore,
 * replace the whole record and rewrite the full file. An upsert merges request fields over the
 * stored record, requires secrets unless preservation is asked for, and rejects a second enabled
 * credential with the same key fingerprint for the same exchange and environment. Callers get
 * either masked summaries or, for enabled records of the requested exchange, the decrypted
 * credential.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Dalnono.Domain.Common;
using Dalnono.LiveTrading.Abstractions;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace Dalnono.Host.LiveTrading;

public sealed class ProtectedExchangeCredentialStore : ILiveExecutionCredentialProvider
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching; the same options
    /// are used for the file, the encrypted secret JSON and the capabilities JSON, so changing them
    /// changes how existing files are read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _filePath;
    private readonly IDataProtector _protector;
    /// <summary>
    /// Null when no fingerprint options are supplied; it is passed as is to the fingerprint
    /// computation.
    /// </summary>
    private readonly string? _fingerprintSecret;
    /// <summary>
    /// Serializes the read-merge-write of each mutation together with its file write; readers do
    /// not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keys ignore case, so "Main" and "main" address the same record.
    /// </summary>
    private readonly ConcurrentDictionary<string, ProtectedExchangeCredentialRecord> _credentials =
        new(StringComparer.OrdinalIgnoreCase);

    public ProtectedExchangeCredentialStore(
        IDataProtectionProvider dataProtectionProvider,
        IOptions<CredentialFingerprintOptions>? fingerprintOptions = null,
        string? filePath = null)
    {
        var appDataDirectory = new Dalnono.Infrastructure.RuntimePaths.DalnonoRuntimePaths().AppDataRoot;
        _filePath = string.IsNullOrWhiteSpace(filePath)
            ? Path.Combine(appDataDirectory, "live_credentials.protected.json")
            : filePath;
        // Data protection ties payloads to this purpose string, so a different string here would
        // make every stored SecretPayload fail to decrypt.
        _protector = dataProtectionProvider.CreateProtector("Dalnono.LiveTrading.ExchangeCredentials.v1");
        _fingerprintSecret = fingerprintOptions?.Value?.Secret;

        // Loading in the constructor means an unreadable credential file makes construction itself
        // throw.
        LoadFromDisk();
    }

    /// <summary>
    /// Returns null for a blank or unknown id; the id is trimmed first, and disabled records are
    /// still returned.
    /// </summary>
    public ExchangeCredentialSummary? GetSummary(string credentialId)
    {
        if (string.IsNullOrWhiteSpace(credentialId))
            return null;

        return _credentials.TryGetValue(credentialId.Trim(), out var record)
            ? ToSummary(record)
            : null;
    }

    public IReadOnlyList<ExchangeCredentialSummary> GetAllSummaries()
    {
        // Newest UpdatedAt comes first, with ties ordered by id ignoring case; disabled records
        // are included.
        return _credentials.Values
            .OrderByDescending(item => item.UpdatedAt)
            .ThenBy(item => item.CredentialId, StringComparer.OrdinalIgnoreCase)
            .Select(ToSummary)
            .ToList();
    }

    /// <summary>
    /// Returns null when the id is blank or unknown, the record is disabled, or its exchange
    /// differs from executionMode ignoring case; a null executionMode fails that comparison, so the
    /// later Trim never sees null.
    /// </summary>
    public LiveExecutionCredential? GetCredential(string credentialId, string executionMode)
    {
        if (string.IsNullOrWhiteSpace(credentialId))
            return null;

        if (!_credentials.TryGetValue(credentialId.Trim(), out var record))
            return null;

        if (!record.IsEnabled || !string.Equals(record.Exchange, executionMode, StringComparison.OrdinalIgnoreCase))
            return null;

        // Decrypts on every call; a payload that the protector cannot decrypt throws instead of
        // returning null.
        var secret = Unprotect(record.SecretPayload);
        var environment = ResolveEnvironment(record);
        var marketType = ResolveMarketType(record);
        var capabilities = DeserializeCapabilities(record);

        return new LiveExecutionCredential(
            record.CredentialId,
            executionMode.Trim(),
            secret.ApiKey,
            secret.ApiSecret,
            secret.Passphrase,
            record.UseDemoTrading,
            record.UseBinanceTestnet,
            environment,
            marketType,
            record.CanRead,
            record.CanTrade,
            record.IsEnabled,
            capabilities);
    }

    /// <summary>
    /// Applies the same merge rules as UpsertAsync so a candidate can be checked before it is
    /// saved, but it takes no lock, runs no duplicate check, stores nothing and leaves capabilities
    /// null.
    /// </summary>
    public LiveExecutionCredential BuildCredentialForValidation(UpsertExchangeCredentialRequest request)
    {
        var credentialId = request.ResolveCredentialId();
        // When the id is unknown, existing stays null and every value falls back to request values
        // or defaults.
        _credentials.TryGetValue(credentialId, out var existing);
        var existingSecret = existing is null ? null : Unprotect(existing.SecretPayload);
        // Example: a blank ApiKey with PreserveExistingSecrets true and a stored key yields the
        // stored key; with false it throws "ApiKey is required for this exchange credential."
        var apiKey = ResolveSecret(request.ApiKey, existingSecret?.ApiKey, request.PreserveExistingSecrets, "ApiKey");
        var apiSecret = ResolveSecret(request.ApiSecret, existingSecret?.ApiSecret, request.PreserveExistingSecrets, "ApiSecret");
        var exchange = ResolveExchange(request.Exchange);
        // Only okx carries a passphrase; for binance it is null whatever the request holds.
        var passphrase = exchange == "okx"
            ? ResolveSecret(request.Passphrase, existingSecret?.Passphrase, request.PreserveExistingSecrets, "Passphrase")
            : null;
        return new LiveExecutionCredential(
            credentialId,
            exchange,
            apiKey,
            apiSecret,
            passphrase,
            ResolveUseDemoTrading(request, existing),
            ResolveUseBinanceTestnet(request, existing),
            ResolveEnvironment(request, existing),
            ResolveMarketType(request, existing),
            request.CanRead ?? existing?.CanRead ?? true,
            request.CanTrade ?? existing?.CanTrade ?? false,
            request.IsEnabled ?? existing?.IsEnabled ?? true,
            null);
    }

    public async ValueTask<ExchangeCredentialSummary> UpsertAsync(
        UpsertExchangeCredentialRequest request,
        CancellationToken cancellationToken = default)
    {
        var credentialId = request.ResolveCredentialId();

        // The existing record is read only after the gate is held, so two concurrent upserts of
        // one id cannot both merge over the same stale record.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            _credentials.TryGetValue(credentialId, out var existing);
            var existingSecret = existing is null ? null : Unprotect(existing.SecretPayload);
            var exchange = ResolveExchange(request.Exchange);
            var environment = ResolveEnvironment(request, existing);
            var marketType = ResolveMarketType(request, existing);

            var apiKey = ResolveSecret(request.ApiKey, existingSecret?.ApiKey, request.PreserveExistingSecrets, "ApiKey");
            var apiSecret = ResolveSecret(request.ApiSecret, existingSecret?.ApiSecret, request.PreserveExistingSecrets, "ApiSecret");
            var passphrase = exchange == "okx"
                ? ResolveSecret(request.Passphrase, existingSecret?.Passphrase, request.PreserveExistingSecrets, "Passphrase")
                : null;

            // The fingerprint comes from the resolved key plus the optional secret; the stored
            // fingerprint is kept only when none is computed.
            string? apiKeyFingerprint = string.IsNullOrWhiteSpace(apiKey)
                ? null
                : ExchangeCredentialFingerprint.Compute(apiKey, _fingerprintSecret);
            apiKeyFingerprint ??= existing?.ApiKeyFingerprint;
            // Runs before any state changes, so a rejected duplicate leaves both the dictionary
            // and the file as they were.
            EnsureNoDuplicateEnabledCredential(credentialId, exchange, environment, apiKeyFingerprint);
            // Request capabilities replace the stored ones; when the request has none, the stored
            // JSON is read back and rewritten, and stored JSON that cannot be parsed becomes null.
            var serializedCapabilities = SerializeCapabilities(request.Capabilities ?? DeserializeCapabilities(existing));

            // A blank label keeps the stored one; a new label is trimmed.
            var label = string.IsNullOrWhiteSpace(request.Label) ? existing?.Label : request.Label.Trim();
            var now = DateTimeOffset.UtcNow;

            // The secret payload is always re-encrypted, even when every secret was preserved;
            // CreatedAt survives, UpdatedAt becomes now, and the validation fields carry over
            // unchanged.
            var record = new ProtectedExchangeCredentialRecord(
                credentialId,
                exchange,
                string.IsNullOrWhiteSpace(label) ? null : label,
                Protect(new ProtectedExchangeCredentialSecret(apiKey, apiSecret, passphrase)),
                MaskApiKey(apiKey),
                ResolveUseDemoTrading(request, existing),
                ResolveUseBinanceTestnet(request, existing),
                existing?.CreatedAt ?? now,
                now,
                FormatEnvironment(environment),
                FormatMarketType(marketType),
                request.CanRead ?? existing?.CanRead ?? true,
                request.CanTrade ?? existing?.CanTrade ?? false,
                request.IsEnabled ?? existing?.IsEnabled ?? true,
                existing?.LastValidatedAt,
                existing?.LastValidationError,
                2,
                apiKeyFingerprint,
                serializedCapabilities);

            _credentials[credentialId] = record;
            // PersistAsync writes the whole dictionary, so it must follow the assignment for the
            // new record to reach the file.
            await PersistAsync(cancellationToken);
            return ToSummary(record);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Soft delete: the record only becomes disabled and stays in the file and in summaries; the
    /// result is true only when an enabled record was disabled, and unknown or already disabled ids
    /// return false without a write.
    /// </summary>
    public async ValueTask<bool> DeleteAsync(string credentialId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(credentialId))
            return false;

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var normalizedId = credentialId.Trim();
            var disabled = false;
            if (_credentials.TryGetValue(normalizedId, out var record) && record.IsEnabled)
            {
                _credentials[normalizedId] = record with
                {
                    IsEnabled = false,
                    UpdatedAt = DateTimeOffset.UtcNow
                };
                disabled = true;
                await PersistAsync(cancellationToken);
            }

            return disabled;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// This overload never supplies capabilities, so the stored capabilities stay as they are.
    /// </summary>
    public async ValueTask UpdateValidationAsync(
        string credentialId,
        ExchangeCredentialValidationResult result,
        CancellationToken cancellationToken = default)
    {
        await ApplyValidationAsync(
            credentialId,
            result.IsValid,
            result.Message,
            discoveredCapabilities: null,
            cancellationToken);
    }

    /// <summary>
    /// Passes on discovered capabilities, which replace the stored ones when not null.
    /// </summary>
    public async ValueTask UpdateValidationAsync(
        string credentialId,
        ExchangeCredentialValidationOutcome outcome,
        CancellationToken cancellationToken = default)
    {
        await ApplyValidationAsync(
            credentialId,
            outcome.IsValid,
            outcome.Message,
            outcome.DiscoveredCapabilities,
            cancellationToken);
    }

    /// <summary>
    /// Blank or unknown ids are ignored without error. Success sets LastValidatedAt to now and
    /// clears the error; failure keeps the previous LastValidatedAt and stores the message.
    /// UpdatedAt moves either way, which brings the record to the front of GetAllSummaries.
    /// </summary>
    private async Task ApplyValidationAsync(
        string credentialId,
        bool isValid,
        string? message,
        CredentialCapabilities? discoveredCapabilities,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(credentialId))
            return;

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var normalizedId = credentialId.Trim();
            if (!_credentials.TryGetValue(normalizedId, out var record))
                return;

            var capabilitiesJson = discoveredCapabilities is not null
                ? SerializeCapabilities(discoveredCapabilities)
                : record.CapabilitiesJson;

            _credentials[normalizedId] = record with
            {
                LastValidatedAt = isValid ? DateTimeOffset.UtcNow : record.LastValidatedAt,
                LastValidationError = isValid ? null : message,
                UpdatedAt = DateTimeOffset.UtcNow,
                CapabilitiesJson = capabilitiesJson
            };

            await PersistAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A missing file leaves the store empty; duplicate ids in the file collapse, and the later
    /// entry wins.
    /// </summary>
    private void LoadFromDisk()
    {
        if (!File.Exists(_filePath))
            return;

        try
        {
            var records = JsonSerializer.Deserialize<List<ProtectedExchangeCredentialRecord>>(
                File.ReadAllText(_filePath),
                JsonOptions);

            // A file holding JSON null lands here; the exception filter below lets this message
            // through without wrapping it.
            if (records is null)
                throw new InvalidOperationException("Credential file is empty or invalid: " + _filePath + ".");

            foreach (var record in records)
                _credentials[record.CredentialId] = record;
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            throw new InvalidOperationException(
                "Credential file exists but is corrupted or unreadable: " + _filePath +
                ". Restore from backup or delete the file to recreate credentials.",
                ex);
        }
    }

    /// <summary>
    /// Every caller holds the gate. Records are written oldest UpdatedAt first, then by id, so the
    /// same data always produces the same file order.
    /// </summary>
    private async Task PersistAsync(CancellationToken cancellationToken)
    {
        var records = _credentials.Values
            .OrderBy(item => item.UpdatedAt)
            .ThenBy(item => item.CredentialId, StringComparer.OrdinalIgnoreCase)
            .ToList();

        await AtomicFileWriter.WriteJsonAsync(_filePath, records, JsonOptions, createBackup: false, cancellationToken);
    }

    /// <summary>
    /// The secret object is serialized to JSON and the whole string is encrypted, so key, secret
    /// and passphrase share one payload.
    /// </summary>
    private string Protect(ProtectedExchangeCredentialSecret secret)
    {
        var json = JsonSerializer.Serialize(secret, JsonOptions);
        return _protector.Protect(json);
    }

    private ProtectedExchangeCredentialSecret Unprotect(string payload)
    {
        // The data protection API throws when the payload was tampered with or was protected by
        // keys or a purpose it cannot use; decrypted JSON of null becomes an
        // InvalidOperationException.
        var unprotected = _protector.Unprotect(payload);
        return JsonSerializer.Deserialize<ProtectedExchangeCredentialSecret>(unprotected, JsonOptions)
               ?? throw new InvalidOperationException("Credential payload is invalid.");
    }

    /// <summary>
    /// A non-blank incoming value wins after trimming; the stored value is used only when
    /// preservation is requested and it is non-blank; otherwise the call throws with the field name
    /// in the message.
    /// </summary>
    private static string ResolveSecret(string? incoming, string? existing, bool preserveExisting, string fieldName)
    {
        if (!string.IsNullOrWhiteSpace(incoming))
            return incoming.Trim();

        if (preserveExisting && !string.IsNullOrWhiteSpace(existing))
            return existing.Trim();

        throw new InvalidOperationException($"{fieldName} is required for this exchange credential.");
    }

    /// <summary>
    /// Builds the summary without decrypting anything; environment and market type go through the
    /// record resolvers, so records stored without those fields still report derived values.
    /// </summary>
    private static ExchangeCredentialSummary ToSummary(ProtectedExchangeCredentialRecord record) => new(
        record.CredentialId,
        record.Exchange,
        record.Label,
        record.MaskedApiKey,
        record.UseDemoTrading,
        record.UseBinanceTestnet,
        record.CreatedAt,
        record.UpdatedAt,
        FormatEnvironment(ResolveEnvironment(record)),
        FormatMarketType(ResolveMarketType(record)),
        record.CanRead,
        record.CanTrade,
        record.IsEnabled,
        record.LastValidatedAt,
        record.LastValidationError,
        record.ApiKeyFingerprint,
        DeserializeCapabilities(record));

    /// <summary>
    /// Skipped when there is no fingerprint. The record's own id and disabled records are excluded,
    /// and fingerprints compare ordinally. Example: two enabled binance Live records with different
    /// ids and the same key fingerprint throw, while the same key on Testnet is allowed.
    /// </summary>
    private void EnsureNoDuplicateEnabledCredential(
        string credentialId,
        string exchange,
        ExchangeEnvironment environment,
        string? apiKeyFingerprint)
    {
        if (string.IsNullOrWhiteSpace(apiKeyFingerprint))
            return;

        var duplicate = _credentials.Values.FirstOrDefault(item =>
            item.IsEnabled &&
            !string.Equals(item.CredentialId, credentialId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(item.Exchange, exchange, StringComparison.OrdinalIgnoreCase) &&
            ResolveEnvironment(item) == environment &&
            string.Equals(
                item.ApiKeyFingerprint,
                apiKeyFingerprint,
                StringComparison.Ordinal));

        if (duplicate is not null)
        {
            throw new InvalidOperationException(
                $"An enabled {exchange} {FormatEnvironment(environment)} credential with the same API key already exists.");
        }
    }

    private static string ResolveExchange(string exchange)
    {
        // Trimmed and compared ignoring case, so " Binance " becomes "binance"; any value other
        // than the two supported exchanges throws.
        var normalized = exchange.Trim().ToLowerInvariant();
        const string binance = "binance";
        const string okx = "okx";
        return normalized switch
        {
            binance => binance,
            okx => okx,
            _ => throw new InvalidOperationException($"Unsupported exchange '{exchange}'.")
        };
    }

    /// <summary>
    /// True when the resolved environment is Demo or when the request or stored demo flag is set,
    /// so the flag can be true even when the environment resolves to Live.
    /// </summary>
    private static bool ResolveUseDemoTrading(UpsertExchangeCredentialRequest request, ProtectedExchangeCredentialRecord? existing)
    {
        return ResolveEnvironment(request, existing) == ExchangeEnvironment.Demo ||
               (request.UseDemoTrading ?? existing?.UseDemoTrading ?? false);
    }

    /// <summary>
    /// Derived only from the exchange and the resolved environment; the request's testnet flag
    /// matters only through the environment fallback.
    /// </summary>
    private static bool ResolveUseBinanceTestnet(UpsertExchangeCredentialRequest request, ProtectedExchangeCredentialRecord? existing)
    {
        return ResolveExchange(request.Exchange) == "binance" &&
               ResolveEnvironment(request, existing) == ExchangeEnvironment.Testnet;
    }

    /// <summary>
    /// Precedence runs from the request's Environment text, to the stored Environment text, to the
    /// demo flag, to the testnet flag, and finally to Live. Example: no request Environment over a
    /// stored "Testnet" gives Testnet even if the request sets UseDemoTrading.
    /// </summary>
    private static ExchangeEnvironment ResolveEnvironment(
        UpsertExchangeCredentialRequest request,
        ProtectedExchangeCredentialRecord? existing)
    {
        if (!string.IsNullOrWhiteSpace(request.Environment))
            return ParseEnvironment(request.Environment);

        if (existing is not null && !string.IsNullOrWhiteSpace(existing.Environment))
            return ParseEnvironment(existing.Environment);

        if (request.UseDemoTrading ?? existing?.UseDemoTrading ?? false)
            return ExchangeEnvironment.Demo;

        return request.UseBinanceTestnet ?? existing?.UseBinanceTestnet ?? false
            ? ExchangeEnvironment.Testnet
            : ExchangeEnvironment.Live;
    }

    /// <summary>
    /// Record-only variant for records saved without Environment text; it falls back to the stored
    /// demo and testnet flags.
    /// </summary>
    private static ExchangeEnvironment ResolveEnvironment(ProtectedExchangeCredentialRecord record)
    {
        if (!string.IsNullOrWhiteSpace(record.Environment))
            return ParseEnvironment(record.Environment);

        if (record.UseDemoTrading)
            return ExchangeEnvironment.Demo;

        return record.UseBinanceTestnet
            ? ExchangeEnvironment.Testnet
            : ExchangeEnvironment.Live;
    }

    /// <summary>
    /// Request text wins, then stored text; with neither, okx defaults to Swap and binance to Spot.
    /// ResolveExchange throws for any other exchange.
    /// </summary>
    private static ExchangeMarketType ResolveMarketType(
        UpsertExchangeCredentialRequest request,
        ProtectedExchangeCredentialRecord? existing)
    {
        if (!string.IsNullOrWhiteSpace(request.MarketType))
            return ParseMarketType(request.MarketType);

        if (existing is not null && !string.IsNullOrWhiteSpace(existing.MarketType))
            return ParseMarketType(existing.MarketType);

        return ResolveExchange(request.Exchange) == "okx"
            ? ExchangeMarketType.Swap
            : ExchangeMarketType.Spot;
    }

    /// <summary>
    /// The record fallback compares the exchange ignoring case and treats anything other than okx
    /// as Spot.
    /// </summary>
    private static ExchangeMarketType ResolveMarketType(ProtectedExchangeCredentialRecord record)
    {
        if (!string.IsNullOrWhiteSpace(record.MarketType))
            return ParseMarketType(record.MarketType);

        return string.Equals(record.Exchange, "okx", StringComparison.OrdinalIgnoreCase)
            ? ExchangeMarketType.Swap
            : ExchangeMarketType.Spot;
    }

    /// <summary>
    /// Unknown text throws, so a bad stored Environment string also makes summaries and credential
    /// lookups for that record throw.
    /// </summary>
    private static ExchangeEnvironment ParseEnvironment(string value)
    {
        return value.Trim().ToLowerInvariant() switch
        {
            "live" => ExchangeEnvironment.Live,
            "testnet" => ExchangeEnvironment.Testnet,
            "demo" or "simulated" or "simulation" => ExchangeEnvironment.Demo,
            _ => throw new InvalidOperationException($"Unsupported exchange environment '{value}'.")
        };
    }

    /// <summary>
    /// Several spellings map to one market type; for example "um" and "usdtm" both give
    /// UsdmFutures.
    /// </summary>
    private static ExchangeMarketType ParseMarketType(string value)
    {
        return value.Trim().ToLowerInvariant() switch
        {
            "spot" => ExchangeMarketType.Spot,
            "usdm" or "um" or "usdmfutures" or "usdsmfutures" or "usdtm" => ExchangeMarketType.UsdmFutures,
            "cm" or "coinmfutures" or "coinm" => ExchangeMarketType.CoinmFutures,
            "swap" => ExchangeMarketType.Swap,
            _ => throw new InvalidOperationException($"Unsupported exchange market type '{value}'.")
        };
    }

    /// <summary>
    /// The stored names parse back to the same values once lowercased: "Live" becomes "live", so
    /// saved records round-trip through ParseEnvironment.
    /// </summary>
    private static string FormatEnvironment(ExchangeEnvironment environment) => environment switch
    {
        ExchangeEnvironment.Live => "Live",
        ExchangeEnvironment.Testnet => "Testnet",
        ExchangeEnvironment.Demo => "Demo",
        _ => environment.ToString()
    };

    /// <summary>
    /// Likewise "UsdmFutures" lowercases to "usdmfutures" and "CoinmFutures" to "coinmfutures",
    /// both of which ParseMarketType accepts.
    /// </summary>
    private static string FormatMarketType(ExchangeMarketType marketType) => marketType switch
    {
        ExchangeMarketType.Spot => "Spot",
        ExchangeMarketType.UsdmFutures => "UsdmFutures",
        ExchangeMarketType.CoinmFutures => "CoinmFutures",
        ExchangeMarketType.Swap => "Swap",
        _ => marketType.ToString()
    };

    /// <summary>
    /// Examples: "abcdefghijkl" gives "abcd***ijkl", "abc" gives "ab***" and "a" gives "a***"; keys
    /// of eight characters or fewer show only a prefix, so the shown head and tail never cover the
    /// whole key.
    /// </summary>
    private static string MaskApiKey(string? apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            return "not-set";

        var normalized = apiKey.Trim();
        if (normalized.Length <= 8)
            return normalized[..Math.Min(2, normalized.Length)] + "***";

        return normalized[..4] + "***" + normalized[^4..];
    }

    /// <summary>
    /// Any parse failure yields null, so bad capabilities JSON never breaks summaries or credential
    /// lookups.
    /// </summary>
    private static CredentialCapabilities? DeserializeCapabilities(ProtectedExchangeCredentialRecord? record)
    {
        if (record is null || string.IsNullOrWhiteSpace(record.CapabilitiesJson))
            return null;

        try
        {
            return JsonSerializer.Deserialize<CredentialCapabilities>(record.CapabilitiesJson, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null stays null, which leaves CapabilitiesJson unset on the record.
    /// </summary>
    private static string? SerializeCapabilities(CredentialCapabilities? capabilities)
    {
        return capabilities is null
            ? null
            : JsonSerializer.Serialize(capabilities, JsonOptions);
    }
}
