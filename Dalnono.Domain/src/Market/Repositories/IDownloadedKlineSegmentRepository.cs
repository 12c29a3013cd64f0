using Dalnono.Domain.Market.Entities;

namespace Dalnono.Domain.Market.Repositories;

/// <summary>
/// Репозиторий данных сегмента
/// </summary>
public interface IDownloadedKlineSegmentRepository
{
    /// <summary>
    /// Сохранить запись сегмента
    /// </summary>
    Task SaveAsync(DownloadedKlineSegment segment, CancellationToken cancellationToken);
    
    /// <summary>
    /// Проверить, загружен и импортирован ли указанный сегмент.
    /// </summary>
    Task<bool> ExistsImportedAsync(
        string marketType,
        string symbol,
        string interval,
        string segmentKey,
        CancellationToken cancellationToken);
}
