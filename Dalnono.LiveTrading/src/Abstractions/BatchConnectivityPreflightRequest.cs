namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// Request for POST /api/batch/connectivity/preflight.
/// Runs connectivity checks for multiple bots grouped by exchange.
/// </summary>
public sealed record BatchConnectivityPreflightRequest(
    IReadOnlyList<string> BotIds,
    bool ForceRefresh = false);
