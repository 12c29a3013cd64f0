namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// 一次策略评估产生的信号快照摘要。
/// </summary>
/// <param name="Type">信号类型的文本形式。</param>
/// <param name="Reason">信号理由。</param>
/// <param name="BarIndex">产出信号时的 K 线索引。</param>
/// <param name="EvaluatedAt">评估时间戳，可为 null。</param>
public sealed record SignalSnapshot(
    string Type,
    string Reason,
    long BarIndex,
    DateTimeOffset? EvaluatedAt);
