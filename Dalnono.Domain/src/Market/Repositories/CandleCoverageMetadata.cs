namespace Dalnono.Domain.Market.Repositories;

/// <summary>
/// K线覆盖范围元数据（FirstOpenTime / LastCloseTime / Count）。
/// 用于跳过全量物化查询。
/// </summary>
public sealed record CandleCoverageMetadata(
    DateTimeOffset? FirstOpenTime,
    DateTimeOffset? LastCloseTime,
    long Count);
