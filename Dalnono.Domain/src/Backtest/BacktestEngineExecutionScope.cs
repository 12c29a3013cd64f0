/*
 * Two scopes; Default and CandlesProvidedTrade are aliases sharing their values.
 */
namespace Dalnono.Domain.Backtest;

public enum BacktestEngineExecutionScope
{
    Standard = 0,
    PortfolioChild = 1,
    Default = Standard,
    CandlesProvidedTrade = PortfolioChild,
}
