using System;
using System.Linq;

namespace Dalnono.LiveTrading.Streams
{
    /// <summary>
    /// Stateless classifier for Binance USD-M Futures WebSocket streams.
    /// Classifies stream names by traffic type (Market, Public, Private) using deterministic pattern matching.
    /// Enforces the non-mixing rule: multiple streams on the same connection must all belong to the same traffic type.
    /// </summary>
    public static class BinanceUmStreamClassifier
    {
        /// <summary>
        /// Classifies a single stream name by its traffic type using deterministic pattern matching.
        /// </summary>
        /// <param name="streamName">The stream name to classify (case-insensitive).</param>
        /// <returns>The traffic type of the stream.</returns>
        /// <exception cref="ArgumentException">If the stream name is null or empty.</exception>
        public static BinanceWebSocketTraffic Classify(string streamName)
        {
            if (string.IsNullOrWhiteSpace(streamName))
            {
                // Whitespace-only names are rejected too, not just null or empty.
                throw new ArgumentException("Stream name cannot be null or empty.", nameof(streamName));
            }

            // Lower-casing first is what lets the ordinal checks below match mixed-case names such
            // as "btcusdt@bookTicker" against all-lowercase patterns.
            var normalized = streamName.ToLowerInvariant();

            // Private streams: listenKey, user data streams
            if (normalized.Contains("listenkey", StringComparison.Ordinal) ||
                normalized.Contains("order_trade_update", StringComparison.Ordinal) ||
                normalized.Contains("account_update", StringComparison.Ordinal))
            {
                // Private is tested first, so a name that also carries "@depth" or "@bookticker"
                // still counts as Private.
                return BinanceWebSocketTraffic.Private;
            }

            // Public streams: bookTicker, depth/bookTicker, partial depth
            if (normalized.Contains("@bookticker", StringComparison.Ordinal) ||
                normalized.Contains("!bookticker", StringComparison.Ordinal) ||
                normalized.Contains("@depth", StringComparison.Ordinal))
            {
                // "@depth" is a plain substring test, so every depth variant (diff, partial, any
                // update speed) lands here as Public.
                return BinanceWebSocketTraffic.Public;
            }

            // Everything else is market data (kline, aggTrade, etc.)
            return BinanceWebSocketTraffic.Market;
        }

        /// <summary>
        /// Classifies multiple stream names and enforces the non-mixing rule.
        /// All streams must belong to the same traffic type; mixing is not allowed.
        /// </summary>
        /// <param name="streamNames">The stream names to classify and validate.</param>
        /// <returns>The consistent traffic type of all streams.</returns>
        /// <exception cref="ArgumentException">If stream names are null or empty.</exception>
        /// <exception cref="InvalidOperationException">
        /// If streams contain mixed traffic types (e.g., listenKey with bookTicker),
        /// violating the non-mixing rule.
        /// </exception>
        public static BinanceWebSocketTraffic ClassifyUnified(params string[] streamNames)
        {
            if (streamNames == null || streamNames.Length == 0)
            {
                throw new ArgumentException("At least one stream name must be provided.", nameof(streamNames));
            }

            // Distinct collapses duplicates, so repeating one stream is allowed; only differing
            // types count as mixing.
            var classified = streamNames
                .Select(Classify)
                .Distinct()
                .ToList();

            // Non-mixing rule enforcement
            if (classified.Contains(BinanceWebSocketTraffic.Private) && classified.Count > 1)
            {
                // Checked before the general rule so a set that includes Private gets this more
                // specific message.
                throw new InvalidOperationException(
                    "Private streams (listenKey, user data) cannot be mixed with public market data streams on the same WebSocket connection.");
            }

            // Reached only for Public plus Market, e.g. "btcusdt@depth" with "btcusdt@kline_1m".
            if (classified.Count > 1)
            {
                throw new InvalidOperationException(
                    $"Mixed traffic types are not allowed on the same UM WebSocket connection. " +
                    $"Detected: {string.Join(", ", classified)}. " +
                    $"Split streams into separate connections by traffic type.");
            }

            // Exactly one distinct type remains here, since the input was non-empty and larger
            // sets have already thrown.
            return classified[0];
        }
    }
}
