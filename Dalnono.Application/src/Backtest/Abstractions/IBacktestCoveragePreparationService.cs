/*
 * Makes sure stored candles for a market type, symbol list and interval span a requested range,
 * and returns the coverage-preparation outcome asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnono.Application.Backtest.Abstractions;

public interface IBacktestCoveragePreparationService
{
    Task<BacktestCoveragePreparationResult> EnsureCoverageAsync(
        string marketType,
        IReadOnlyList<string> symbols,
        string interval,
        DateTimeOffset requestedStart,
        DateTimeOffset requestedEnd,
        CancellationToken cancellationToken);
}
