/*
 * Describes a finished trade for reporting and supplies helpers that turn enum values and
 * free-form text into one fixed vocabulary of direction and close-reason labels. The string
 * overloads accept variant spellings in any case and with surrounding spaces, so data from
 * different sources compares equal. The enum overloads map each listed member to the same labels.
 */
namespace Dalnono.Domain.Trading;

using Dalnono.Domain.Backtest.Enums;

public sealed record TradeSummary(
    string TradeId,
    string Symbol,
    string Direction,
    decimal Quantity,
    decimal EntryPrice,
    decimal ExitPrice,
    int Leverage,
    DateTimeOffset OpenedAt,
    DateTimeOffset ClosedAt,
    decimal HoldingMinutes,
    decimal RealizedPnl,
    decimal ReturnOnEntryRatio,
    decimal Fees,
    string? OpenReason,
    string? CloseReason);

public static class TradeSummarySemantics
{
    /// <summary>
    /// Trims and lowercases, maps buy/sell to long/short, keeps other non-blank text in its
    /// lowercased form, and returns "unknown" for null or blank input.
    /// </summary>
    public static string NormalizeDirection(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        return normalized switch
        {
            "long" or "buy" => "long",
            "short" or "sell" => "short",
            "flat" => "flat",
            _ when !string.IsNullOrWhiteSpace(normalized) => normalized,
            _ => "unknown"
        };
    }

    public static string NormalizeDirection(TradeDirection direction)
    {
        // Any value other than Short, including undefined ones, is reported as long.
        return direction switch
        {
            TradeDirection.Long => "long",
            TradeDirection.Short => "short",
            _ => "long"
        };
    }

    public static string NormalizeCloseReason(CloseTradeReason reason)
    {
        // CloseSignal maps to StrategyExit, the same label the text overload gives close-signal
        // spellings; unlisted members give Unknown.
        return reason switch
        {
            CloseTradeReason.StopLoss => "StopLoss",
            CloseTradeReason.TakeProfit => "TakeProfit",
            CloseTradeReason.TrailingStop => "TrailingStop",
            CloseTradeReason.CloseSignal => "StrategyExit",
            CloseTradeReason.ManualClose => "ManualClose",
            CloseTradeReason.ManualCanceled => "ManualCanceled",
            CloseTradeReason.TimeStop => "TimeStop",
            _ => "Unknown"
        };
    }

    public static string NormalizeCloseReason(string? value)
    {
        var normalized = value?.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "Unknown";
        }

        // Matching is case-insensitive on the trimmed text; an unrecognised value is returned
        // trimmed but with its original casing, e.g. " Liquidation " becomes "Liquidation".
        return normalized.ToLowerInvariant() switch
        {
            "stoploss" or "stop_loss" or "stop-loss" => "StopLoss",
            "takeprofit" or "take_profit" or "take-profit" => "TakeProfit",
            "trailingstop" or "trailing_stop" or "trailing-stop" => "TrailingStop",
            "closesignal" or "close_signal" or "close-signal" or "strategyexit" or "strategy_exit" => "StrategyExit",
            "manualclose" or "manual_close" or "manual-close" => "ManualClose",
            "manualcanceled" or "manual_cancelled" or "manual-cancelled" or "manual_canceled" => "ManualCanceled",
            "timestop" or "time_stop" or "time-stop" => "TimeStop",
            _ => normalized
        };
    }

    public static string? JoinReasonParts(IEnumerable<string?>? values)
    {
        if (values is null)
        {
            return null;
        }

        // Trims each entry and drops null or blank ones; returns null when nothing remains,
        // otherwise joins with " | ", e.g. [" a", null, "b"] gives "a | b".
        var normalized = values
            .Select(item => item?.Trim())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Cast<string>()
            .ToList();

        return normalized.Count == 0 ? null : string.Join(" | ", normalized);
    }
}
