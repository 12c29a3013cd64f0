namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// 管线节点运行态。
/// </summary>
/// <param name="Status">节点状态（idle/waiting/processing/emitted/filtered/timeout/error）。</param>
/// <param name="Reason">状态原因说明，便于前端展示与排障。</param>
/// <param name="EvaluatedAt">最近一次状态计算时间。</param>
public sealed record PipelineNodeRuntimeState(string Status, string? Reason, DateTimeOffset? EvaluatedAt)
{
    /// <summary>The state of a node that has not been evaluated yet.</summary>
    public static PipelineNodeRuntimeState Idle() => new("idle", null, null);
}
