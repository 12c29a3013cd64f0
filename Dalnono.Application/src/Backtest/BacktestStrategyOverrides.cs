using System.Text.Json;
using Dalnono.Domain.Trading;

namespace Dalnono.Application.Backtest;

/// <summary>
/// 风控配置的临时覆盖。
/// 所有属性均为可空，仅覆盖非 null 的字段，未提供的字段保持归档中的原值。
/// </summary>
/// <param name="MaxPositions">最大同时持有仓位数。</param>
/// <param name="MaxDailyLossPercent">每日最大亏损百分比。</param>
/// <param name="MaxDrawdownPercent">最大回撤百分比。</param>
/// <param name="MaxConsecutiveLosses">最大连续亏损次数。</param>
/// <param name="CooldownMinutes">冷却时间（分钟）。</param>
/// <param name="MaxFundingCost">最大可接受资金费用。</param>
public sealed record BacktestRiskProfileOverrides(
    int? MaxPositions = null,
    decimal? MaxDailyLossPercent = null,
    decimal? MaxDrawdownPercent = null,
    int? MaxConsecutiveLosses = null,
    int? CooldownMinutes = null,
    decimal? MaxFundingCost = null);

/// <summary>
/// 临时限价回测的策略参数覆盖。
/// 在不创建新策略版本的情况下，仅修改本次回测的快照副本。
/// 所有属性均为可空，仅覆盖非 null 的字段。
/// </summary>
public sealed record BacktestStrategyOverrides(
    BacktestRiskProfileOverrides? RiskProfile = null,
    BacktestPositionProtectionOverrides? PositionProtection = null,
    MoneyManagementConfig? MoneyManagement = null,
    BacktestTradeFilterOverrides? TradeFilter = null,
    int? Leverage = null,
    JsonElement? RiskRules = null);
