/*
 * Records where a backtest parameter's value came from, such as inherited or overridden.
 */
namespace Dalnono.Application.Backtest;

public enum BacktestParameterSource
{
    Inherited,
    Overridden,
    Task,
    Default,
    Legacy
}
