using System.Text.Json.Serialization;

namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// Result of an emergency stop operation for a single bot.
/// </summary>
public sealed record EmergencyStopResult(
    string BotId,
    int OrdersCancelled,
    int OrdersFailed,
    bool PositionClosed,
    bool PositionCloseFailed,
    string[] Errors,
    IReadOnlyList<EmergencyStopResult>? ChildResults = null,
    string? Symbol = null,
    string? Exchange = null)
{
    /// <summary>
    /// True when all live orders were successfully cancelled without failures.
    /// </summary>
    [JsonInclude]
    public bool AllOrdersCancelled => OrdersFailed == 0;

    /// <summary>
    /// True when this bot was fully stopped: all this bot's orders cancelled,
    /// this bot's position closed (or no position to close), AND every child
    /// (if any) is also fully stopped.
    /// </summary>
    [JsonInclude]
    public bool FullyStopped
    {
        // Computed on each read rather than stored, so deserialized input never sets it.
        get
        {
            // A container with children should never be FullyStopped on its
            // own data alone — the children are the real stop targets. Even if
            // the parent's own orders/positions look clean, the emergency stop
            // is not complete until every child is also fully stopped.
            if (ChildResults is { Count: > 0 } children)
            {
                // With children, this bot's own position flags are ignored; only its order
                // failures and each child's result count, checked recursively down the tree.
                return AllOrdersCancelled && children.All(c => c.FullyStopped);
            }

            // A position only blocks a full stop when its close failed and it is still open. For
            // example, PositionClosed false with PositionCloseFailed false counts as stopped.
            return AllOrdersCancelled && (PositionClosed || !PositionCloseFailed);
        }
    }
}
