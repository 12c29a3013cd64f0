using Dalnono.Domain.Market.Entities;

namespace Dalnono.Domain.Market.Repositories;

/// <summary>
/// Storage contract for candles keyed by market, symbol and interval. Only DeduplicateCandlesAsync
/// has a default body, so an implementer that skips it gets a no-op and duplicate OpenTime rows
/// stay in place. Ranges are passed as DateTimeOffset while coverage comes back as DateTime, so
/// callers convert between the two.
/// </summary>
public interface ICandleRepository
{
    /// <summary>
    /// Записать K线 (upsert)
    /// </summary>
    Task UpsertAsync(IAsyncEnumerable<Candle> candles, CancellationToken cancellationToken);

    /// <summary>
    /// Получить диапазон K线
    /// </summary>
    Task<IReadOnlyList<Candle>> GetCandlesAsync(string marketType, string symbol, string interval, DateTimeOffset start, DateTimeOffset end, CancellationToken cancellationToken);

    /// <summary>
    /// Получить диапазон времени, покрытый локальными данными
    /// </summary>
    Task<(DateTime? StartTime, DateTime? EndTime)> GetCoverageRangeAsync(string marketType, string symbol, string interval, CancellationToken cancellationToken);

    /// <summary>
    /// Получить метаданные покрытия данных
    /// </summary>
    Task<CandleCoverageMetadata> GetCoverageMetadataAsync(string marketType, string symbol, string interval, CancellationToken cancellationToken);

    /// <summary>
    /// Дедупликация K线 по OpenTime; параметры необязательны и ограничивают область обработки.
    /// Реализация по умолчанию ничего не делает.
    /// </summary>
    Task DeduplicateCandlesAsync(string?  marketType = null, string?  symbol = null, string?  interval = null, CancellationToken  cancellationToken = default) => Task.CompletedTask;
}
