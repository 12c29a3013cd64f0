/*
 * Names the two backtest execution modes, Standard and Portfolio.
 */
namespace Dalnono.Application.Backtest.Abstractions;

public enum BacktestExecutionMode
{
    Standard,
    Portfolio
}
