/*
 * Defines a money-management error that carries a code, and the result of resolving a robot's
 * money setup: its status, config, source, whether it came from a frozen copy, and any error.
 */
using Dalnono.Domain.Trading;

namespace Dalnono.LiveTrading.Money;

public sealed class RobotMoneyManagementException : Exception
{
    public RobotMoneyManagementException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}

public sealed record RobotMoneyResolution(
    RobotMoneyStatus Status,
    MoneyManagementConfig? Config,
    RobotMoneySource Source,
    bool FromFrozen,
    string? ErrorCode = null,
    string? Error = null)
{
    /// <summary>
    /// Only a valid setup can drive trading.
    /// </summary>
    public bool IsExecutable => Status is RobotMoneyStatus.Valid;
    public bool UsesMoneyManagementService => Source is RobotMoneySource.RobotExplicit or RobotMoneySource.StrategyInherited;
    /// <summary>
    /// Falls back to a fixed code when ErrorCode is null, so callers always get a non-null code.
    /// </summary>
    public string RequireErrorCode() => ErrorCode ?? "invalid_money_management";
}
