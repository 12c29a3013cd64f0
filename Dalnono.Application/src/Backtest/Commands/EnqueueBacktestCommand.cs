/*
 * Request to queue a backtest for one symbol, sent through MediatR for an EnqueueBacktestResponse.
 */
using System;
using MediatR;

namespace Dalnono.Application.Backtest.Commands;

public sealed record EnqueueBacktestCommand(
    string MarketType,
    string Symbol,
    string Interval,
    DateTimeOffset Start,
    DateTimeOffset End,
    string StrategyCode,
    decimal InitialCapital) : IRequest<EnqueueBacktestResponse>;
