namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// Response for POST /api/batch/launch.
/// </summary>
public sealed record BatchBotLaunchResponse(
    int TotalCount,
    int LaunchedCount,
    int FailedCount,
    int PreflightFailedCount,
    IReadOnlyList<BatchBotLaunchItemResult> Results);
