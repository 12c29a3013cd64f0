using Dalnono.Domain.Market.Entities;

namespace Dalnono.Domain.Market.Repositories;

/// <summary>
/// Репозиторий покрытия данных（Проверка локального 完整性）
/// </summary>
public interface IDataCoverageRepository
{
    /// <summary>
    /// Проверить, содержит ли локальная база указанного市场 заданный интервал времени полного K-line данных.
    /// </summary>
    Task<bool> HasCoverageAsync(
        string marketType,
        string symbol,
        string interval,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken cancellationToken);
        
    /// <summary>
    /// Обновить запись покрытия данных
    /// </summary>
    Task UpdateCoverageAsync(
        string marketType,
        string symbol,
        string interval,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken cancellationToken);
}
