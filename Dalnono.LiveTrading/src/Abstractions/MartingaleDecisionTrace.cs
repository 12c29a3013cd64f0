using System;

namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// Records every decision point in the martingale trading logic.
///
/// This trace makes the martingale dollar calculation fully auditable at every
/// step, including: base order size, multiplier, theoretical vs adjusted dollar
/// size, cumulative shortfall, equity used in calculation, which constraints
/// applied, coin quantity theoretical vs actual, broker fill price, fee, and
/// stop/target levels.
/// </summary>
public sealed record MartingaleDecisionTrace(
    string BotId,
    string Symbol,
    string SequenceId,                              // Unique per martingale sequence (e.g., posId or uuid)
    int StepIndex,                                  // Current step in sequence (0 = first, 1 = first re-entry, …)
    int SequenceTradeCount,                         // Total trades in current sequence so far
    DateTimeOffset OccurredAt,
    MartingaleDecisionKind Kind,
    string TriggerDescription,                      // Human-readable what triggered this step
    decimal? PreviousTradeRealizedPnl,               // null for step 0
    string PreviousTradeResult,                     // "WIN", "LOSS", "BREAKEVEN", "N/A"
    decimal CumulativeSequencePnl,                  // Net USDT from entire sequence so far

    // ── Dollar Sizing Breakdown ──────────────────
    string SizingMode,                              // "Geometric", "Modified", "Percent", "DynamicPercentage"
    decimal BaseOrderSize,                          // Base step size as configured
    decimal Multiplier,                             // Multiplier used for this step
    decimal TheoreticalDollarSize,                   // baseSize * multiplier^stepIndex (mathematically correct)
    decimal CumulativeShortfall,                     // Sum of losses in sequence so far
    decimal AdjustedDollarSize,                      // Theoretical + shortfall recovery (if applicable)
    decimal EquityUsed,                              // Account equity used for ratio checks
    decimal? UnrealizedPnl,                          // Open unrealised PnL used for ratio denominator

    // ── Constraint Checks ────────────────────────
    decimal MaxAllowedByRatio,                       // maxRatio * equity
    bool HitMaxPositionRatio,                        // Was AdjustedDollarSize capped?
    int MaxSteps,                                    // Configured max
    bool HitMaxSteps,                                // Were we at max?
    decimal MaxSequenceNotional,                     // Equity * multiplier^(maxSteps-1) * baseSize
    bool HitMaxSequenceNotional,                     // Was dollar capped by notional limit?
    decimal MaxTotalPositionRatio,                   // Equity * maxTotalPositionRatio
    bool HitMaxTotalPositionRatio,                   // Was existing + new capped?

    // ── Execution Realism ────────────────────────
    decimal CoinQuantityTheoretical,                 // AdjustedDollarSize / currentPrice
    decimal CoinQuantityActual,                      // After lot size rounding
    decimal FillPrice,                               // Broker simulated/actual fill price
    decimal ActualDollarInvested,                    // Actual notional = fillPrice * CoinQuantityActual
    decimal FeePaid,                                 // Commission

    // ── Post-Trade State ─────────────────────────
    decimal PositionQuantityAfter,                   // Absolute position after this trade
    decimal PositionAvgPriceAfter,                   // Avg entry price after this trade
    decimal CashAfter,                               // Cash balance after deducting cost + fee
    decimal EquityAfter,                             // Cash + position value at fill price

    // ── Exit Conditions ──────────────────────────
    decimal? StopLossPrice,                           // Bar-resolved stop level
    decimal? TakeProfitPrice,                         // Bar-resolved target level
    decimal? TrailingStopPrice,                       // Current trailing stop level

    // ── Execution IDs ────────────────────────────
    string OrderIdempotencyKey,                      // Idempotency key sent to exchange
    string? BrokerOrderId,                           // Broker order ID (null if dry-run or failed)
    string StrategySignalReason,                     // Raw signal tag from strategy
    long BarIndex                                    // Bar index when decision was made
);
