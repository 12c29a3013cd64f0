/*
 * Carries the keys and flags needed to act through one exchange credential.
 */
using Dalnono.Domain.Common;

namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// Unless passed, a credential is live, spot, enabled, and may read and trade.
/// </summary>
public sealed record LiveExecutionCredential(
    string CredentialId,
    string ExecutionMode,
    string? ApiKey,
    string? ApiSecret,
    string? Passphrase,
    bool UseDemoTrading,
    bool UseBinanceTestnet,
    ExchangeEnvironment Environment = ExchangeEnvironment.Live,
    ExchangeMarketType MarketType = ExchangeMarketType.Spot,
    bool CanRead = true,
    bool CanTrade = true,
    bool IsEnabled = true,
    CredentialCapabilities? Capabilities = null);
