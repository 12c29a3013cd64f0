/*
 * Records the state behind each trading decision on one candle bar, and groups the events of a
 * single trade into a timeline. DecisionTrace holds the bar's prices and volume, the position
 * before and after, indicator readings, per-check outcomes and the chosen decision type. Its
 * optional OrderId and TradeId share names with the ids carried by TradeTimeline and its events.
 * All three types are immutable records filled in through object initializers.
 */
using System.Text.Json.Serialization;
using Ulid = System.Ulid;

namespace Dalnono.Domain.Validation;

public sealed record DecisionTrace
{
    public DecisionTrace()
    {
        // This constructor has no SetsRequiredMembers attribute, so object initializers must still
        // set TraceId and every other required member, and these assignments are replaced when the
        // initializer runs.
        TraceId = Ulid.NewUlid().ToString();
        Symbol = string.Empty;
        Interval = string.Empty;
        PositionBefore = "Flat";
        PositionAfter = "Flat";
        // Values are nullable, so an indicator can be listed under its key without a reading.
        IndicatorValues = new Dictionary<string, decimal?>();
        Reason = string.Empty;
        CreatedAt = DateTimeOffset.UtcNow;
    }

    public required string TraceId { get; init; }

    public required string Symbol { get; init; }

    public required string Interval { get; init; }

    public required int BarIndex { get; init; }

    public required DateTimeOffset CandleOpenTime { get; init; }

    public required DateTimeOffset CandleCloseTime { get; init; }

    public required decimal Open { get; init; }

    public required decimal High { get; init; }

    public required decimal Low { get; init; }

    public required decimal Close { get; init; }

    public required decimal Volume { get; init; }

    public string PositionBefore { get; init; } = "Flat";

    public string PositionAfter { get; init; } = "Flat";

    public IReadOnlyDictionary<string, decimal?> IndicatorValues { get; init; } = new Dictionary<string, decimal?>();

    public string? EntryConditionResult { get; init; }

    public string? ExitConditionResult { get; init; }

    public string? FilterConditionResult { get; init; }

    public string? RiskCheckResult { get; init; }

    /// <summary>
    /// If left unset, this is the enum's zero value, because the property has no initializer.
    /// </summary>
    public DecisionTraceType DecisionType { get; init; }

    public string Reason { get; init; } = string.Empty;

    public string? OrderId { get; init; }

    public string? TradeId { get; init; }

    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record TradeTimeline
{
    public TradeTimeline()
    {
        TradeId = string.Empty;
        Symbol = string.Empty;
        // As with DecisionTrace, callers must supply Events, so this empty array is always
        // replaced.
        Events = Array.Empty<TradeTimelineEvent>();
    }

    public required string TradeId { get; init; }

    public required string Symbol { get; init; }

    public required IReadOnlyList<TradeTimelineEvent> Events { get; init; }
}

public sealed record TradeTimelineEvent
{
    public TradeTimelineEvent()
    {
        EventType = string.Empty;
        Symbol = string.Empty;
        Reason = string.Empty;
    }

    public required string EventType { get; init; }

    public required DateTimeOffset Time { get; init; }

    public required int BarIndex { get; init; }

    /// <summary>
    /// Unlike EventType, Time and BarIndex, these members are optional and stay empty when not set.
    /// </summary>
    public string Symbol { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;

    public string? OrderId { get; init; }

    public string? TradeId { get; init; }
}
