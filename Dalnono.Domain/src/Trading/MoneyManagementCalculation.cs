/*
 * Immutable result of one order-sizing calculation: the size, which limits were hit, and whether
 * the order is blocked and why.
 */
namespace Dalnono.Domain.Trading;

public sealed record MoneyManagementCalculation(
    decimal OrderSize,
    bool HitMaxPositionRatioLimit,
    bool IsBlocked = false,
    string? BlockReason = null,
    bool HitMaxSteps = false,
    bool HitMaxSequenceNotional = false,
    bool HitMaxTotalPositionRatio = false);
