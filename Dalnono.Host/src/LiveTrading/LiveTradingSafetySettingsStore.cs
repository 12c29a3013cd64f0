/*
 * Keeps one set of live trading confirmation settings in memory. At construction they are loaded
 * from a JSON file under the local application data folder or, if that file is missing, unreadable
 * or null, built from the monitored execution options' Safety section. Get and
 * ResolveExpectedConfirmationText read the in-memory record. UpdateAsync builds a new record from
 * a request, swaps it in and writes it back to the file under a one-slot semaphore. Files with
 * missing nullable fields still load, with defaults filled in.
 */
using System.Text.Json;
using Dalnono.LiveTrading.Configuration;
using Microsoft.Extensions.Options;

namespace Dalnono.Host.LiveTrading;

/// <summary>
/// Persists UI-managed live trading confirmation requirements so operators can
/// adjust them without hand-editing JSON configuration files.
/// </summary>
public sealed class LiveTradingSafetySettingsStore
{
    private const string DefaultEnglishConfirmationText = "ENABLE LIVE TRADING";
    private const string DefaultChineseConfirmationText = "确认开启实盘交易";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so a file written
    /// from the record reads back into the payload type.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _filePath;
    private readonly IOptionsMonitor<LiveTradingExecutionOptions> _executionOptions;
    /// <summary>
    /// Always replaced whole. After construction only UpdateAsync reassigns it, and it restores the
    /// prior value when saving fails.
    /// </summary>
    private LiveTradingSafetySettingsRecord _settings;
    /// <summary>
    /// Admits one update at a time, so concurrent UpdateAsync calls cannot interleave their swap
    /// and file write.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LiveTradingSafetySettingsStore(
        IOptionsMonitor<LiveTradingExecutionOptions> executionOptions)
    {
        _executionOptions = executionOptions;
        var localAppData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        var root = Path.Combine(localAppData, "Dalnono");
        _filePath = Path.Combine(root, "live_trading_safety.json");
        // The options' CurrentValue is read only here, so option changes made after construction
        // do not reach the store.
        _settings = LoadFromDisk()
                    ?? CreateFromOptions(executionOptions.CurrentValue.Safety);
    }

    public LiveTradingSafetySettingsRecord Get() => _settings;

    public string ResolveExpectedConfirmationText(string languageCode)
    {
        // Localized mode ignores the stored text. For example, "zh-CN" returns the Chinese phrase
        // even when ConfirmationText holds a custom phrase.
        if (_settings.UseLocalizedConfirmationText)
        {
            return ResolveLocalizedConfirmationText(languageCode);
        }

        if (!string.IsNullOrWhiteSpace(_settings.ConfirmationText))
        {
            return _settings.ConfirmationText.Trim();
        }

        // Reached only when the stored text is empty or whitespace.
        return DefaultEnglishConfirmationText;
    }

    public async ValueTask<LiveTradingSafetySettingsRecord> UpdateAsync(
        UpdateLiveTradingSafetySettingsRequest request,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var useLocalized = request.UseLocalizedConfirmationText;
            // A blank request ConfirmationText keeps the current text instead of clearing it. A
            // client can therefore switch localized mode on and off without losing a custom
            // phrase.
            var updated = new LiveTradingSafetySettingsRecord(
                AllowRealTrading: request.AllowRealTrading,
                RequireExplicitConfirmation: request.RequireExplicitConfirmation,
                UseLocalizedConfirmationText: useLocalized,
                ConfirmationText: string.IsNullOrWhiteSpace(request.ConfirmationText)
                    ? _settings.ConfirmationText
                    : request.ConfirmationText.Trim(),
                UpdatedAt: DateTimeOffset.UtcNow);

            // The in-memory value is restored if the write throws, so callers of Get never see
            // settings that were not saved.
            var previous = _settings;
            _settings = updated;
            try
            {
                await PersistAsync(cancellationToken);
            }
            catch
            {
                _settings = previous;
                throw;
            }
            // Returns the record that was just written to disk.
            return _settings;
        }
        finally
        {
            _gate.Release();
        }
    }

    private LiveTradingSafetySettingsRecord? LoadFromDisk()
    {
        if (!File.Exists(_filePath))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(_filePath);
            var payload = JsonSerializer.Deserialize<StoredSafetySettingsPayload>(json, JsonOptions);
            if (payload is null)
            {
                return null;
            }

            // Blank or absent text is stored as the default English phrase, never as empty.
            var confirmationText = string.IsNullOrWhiteSpace(payload.ConfirmationText)
                ? DefaultEnglishConfirmationText
                : payload.ConfirmationText.Trim();
            // When the file has no localized flag, it is inferred from the text. A file without
            // text gets the default phrase and so true, while "GO LIVE" gives false. A missing
            // RequireExplicitConfirmation becomes true.
            var useLocalized = payload.UseLocalizedConfirmationText
                               ?? string.Equals(confirmationText, DefaultEnglishConfirmationText, StringComparison.Ordinal);
            return new LiveTradingSafetySettingsRecord(
                AllowRealTrading: payload.AllowRealTrading,
                RequireExplicitConfirmation: payload.RequireExplicitConfirmation ?? true,
                UseLocalizedConfirmationText: useLocalized,
                ConfirmationText: confirmationText,
                UpdatedAt: payload.UpdatedAt);
        }
        catch
        {
            // If the file is corrupt, fall back to configuration defaults rather
            // than crashing application bootstrap over a local settings file.
            return null;
        }
    }

    private async Task PersistAsync(CancellationToken cancellationToken)
    {
        var parent = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(parent))
        {
            Directory.CreateDirectory(parent);
        }

        // File.Create truncates any existing file, so each save rewrites the whole record.
        await using var stream = File.Create(_filePath);
        await JsonSerializer.SerializeAsync(stream, _settings, JsonOptions, cancellationToken);
    }

    /// <summary>
    /// Applies the same inference as LoadFromDisk: blank text or text equal to the default English
    /// phrase turns localized mode on, and blank text is replaced by that phrase. UpdatedAt stays
    /// null because nothing has been saved yet.
    /// </summary>
    private static LiveTradingSafetySettingsRecord CreateFromOptions(
        ExecutionSafetyOptions safety) =>
        new(
            AllowRealTrading: safety.AllowRealTrading,
            RequireExplicitConfirmation: safety.RequireExplicitConfirmation,
            UseLocalizedConfirmationText: string.IsNullOrWhiteSpace(safety.ConfirmationText)
                                          || string.Equals(safety.ConfirmationText.Trim(), DefaultEnglishConfirmationText, StringComparison.Ordinal),
            ConfirmationText: string.IsNullOrWhiteSpace(safety.ConfirmationText)
                ? DefaultEnglishConfirmationText
                : safety.ConfirmationText.Trim(),
            UpdatedAt: null);

    /// <summary>
    /// Picks the confirmation phrase for the requested UI language. Chinese
    /// clients see 确认开启实盘交易 while English clients see ENABLE LIVE TRADING.
    /// </summary>
    private static string ResolveLocalizedConfirmationText(string? languageCode)
    {
        var normalized = NormalizeLanguageCode(languageCode);
        return string.Equals(normalized, "zh", StringComparison.OrdinalIgnoreCase)
            ? DefaultChineseConfirmationText
            : DefaultEnglishConfirmationText;
    }

    private static string NormalizeLanguageCode(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            return "en";
        }

        var trimmed = languageCode.Trim().ToLowerInvariant();
        // Trimming and lowercasing come first, so "zh-TW" or " ZH-Hans " both map to zh. Every
        // other code maps to en.
        return trimmed.StartsWith("zh", StringComparison.Ordinal) ? "zh" : "en";
    }
}

/// <summary>
/// The shape that PersistAsync serializes, whose property names match StoredSafetySettingsPayload
/// for reading back.
/// </summary>
public sealed record LiveTradingSafetySettingsRecord(
    bool AllowRealTrading,
    bool RequireExplicitConfirmation,
    bool UseLocalizedConfirmationText,
    string ConfirmationText,
    DateTimeOffset? UpdatedAt);

public sealed record UpdateLiveTradingSafetySettingsRequest(
    bool AllowRealTrading,
    bool RequireExplicitConfirmation,
    bool UseLocalizedConfirmationText,
    string ConfirmationText);

/// <summary>
/// The nullable fields let files without those properties deserialize, and LoadFromDisk supplies
/// their defaults. AllowRealTrading is not nullable, so a missing value reads as false.
/// </summary>
internal sealed record StoredSafetySettingsPayload(
    bool AllowRealTrading,
    bool? RequireExplicitConfirmation,
    bool? UseLocalizedConfirmationText,
    string? ConfirmationText,
    DateTimeOffset? UpdatedAt);
