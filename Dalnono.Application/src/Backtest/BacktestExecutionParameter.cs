/*
 * Names the backtest parameter groups, with explicit values starting at one.
 */
namespace Dalnono.Application.Backtest;

public enum BacktestExecutionParameter
{
    RiskProfile = 1,
    PositionProtection = 2,
    MoneyManagement = 3,
    TradeFilter = 4,
    Leverage = 5,
    RiskRules = 6
}
