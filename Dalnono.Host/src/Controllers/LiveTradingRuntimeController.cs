/*
 * Exposes HTTP endpoints that list, fetch, register and unregister live trading bots by delegating
 * to a shared LiveTradingBotManager, plus request records that validate client input and turn it
 * into runtime types. Registration converts the body into candle subscriptions before the manager
 * is called, so invalid input throws before any bot state changes. RegisterLiveStrategyBotRequest
 * builds a fuller strategy bot definition: it trims text fields, expands symbols into one
 * subscription each, derives a strategy AST from the template, and fills defaults for execution
 * mode, cash and order size.
 */
using System.ComponentModel.DataAnnotations;
using Dalnono.Domain.Risk;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;
using Dalnono.Host.LiveTrading;
using Dalnono.LiveTrading.Abstractions;
using Microsoft.AspNetCore.Mvc;

namespace Dalnono.Host.Controllers;

/// <summary>
/// Every action sits under api/live/runtime/bots, and the bot id in the route selects the bot for
/// the get and delete actions.
/// </summary>
[ApiController]
[Route("api/live/runtime/bots")]
public sealed class LiveTradingRuntimeController : ControllerBase
{
    private readonly LiveTradingBotManager _botManager;

    public LiveTradingRuntimeController(LiveTradingBotManager botManager)
    {
        _botManager = botManager;
    }

    [HttpGet]
    public IActionResult GetBots()
    {
        return Ok(_botManager.GetBots());
    }

    [HttpGet("{botId}")]
    public IActionResult GetBot(string botId)
    {
        var bot = _botManager.GetBot(botId);
        // A missing bot yields 404 rather than an empty 200 body.
        return bot is null ? NotFound() : Ok(bot);
    }

    [HttpPost]
    public async Task<IActionResult> RegisterBot(
        [FromBody] RegisterLiveTradingBotRequest request,
        CancellationToken cancellationToken)
    {
        // ToSubscriptions runs first and throws ArgumentException on a blank id or an empty list,
        // so the manager is reached only with validated input.
        var snapshot = await _botManager.RegisterAsync(
            request.BotId,
            request.ToSubscriptions(),
            cancellationToken);

        // The count comes from the snapshot the manager returns, not from the request body.
        return Ok(new
        {
            status = "bot-registered",
            botId = snapshot.BotId,
            subscriptions = snapshot.Subscriptions.Count,
        });
    }

    [HttpDelete("{botId}")]
    public async Task<IActionResult> UnregisterBot(string botId, CancellationToken cancellationToken)
    {
        // The manager's boolean result picks the response: true gives 200 with the id, false gives
        // 404.
        return await _botManager.UnregisterAsync(botId, cancellationToken)
            ? Ok(new { status = "bot-unregistered", botId })
            : NotFound();
    }
}

/// <summary>
/// Registers one autotrading bot plus its live candle subscription(s).
/// </summary>
public sealed record RegisterLiveTradingBotRequest(
    string BotId,
    IReadOnlyList<LiveTradingBotSubscriptionRequest> Subscriptions)
{
    /// <summary>
    /// Converts the request into runtime-ready subscriptions.
    /// </summary>
    public IReadOnlyCollection<LiveCandleSubscription> ToSubscriptions()
    {
        if (string.IsNullOrWhiteSpace(BotId))
        {
            throw new ArgumentException("BotId is required.");
        }

        // An empty list is rejected here; each remaining item is converted by its own
        // ToSubscription.
        if (Subscriptions.Count == 0)
        {
            throw new ArgumentException("At least one subscription is required.");
        }

        return Subscriptions.Select(item => item.ToSubscription()).ToList();
    }
}

