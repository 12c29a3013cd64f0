using System;

namespace Dalnono.Domain.Trading;

/// <summary>
/// Canonical order lifecycle statuses for automated trading order ledgers.
///
/// Replaces prefix-based string matching with one shared lifecycle vocabulary
/// that is monitor-neutral and audience-neutral, so different ledgers can read
/// the same status terms.
/// </summary>
public static class OrderLifecycleStatuses
{
    public const string Submitted = "submitted";
    public const string PartiallyFilled = "partially_filled";
    public const string Filled = "filled";
    public const string Cancelled = "cancelled";
    public const string Expired = "expired";
    public const string Rejected = "rejected";
    public const string Unknown = "unknown";
    public const string Pending = "pending";
    public const string Live = "live";
    public const string Open = "open";
    public const string New = "new";
    public const string Failed = "failed";

    public const string CancelRequested = "cancel_requested";
    public const string CancelRejected = "cancel_rejected";
    public const string NotCancellable = "not_cancellable";
    public const string FilledBeforeCancel = "filled_before_cancel";
    public const string OrderNotFound = "order_not_found";
    public const string NotFound = "not_found";
    public const string UncertainTimeout = "uncertain_timeout";
    public const string PendingStoreRecovery = "pending_store_recovery";

    /// <summary>
    /// Normalize an arbitrary status string into the canonical lifecycle term.
    /// </summary>
    public static string Normalize(string? value)
    {
        // Unrecognised values pass through trimmed and lower-cased, so " Foo " becomes "foo". Null
        // or blank input becomes unknown. New, live and open all collapse to submitted.
        return (value?.Trim().ToLowerInvariant()) switch
        {
            "" or null => Unknown,
            "canceled" or "mmp_canceled" or "partially_filled_canceled" => Cancelled,
            "partial_fill" or "partial-filled" or "partial_filled" => PartiallyFilled,
            "expired_in_match" => Expired,
            Submitted or New or Live or Open => Submitted,
            var known => known,
        };
    }

    /// <summary>
    /// Whether the order status indicates terminal end (no further state updates expected).
    /// </summary>
    public static bool IsTerminal(string? status)
    {
        var s = Normalize(status);
        // unknown, pending, uncertain_timeout and pending_store_recovery are not terminal, so an
        // order in those states keeps being treated as unfinished.
        return s is Filled or Failed or Cancelled or NotFound or Rejected or Expired
            or NotCancellable or OrderNotFound or FilledBeforeCancel;
    }

    /// <summary>
    /// Whether the order status is one of the known/recognized exchange codes.
    /// </summary>
    public static bool IsKnown(string? status)
    {
        var s = Normalize(status);
        return s is Filled or Failed or PartiallyFilled or CancelRequested or Submitted
            or Cancelled or NotFound or Pending or Expired or Live or Open or New
            or Rejected or CancelRejected or OrderNotFound or NotCancellable
            or FilledBeforeCancel;
    }

    /// <summary>
    /// Whether the status permits an automated cancel command:
    /// once cancel is requested, do not repeatedly request cancellation.
    /// </summary>
    public static bool CanAutoCancel(string? status)
    {
        var s = Normalize(status);
        // Denies only the three cancel-blocking states. Terminal, unknown and unrecognised
        // statuses all return true.
        return s is not CancelRequested and not CancelRejected and not NotCancellable;
    }

    /// <summary>
    /// Whether the status is eligible for a manual or reconciliation-driven cancel
    /// decision. Defaults to true for the typical live states.
    /// </summary>
    public static bool CanRequestCancel(string? status)
    {
        var s = Normalize(status);
        // cancel_requested is absent here but present in IsOpenLike: the order still counts as
        // active while no second cancel is requested.
        return s is Submitted or Pending or PartiallyFilled or Live or Open or New;
    }

    /// <summary>
    /// Whether the order is still considered active for market-making purposes
    /// (live/open/submitted/pending/partially-filled).
    /// </summary>
    public static bool IsOpenLike(string? status)
    {
        var s = Normalize(status);
        // Includes cancel_requested, since a cancel is not final until the exchange confirms it.
        return s is Submitted or Pending or PartiallyFilled or CancelRequested or Live or Open or New;
    }
}
