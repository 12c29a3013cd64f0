/*
 * Carries a create-or-update payload for an exchange credential and maps it onto the store's
 * upsert request.
 */
using Dalnono.Host.LiveTrading;
using Dalnono.LiveTrading.Abstractions;
using Microsoft.AspNetCore.Mvc;

namespace Dalnono.Host.Controllers;

/// <summary>
/// Nullable flags and strings pass through unchanged, so an omitted value stays null in the store
/// request.
/// </summary>
public sealed record UpsertLiveCredentialApiRequest(
    string CredentialId,
    string Exchange,
    string Label,
    string ApiKey,
    string ApiSecret,
    string Passphrase,
    bool? UseDemoTrading,
    bool? UseBinanceTestnet,
    string? Environment,
    string? MarketType,
    bool? CanRead,
    bool? CanTrade,
    bool? IsEnabled,
    bool? PreserveExistingSecrets = null)
{
    /// <summary>
    /// A blank or whitespace CredentialId falls back to fallbackCredentialId; otherwise the trimmed
    /// id is used. The preserveExistingSecrets argument is forwarded instead of the record's own
    /// property, and the last argument is always null.
    /// </summary>
    public UpsertExchangeCredentialRequest ToStoreRequest(bool preserveExistingSecrets, string? fallbackCredentialId = null)
        => new(
            string.IsNullOrWhiteSpace(this.CredentialId) ? fallbackCredentialId : this.CredentialId.Trim(),
            this.Exchange,
            this.Label,
            this.ApiKey,
            this.ApiSecret,
            this.Passphrase,
            this.UseDemoTrading,
            this.UseBinanceTestnet,
            preserveExistingSecrets,
            this.Environment,
            this.MarketType,
            this.CanRead,
            this.CanTrade,
            this.IsEnabled,
            null);
}
