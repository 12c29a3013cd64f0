namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// Response for POST /api/batch/connectivity/preflight.
/// </summary>
public sealed record BatchConnectivityPreflightResponse(
    IReadOnlyList<ConnectivityCheckResult> CheckResults,
    IReadOnlyDictionary<string, IReadOnlyList<ConnectivityCheckResult>> BotFailures);
