
/*
 * Error code strings and enums for a robot's money management: where the setting came from, and
 * whether it is missing, valid, invalid or unsupported.
 */
namespace Dalnono.LiveTrading.Money;

public static class RobotMoneyErrorCodes
{
    public const string InvalidMoneyManagement = "invalid_money_management";
    public const string UnknownMoneyManagementSchema = "unknown_money_management_schema";
    public const string MoneyManagementUnsupported = "money_management_unsupported";
    public const string FixedQuantityNotSupported = "fixed_quantity_not_supported";
}

public enum RobotMoneySource
{
    /// <summary>
    /// None is 0, so a default value reads as no source.
    /// </summary>
    None = 0,
    RobotExplicit,
    RobotUnit,
    StrategyInherited,
    ProductDefault
}

public enum RobotMoneyStatus
{
    /// <summary>
    /// Missing is 0, so an unset status defaults to Missing.
    /// </summary>
    Missing = 0,
    Valid,
    Invalid,
    Unsupported
}
