/*
 * States whether a backtest money baseline is missing, valid, invalid or unsupported.
 */
namespace Dalnono.Application.Backtest;

public enum BacktestMoneyBaselineStatus
{
    Missing,
    Valid,
    Invalid,
    Unsupported
}
