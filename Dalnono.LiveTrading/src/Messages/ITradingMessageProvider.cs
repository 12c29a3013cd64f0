/*
 * Looks up a message by key and arguments, and the result is nullable.
 */
namespace Dalnono.LiveTrading.Messages;

public interface ITradingMessageProvider
{
    string LanguageCode { get; }
    bool IsChinese { get; }
    string? TryGet(string key, params object?[]? args);
}
