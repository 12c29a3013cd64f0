/*
 * Immutable record of the settings needed to launch one bot: venue, mode, credential, environment
 * and symbols.
 */
namespace Dalnono.LiveTrading.Abstractions;

public sealed record BotLaunchRequest(
    string BotId,
    string Exchange,
    string MarketType,
    string ExecutionMode,
    string CredentialId,
    string Environment,
    bool EnableUserDataStream,
    IReadOnlyList<string> Symbols,
    string? ConnectivityProfile = null);
