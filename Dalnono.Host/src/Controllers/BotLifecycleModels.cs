/*
 * Request records for the bot lifecycle endpoints. UpsertBotCredentialRequest holds the credential
 * fields a bot request may carry and turns them into the store's UpsertExchangeCredentialRequest.
 * On the way it picks the credential id and clears exchange-specific fields that do not match the
 * execution mode.
 */
using Dalnono.Host.LiveTrading;
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.Host.Controllers;

public sealed record UpsertBotCredentialRequest(
    string? CredentialId,
    string? Label,
    string? ApiKey,
    string? ApiSecret,
    string? Passphrase,
    bool? UseDemoTrading,
    bool? UseBinanceTestnet,
    bool PreserveExistingSecrets,
    bool ReuseOnly,
    string? Environment = null,
    string? MarketType = null)
{
    /// <summary>
    /// True when any optional field was supplied. Strings that are only whitespace count as absent,
    /// and the two non-nullable flags PreserveExistingSecrets and ReuseOnly are never checked.
    /// </summary>
    public bool HasAnyValue()
    {
        return !string.IsNullOrWhiteSpace(CredentialId)
            || !string.IsNullOrWhiteSpace(Label)
            || !string.IsNullOrWhiteSpace(ApiKey)
            || !string.IsNullOrWhiteSpace(ApiSecret)
            || !string.IsNullOrWhiteSpace(Passphrase)
            || UseDemoTrading.HasValue
            || UseBinanceTestnet.HasValue
            || !string.IsNullOrWhiteSpace(Environment)
            || !string.IsNullOrWhiteSpace(MarketType);
    }

    public UpsertExchangeCredentialRequest ToStoreRequest(
        string? resolvedBotId,
        string executionMode,
        string? existingCredentialId)
    {
        // The id is taken in this order: an explicit CredentialId (trimmed), then
        // existingCredentialId, then resolvedBotId. For example, CredentialId "  " with
        // existingCredentialId null and resolvedBotId "b1" resolves to "b1"; if all three are
        // empty the result is null.
        var resolvedCredentialId = !string.IsNullOrWhiteSpace(CredentialId)
            ? CredentialId.Trim()
            : existingCredentialId ?? resolvedBotId;

        var normalizedMode = executionMode.Trim();
        // The mode checks below compare executionMode as given, not normalizedMode. Passphrase and
        // UseDemoTrading pass through only for okx, and UseBinanceTestnet only for binance.
        // Otherwise the passphrase becomes null and each flag becomes false rather than null.
        return new UpsertExchangeCredentialRequest(
            resolvedCredentialId,
            normalizedMode,
            Label,
            ApiKey,
            ApiSecret,
            string.Equals(executionMode, "okx", StringComparison.OrdinalIgnoreCase)
                ? Passphrase
                : null,
            string.Equals(executionMode, "okx", StringComparison.OrdinalIgnoreCase)
                ? UseDemoTrading
                : false,
            string.Equals(executionMode, "binance", StringComparison.OrdinalIgnoreCase)
                ? UseBinanceTestnet
                : false,
            PreserveExistingSecrets,
            Environment,
            MarketType);
    }
}

public sealed record LaunchSavedBotRequest(
    string? ConfirmationText,
    string? LanguageCode);
