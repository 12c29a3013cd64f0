/*
 * Immutable position-sizing settings: a kind plus nullable numeric parameters, read and written by
 * default through a custom JSON converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst;

[JsonConverter(typeof(PositionSizingAstJsonConverter))]
public sealed record PositionSizingAst
{
    public PositionSizingKind Kind { get; init; }

    public decimal? FixedQuantity { get; init; }

    public decimal? FixedCashAmount { get; init; }

    public decimal? PercentOfCapital { get; init; }

    public decimal? MaxExposurePercent { get; init; }

    /// <summary>
    /// Catch-all for JSON properties matching no member, when the converter lets default
    /// extension-data handling apply.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}
