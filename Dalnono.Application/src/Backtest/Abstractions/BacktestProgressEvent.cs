using Dalnono.Domain.StrategyAst;

namespace Dalnono.Application.Backtest.Abstractions;

/// <summary>
/// Minimal, versionable progress event published via Redis Pub/Sub to notify clients of completion.
/// Keep this contract stable so all clients (Web UI, etc.) can parse consistently.
/// </summary>
public sealed record BacktestProgressEvent(
    string JobId,
    BacktestJobStatus Status,
    int Percent, // [0..100]
    long ProcessedBars,
    long TotalBars,
    string Message,
    DateTimeOffset Ts);
