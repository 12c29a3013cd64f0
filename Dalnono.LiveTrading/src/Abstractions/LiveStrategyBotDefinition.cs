/*
 * Groups everything a live trading bot is started with into one positional record: its candle
 * subscription, strategy, risk, capital, credential and execution settings, and optional runtime
 * overrides.
 */
using Dalnono.Domain.Risk;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;

namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// Only the first fifteen parameters, through OrderQuantity, are required; the rest have defaults
/// and can be set by name. Record equality compares the dictionaries, lists and other class-typed
/// members by reference, so two definitions holding equal but separate dictionaries are not equal.
/// </summary>
public sealed record LiveStrategyBotDefinition(
    string BotId,
    LiveCandleSubscription Subscription,
    string StrategyTemplateId,
    Dictionary<string, object> StrategyConfig,
    StrategyAst StrategyAst,
    Dictionary<string, object> RiskConfig,
    RiskProfile RiskProfile,
    PositionProtectionSettings PositionProtection,
    TradeFilterOptions TradeFilter,
    Dictionary<string, object> CapitalConfig,
    string CredentialId,
    string CredentialLabel,
    string ExecutionMode,
    decimal InitialCash,
    decimal OrderQuantity,
    CapitalMode CapitalMode = CapitalMode.FixedValue,
    decimal? OrderSizingValue = null,
    bool NeedsQuantityUnitMigration = false,
    string? StrategyDefinitionId = null,
    StrategyPipelineDefinition? StrategyDefinition = null,
    BotRuntimeConfig? RuntimeConfig = null,
    IReadOnlyList<LiveCandleSubscription>? Subscriptions = null,
    decimal? AllocatedCapital = null,
    bool EnableUserDataStream = true,
    TimeZoneInfo? TradingTimeZone = null,
    StrategyEvaluatorMode EvaluatorMode = StrategyEvaluatorMode.LegacyStrategyRuntime,
    bool EnableAstShadowMode = false,
    MoneyManagementConfig? EffectiveMoneyManagement = null,
    string? MoneyManagementSource = null,
    StrategyExecutionEnvironment StartupEnvironment = StrategyExecutionEnvironment.Auto);
