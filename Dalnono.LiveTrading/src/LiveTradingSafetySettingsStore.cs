using System.Text.Json;
using Dalnono.Domain.Common;
using Microsoft.Extensions.Options;
using Dalnono.LiveTrading.Configuration;

namespace Dalnono.LiveTrading;

public sealed class LiveTradingSafetySettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private const string DefaultEnglishConfirmationText = "ENABLE LIVE TRADING";
    private const string DefaultChineseConfirmationText = "确认开启实盘交易";

    private readonly string _filePath;
    private readonly IOptionsMonitor<LiveTradingExecutionOptions> _executionOptions;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private LiveTradingSafetySettingsRecord _settings;

    public LiveTradingSafetySettingsStore(IOptionsMonitor<LiveTradingExecutionOptions> executionOptions)
        : this(executionOptions, defaultFilePath: null)
    {
    }

    public LiveTradingSafetySettingsStore(
        IOptionsMonitor<LiveTradingExecutionOptions> executionOptions,
        string? defaultFilePath)
    {
        _executionOptions = executionOptions;
        // Blank or whitespace paths fall back to a per-user file under LocalApplicationData.
        if (!string.IsNullOrWhiteSpace(defaultFilePath))
        {
            _filePath = defaultFilePath;
        }
        else
        {
            var rootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalnono");
            _filePath = Path.Combine(rootPath, "live_trading_safety.json");
        }

        // A file that exists but cannot be read throws from the constructor rather than silently
        // reverting to option defaults.
        _settings = LoadFromDisk() ?? CreateFromOptions(executionOptions.CurrentValue.Safety);

        _executionOptions.OnChange(options =>
        {
            // This uses a blocking Wait because the OnChange callback is synchronous.
            _gate.Wait();
            try
            {
                // Option changes only replace settings that were never saved by UpdateAsync; once
                // UpdatedAt is set, the file wins over configuration.
                if (!_settings.UpdatedAt.HasValue)
                {
                    _settings = CreateFromOptions(options.Safety);
                }
            }
            finally
            {
                _gate.Release();
            }
        });
    }

    public LiveTradingSafetySettingsRecord Get() => _settings;

    public string ResolveExpectedConfirmationText(string? languageCode)
    {
        if (_settings.UseLocalizedConfirmationText)
        {
            return ResolveLocalizedConfirmationText(languageCode);
        }

        return string.IsNullOrWhiteSpace(_settings.ConfirmationText)
            ? DefaultEnglishConfirmationText
            : _settings.ConfirmationText.Trim();
    }

    public async ValueTask<LiveTradingSafetySettingsRecord> UpdateAsync(
        UpdateLiveTradingSafetySettingsRequest request,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A blank requested confirmation text keeps the current one instead of clearing it.
            var nextConfirmationText = string.IsNullOrWhiteSpace(request.ConfirmationText)
                ? _settings.ConfirmationText
                : request.ConfirmationText.Trim();
            var next = new LiveTradingSafetySettingsRecord(
                request.AllowRealTrading,
                request.AllowDerivativeTrading,
                request.RequireExplicitConfirmation,
                request.UseLocalizedConfirmationText,
                nextConfirmationText,
                DateTimeOffset.UtcNow);

            // The in-memory value is replaced before persisting and restored if the write throws,
            // so callers of Get never see settings that were not saved.
            var previous = _settings;
            _settings = next;
            try
            {
                await PersistAsync(cancellationToken);
            }
            catch
            {
                _settings = previous;
                throw;
            }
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
            var stored = JsonSerializer.Deserialize<StoredSafetySettingsPayload>(json, JsonOptions)
                ?? throw new InvalidOperationException(
                    $"Safety settings file is empty or invalid: {_filePath}.");

            var confirmationText = string.IsNullOrWhiteSpace(stored.ConfirmationText)
                ? DefaultEnglishConfirmationText
                : stored.ConfirmationText.Trim();
            // Older files without the flag are treated as localized only when their text equals
            // the English default, so a custom phrase stays in force.
            var useLocalizedConfirmationText = stored.UseLocalizedConfirmationText
                ?? string.Equals(confirmationText, DefaultEnglishConfirmationText, StringComparison.Ordinal);

            return new LiveTradingSafetySettingsRecord(
                stored.AllowRealTrading,
                stored.AllowDerivativeTrading ?? false,
                stored.RequireExplicitConfirmation ?? true,
                useLocalizedConfirmationText,
                confirmationText,
                stored.UpdatedAt);
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            throw new InvalidOperationException(
                $"Safety settings file exists but is corrupted or unreadable: {_filePath}. " +
                $"Restore from backup or delete the file to reset safety settings.", ex);
        }
    }

    private async Task PersistAsync(CancellationToken cancellationToken)
    {
        await AtomicFileWriter.WriteJsonAsync(_filePath, _settings, JsonOptions, createBackup: true, cancellationToken);
    }

    private static LiveTradingSafetySettingsRecord CreateFromOptions(ExecutionSafetyOptions safety)
        => new(
            safety.AllowRealTrading,
            safety.AllowDerivativeTrading,
            safety.RequireExplicitConfirmation,
            UseLocalizedConfirmationText: string.IsNullOrWhiteSpace(safety.ConfirmationText)
                || string.Equals(safety.ConfirmationText.Trim(), DefaultEnglishConfirmationText, StringComparison.Ordinal),
            string.IsNullOrWhiteSpace(safety.ConfirmationText) ? DefaultEnglishConfirmationText : safety.ConfirmationText.Trim(),
            null);

    private static string ResolveLocalizedConfirmationText(string? languageCode)
        => string.Equals(NormalizeLanguageCode(languageCode), "zh", StringComparison.OrdinalIgnoreCase)
            ? DefaultChineseConfirmationText
            : DefaultEnglishConfirmationText;

    private static string NormalizeLanguageCode(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            return "en";
        }

        var normalized = languageCode.Trim().ToLowerInvariant();
        // Any code starting with "zh", such as "zh-CN" or "ZH_tw", maps to Chinese; everything
        // else, including blank, maps to English.
        return normalized.StartsWith("zh", StringComparison.Ordinal) ? "zh" : "en";
    }
}

public sealed record LiveTradingSafetySettingsRecord(
    bool AllowRealTrading,
    bool AllowDerivativeTrading,
    bool RequireExplicitConfirmation,
    bool UseLocalizedConfirmationText,
    string ConfirmationText,
    DateTimeOffset? UpdatedAt,
    int SchemaVersion = 0);
