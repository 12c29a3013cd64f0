/*
 * Immutable record describing one order: identifiers, side, quantities, price, fee, status and
 * timestamps, plus derived cancel, open-like and fill-ratio values stored alongside.
 */
using System;

namespace Dalnono.Domain.Trading;

public sealed record OrderSummary(
    string LocalOrderId,
    string ClientOrderId,
    string ExecutionMode,
    string Side,
    decimal RequestedQuantity,
    decimal FilledQuantity,
    decimal AveragePrice,
    decimal Fee,
    string Status,
    string BrokerOrderId,
    string Message,
    DateTimeOffset RequestedAt,
    DateTimeOffset UpdatedAt,
    string Reason,
    bool CanRequestCancel,
    bool IsOpenLikeStatus,
    decimal FillRatio);
