namespace Dalnono.Domain.Market.Entities;

/// <summary>
/// Запись о загруженном сегменте K-line данных (daily/monthly)
/// </summary>
public sealed class DownloadedKlineSegment
{
    /// <summary>
    /// Код рынка: spot/um/cm
    /// </summary>
    public string MarketType { get; init; } = default!;
    
    /// <summary>
    /// Торговая пара
    /// </summary>
    public string Symbol { get; init; } = default!;
    
    /// <summary>
    /// Интервал: 1m, 1h и т.д.
    /// </summary>
    public string Interval { get; init; } = default!;
    
    /// <summary>
    /// Тип источника: daily/monthly
    /// </summary>
    public string SourceType { get; init; } = default!;
    
    /// <summary>
    /// Ключ сегмента (например, 2024-11-01 или 2024-11)
    /// </summary>
    public string SegmentKey { get; init; } = default!;
    
    /// <summary>
    /// Имя файла
    /// </summary>
    public string FileName { get; init; } = default!;
    
    /// <summary>
    /// URL источника
    /// </summary>
    public string Url { get; init; } = default!;
    
    /// <summary>
    /// Загружен ли он
    /// </summary>
    public bool Downloaded { get; init; }
    
    /// <summary>
    /// Импортирован ли он в базу данных
    /// </summary>
    public bool Imported { get; init; }
    
    /// <summary>
    /// Дата загрузки
    /// </summary>
    public DateTime? DownloadedAt { get; init; }
    
    /// <summary>
    /// Дата импорта
    /// </summary>
    public DateTime? ImportedAt { get; init; }
}
