namespace Dalnono.Domain.Market.ValueObjects;

/// <summary>
/// Константы типов рынка<br/>
/// Слой домена使用，避免依赖 Contracts
/// </summary>
public static class MarketType
{
    /// <summary>
    /// Спот
    /// </summary>
    public const string Spot = "spot";

    /// <summary>
    /// USDT Бессрочные фьючерсы
    /// </summary>
    public const string Um = "um";

    /// <summary>
    /// Инверсные фьючерсы
    /// </summary>
    public const string Cm = "cm";
}
