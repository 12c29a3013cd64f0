/*
 * Picks the backtest position sizer for a strategy's settings. A money-management config takes
 * precedence over CapitalManagementType. Without one, Fixed and Percentage types get their own
 * sizers, and any other type throws NotSupportedException.
 */
using Dalnono.Application.Backtest.Abstractions;
using Dalnono.Domain.Backtest;
using Dalnono.Domain.Backtest.Enums;
using Dalnono.Domain.Trading;
using Microsoft.Extensions.Logging;

namespace Dalnono.Infrastructure.Backtest.CapitalManager;

public sealed class BackTestTradeAmountManagerFactory(ILoggerFactory loggerFactory) : IBackTestTradeAmountManagerFactory {

    /// <summary>
    /// When MoneyManagement is set but its summary is null, a default summary is built from
    /// NoStake, AbsoluteAmount, StopAfterMax and the literal values shown, so the sizer always
    /// receives one. In this branch CapitalManagementType is never consulted.
    /// </summary>
    public IBacktestPositionSizer Create(BacktestStrategySettings settings) => settings.MoneyManagement is not null
        ? new MoneyManagementPositionSizer(settings.InitialCapital, settings.MoneyManagement,
            settings.MoneyManagementSummary ?? new MoneyManagementSummary(PositionSizingMode.NoStake,
                MoneyManagementBaseSizingMode.AbsoluteAmount, 0, 0, 1, 0, 0, 0, false, false, false, false, 0, 0, 0,
                AfterMaxStepAction.StopAfterMax, false, null, null, null, AfterMaxStepAction.StopAfterMax, null, null))
        : settings.CapitalManagementType switch {
        TradeAmountManagerType.Fixed => new FixedAmountPositionSizer(
            settings.InitialCapital, settings.FixedAmount, loggerFactory.CreateLogger<FixedAmountPositionSizer>()),

        TradeAmountManagerType.Percentage => new PercentagePositionSizer(
            settings.InitialCapital, settings.Percentage),

        _ => throw new NotSupportedException($"Unsupported capital management type: {settings.CapitalManagementType}")
    };
}
