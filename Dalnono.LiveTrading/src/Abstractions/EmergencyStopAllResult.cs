namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// Aggregate result of an emergency stop-all operation.
/// </summary>
public sealed record EmergencyStopAllResult(
    IReadOnlyList<EmergencyStopResult> Results,
    int TotalOrdersCancelled,
    int TotalOrdersFailed,
    int TotalPositionsClosed);
