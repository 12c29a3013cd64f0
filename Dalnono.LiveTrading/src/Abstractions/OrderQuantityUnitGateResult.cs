/*
 * Allow() yields IsAllowed true with a null code and reason; Block() sets IsAllowed false and
 * fills both.
 */
namespace Dalnono.LiveTrading.Abstractions;

public readonly record struct OrderQuantityUnitGateResult(bool IsAllowed, string? BlockCode, string? BlockReason)
{
    public static OrderQuantityUnitGateResult Allow() => new(true, null, null);

    public static OrderQuantityUnitGateResult Block(string code, string reason) => new(false, code, reason);
}
