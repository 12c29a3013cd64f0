using System.Text.Json;

namespace Dalnono.LiveTrading.Messages;

/// <summary>
/// Loads trading messages from JSON resource files: the English file first,
/// then the file matching the configured language. Lookups fall back to the
/// English text when no localized entry exists.
///
/// JSON format:
/// <code>
/// { "trading.bot.started": "策略机器人 \"{0}\" 已启动。" }
/// </code>
/// The default resource directory is
/// <c>%LOCALAPPDATA%\Dalnono\Resources\</c>. Callers may supply an explicit
/// <paramref name="jsonDirectory"/> to pin the lookup path.
/// </summary>
public sealed class JsonTradingMessageProvider : ITradingMessageProvider
{
    /// <summary>
    /// The outer key is the message key and the inner key is the language code. Both are
    /// case-insensitive.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _messages = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _languageCode;

    public JsonTradingMessageProvider(string languageCode, string? jsonDirectory = null)
    {
        _languageCode = languageCode;
        var directory = jsonDirectory ?? GetDefaultResourceDirectory();
        // English loads first, so a localized file adds a second variant per key instead of
        // overwriting it. With languageCode "en", the second load rewrites the same entries.
        LoadFile(directory, "en");
        LoadFile(directory, languageCode);
    }

    public string LanguageCode => _languageCode;

    public bool IsChinese =>
        string.Equals(_languageCode, "zh", StringComparison.OrdinalIgnoreCase)
        || string.Equals(_languageCode, "zh-CN", StringComparison.OrdinalIgnoreCase)
        || string.Equals(_languageCode, "zh-TW", StringComparison.OrdinalIgnoreCase);

    public string? TryGet(string key, params object[] args)
    {
        if (!_messages.TryGetValue(key, out var variants))
        {
            return null;
        }

        string? template = null;
        // A null language code falls back to looking up English directly.
        if (variants.TryGetValue(_languageCode ?? "en", out var localized))
        {
            template = localized;
        }
        else if (variants.TryGetValue("en", out var english))
        {
            template = english;
        }

        // An empty localized string counts as missing, but it is not replaced by English: the
        // result is null.
        if (string.IsNullOrEmpty(template))
        {
            return null;
        }

        if (args is null || args.Length == 0)
        {
            return template;
        }

        try
        {
            // Too few arguments for the placeholders throws FormatException, so the raw template
            // is returned instead.
            return string.Format(template, args);
        }
        catch (FormatException)
        {
            return template;
        }
    }

    private void LoadFile(string directory, string languageCode)
    {
        var fileName = $"trading-messages.{languageCode}.json";
        var path = Path.Combine(directory, fileName);
        // A missing file is skipped silently, so lookups fall back to English or return null.
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            var content = File.ReadAllText(path);
            // Every value must be a JSON string. Any other shape makes the whole file fail to
            // load.
            var document = JsonSerializer.Deserialize<Dictionary<string, string>>(content);
            if (document is null)
            {
                return;
            }

            foreach (var (key, value) in document)
            {
                if (!_messages.TryGetValue(key, out var variants))
                {
                    variants = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    _messages[key] = variants;
                }

                // The file's languageCode string is the variant key, so it must match what TryGet
                // looks up, ignoring case.
                variants[languageCode] = value;
            }
        }
        catch
        {
            // Swallow malformed resources so the host can keep running.
        }
    }

    private static string GetDefaultResourceDirectory()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "Dalnono", "Resources");
    }
}