/// <summary>
/// Registers one live strategy bot definition together with its exchange/symbol/timeframe runtime identity.
/// </summary>
public sealed record RegisterLiveStrategyBotRequest(
    string BotId,
    string Exchange,
    string MarketType,
    string? Symbol,
    IReadOnlyList<string>? Symbols,
    string Timeframe,
    string StrategyTemplateId,
    Dictionary<string, object>? StrategyConfig,
    Dictionary<string, object>? RiskConfig,
    RiskProfile? RiskProfile,
    PositionProtectionSettings? PositionProtection,
    TradeFilterOptions? TradeFilter,
    Dictionary<string, object>? CapitalConfig,
    string? ExecutionMode,
    string? ConfirmationText,
    string? LanguageCode,
    decimal? InitialCash,
    decimal? OrderQuantity)
{
    /// <summary>
    /// Converts the request into a live strategy bot definition.
    /// </summary>
    public LiveStrategyBotDefinition ToDefinition()
    {
        if (string.IsNullOrWhiteSpace(BotId))
        {
            throw new ArgumentException("BotId is required.");
        }

        if (string.IsNullOrWhiteSpace(Exchange))
        {
            throw new ArgumentException("Exchange is required.");
        }

        if (string.IsNullOrWhiteSpace(MarketType))
        {
            throw new ArgumentException("MarketType is required.");
        }

        // The first normalized symbol becomes the primary subscription and the AST market context,
        // so an empty result must be rejected before that index is read.
        var normalizedSymbols = LiveStrategySymbolNormalizer.Normalize(Symbol, Symbols);
        if (normalizedSymbols.Count == 0)
        {
            throw new ArgumentException("Symbol is required.");
        }

        if (string.IsNullOrWhiteSpace(Timeframe))
        {
            throw new ArgumentException("Timeframe is required.");
        }

        if (string.IsNullOrWhiteSpace(StrategyTemplateId))
        {
            throw new ArgumentException("StrategyTemplateId is required.");
        }

        // This primary subscription repeats the first entry of the subscriptions array built
        // below.
        var subscription = new LiveCandleSubscription(
            Exchange.Trim(),
            MarketType.Trim(),
            normalizedSymbols[0],
            Timeframe.Trim());

        // One subscription per symbol, all sharing the trimmed exchange, market type and
        // timeframe; for symbols [A, B] this gives two entries, and the first matches the primary
        // one.
        var subscriptions = normalizedSymbols
            .Select(symbol => new LiveCandleSubscription(
                Exchange.Trim(),
                MarketType.Trim(),
                symbol,
                Timeframe.Trim()))
            .ToArray();

        // The AST adapter receives RiskProfile and PositionProtection as sent, while the
        // definition stores their Normalize() results. A blank ExecutionMode becomes "paper".
        // InitialCash falls back to 10,000 when null or not positive: null gives 10,000, -5 gives
        // 10,000, and 500 stays 500. OrderQuantity follows the same rule with a default of 1, and
        // CapitalMode is always FixedAmount.
        return new LiveStrategyBotDefinition(
            BotId.Trim(),
            subscription,
            StrategyTemplateId.Trim(),
            StrategyConfig: StrategyConfig,
            // The legacy register path carries no AST, so it is built from the template as the
            // saved-bot path does; paper bots need no credential.
            StrategyAst: Dalnono.Domain.StrategyAst.LegacyStrategyToAstAdapter.Convert(StrategyTemplateId.Trim(), StrategyConfig, RiskProfile, PositionProtection,
                marketContext: new Dalnono.Domain.StrategyAst.MarketContextAst { MarketType = MarketType.Trim(), Symbol = normalizedSymbols[0], Timeframe = Timeframe.Trim() }),
            CredentialId: null,
            CredentialLabel: null,
            RiskConfig: RiskConfig,
            RiskProfile: RiskProfile?.Normalize(),
            PositionProtection: PositionProtection?.Normalize(),
            TradeFilter: TradeFilter?.Normalize(),
            CapitalConfig: CapitalConfig,
            ExecutionMode: string.IsNullOrWhiteSpace(ExecutionMode) ? "paper" : ExecutionMode.Trim(),
            InitialCash: InitialCash.GetValueOrDefault(10_000m) > 0m ? InitialCash.GetValueOrDefault(10_000m) : 10_000m,
            OrderQuantity: OrderQuantity.GetValueOrDefault(1m) > 0m ? OrderQuantity.GetValueOrDefault(1m) : 1m,
            CapitalMode: Dalnono.Domain.Trading.CapitalMode.FixedAmount,
            Subscriptions: subscriptions);
    }
}
