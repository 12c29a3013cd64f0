/*
 * Describes the outcome of evaluating a position: whether to close it, the reason, the trigger
 * price, an optional revised protection and a time-stop source. The factories build the usual
 * shapes, and only Close sets ShouldClose to true.
 */
namespace Dalnono.Domain.Trading;

public sealed record PositionEvaluationResult(
    bool ShouldClose,
    string? CloseReason,
    decimal? TriggerPrice,
    PositionProtection? UpdatedProtection,
    string? TimeStopSource = null)
{
    public static PositionEvaluationResult None { get; } = new(false, null, null, null, null);

    public static PositionEvaluationResult Keep(PositionProtection? updatedProtection = null)
        => new(false, null, null, updatedProtection, null);

    public static PositionEvaluationResult Close(
        string closeReason,
        decimal triggerPrice,
        PositionProtection? updatedProtection = null,
        string? timeStopSource = null)
        => new(true, closeReason, triggerPrice, updatedProtection, timeStopSource);
}
