/*
 * Dequeues backtest jobs and runs them one after another. ExecuteAsync loops on the queue.
 * RunJobAsync loads and sorts every symbol's candles in a fresh scope, then calls RunSymbolAsync
 * once per symbol, passing a progress callback that turns per-symbol bar counts into one job-wide
 * percentage. RunSymbolAsync fills in defaults for missing risk, protection and filter options,
 * builds sizing settings and ATR values, and picks the pipeline or template overload of the
 * engine. A single result is kept as it is, while several are combined by Merge; the store then
 * gets the completed result, or the failure caught in ExecuteAsync.
 */
using Dalnono.Application.Backtest;
using Dalnono.Application.Backtest.Abstractions;
using Dalnono.Domain.Backtest;
using Dalnono.Domain.Backtest.Enums;
using Dalnono.Domain.Market.Entities;
using Dalnono.Domain.Market.Repositories;
using Dalnono.Domain.Risk;
using Dalnono.Domain.Trading;
using Dalnono.Domain.Trading.Filters;

namespace Dalnono.Host.Backtest;

/// <summary>
/// Runs the jobs BacktestsController queues: one at a time, each in its own scope (the candle
/// repository and the engine are scoped), reporting progress, the result or the failure into the
/// job store the controller and its SSE stream read.
/// </summary>
public sealed class BacktestWorker : BackgroundService
{
    /// <summary>
    /// The queue and store are shared with the controller, while the scoped repository and engine
    /// are resolved per job through the scope factory.
    /// </summary>
    private readonly IBacktestQueue _queue;
    private readonly IBacktestJobStore _store;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<BacktestWorker> _logger;

    public BacktestWorker(
        IBacktestQueue queue,
        IBacktestJobStore store,
        IServiceScopeFactory scopeFactory,
        ILogger<BacktestWorker> logger)
    {
        _queue = queue;
        _store = store;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            BacktestJob job;
            try
            {
                // Cancellation while waiting for a job ends the loop without faulting the service.
                job = await _queue.DequeueAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                // Only a cancellation caused by host shutdown stops the loop; any other exception,
                // including a cancellation not tied to stoppingToken, is logged and recorded as
                // this job's failure, and the worker goes on to the next job.
                await RunJobAsync(job, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // The store marks jobs left running as interrupted on the next start.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Backtest job {JobId} failed.", job.JobId);
                _store.Fail(job.JobId, ex);
            }
        }
    }

    private async Task RunJobAsync(BacktestJob job, CancellationToken cancellationToken)
    {
        // The scope lives for the whole job, so every symbol of the job runs on the same engine
        // instance; disposing the scope releases both services.
        using var scope = _scopeFactory.CreateScope();
        var candleRepository = scope.ServiceProvider.GetRequiredService<ICandleRepository>();
        var engine = scope.ServiceProvider.GetRequiredService<IBacktestEngine>();
        // A job with an empty Symbols list falls back to its single Symbol, so the loop below
        // always has at least one entry.
        var symbols = job.Symbols.Count > 0 ? job.Symbols : new[] { job.Symbol };

        // Counts are zero here because the total bar count is known only after every symbol's
        // candles are loaded.
        Publish(job.JobId, BacktestJobStatus.Running, 0, 0, 0, "Loading candles");
        // With case-insensitive keys, a symbol listed twice in different case is loaded twice but
        // kept once, and the later load replaces the earlier one.
        var candlesBySymbol = new Dictionary<string, IReadOnlyList<Candle>>(StringComparer.OrdinalIgnoreCase);
        foreach (var symbol in symbols)
        {
            var candles = await candleRepository.GetCandlesAsync(job.MarketType, symbol, job.Interval, job.Start, job.End, cancellationToken);
            // Any symbol without candles fails the whole job before any symbol has run.
            if (candles.Count == 0)
            {
                throw new InvalidOperationException(
                    $"No {job.Interval} candles for {job.MarketType} {symbol} between {job.Start:O} and {job.End:O}.");
            }

            // Sorting by open time gives the engine and the ATR loop chronological bars whatever
            // order the repository returns.
            candlesBySymbol[symbol] = candles.OrderBy(c => c.OpenTime).ToList();
        }

        // This is a long so that processed * 100 in the callback is computed in long arithmetic.
        var totalBars = candlesBySymbol.Values.Sum(c => (long)c.Count);
        long doneBars = 0;
        // Starting at -1 makes the first callback publish, even at 0%.
        var lastPercent = -1;
        var results = new List<BacktestResult>();
        foreach (var (symbol, candles) in candlesBySymbol)
        {
            // Captures the bars of the symbols already run. With 600 and 400 bars, totalBars is
            // 1000; at ProcessedBars 200 of the second symbol, processed is 800 and the percentage
            // is 80.
            var offset = doneBars;
            // Progress is published only when the whole-job percentage moves, so a long run does
            // not flood the SSE stream.
            void OnProgress(BacktestExecutionProgress progress)
            {
                var processed = offset + progress.ProcessedBars;
                // Capped at 99, so a running job never reports 100% before Complete is called.
                var percent = totalBars == 0 ? 0 : (int)Math.Min(99, processed * 100 / totalBars);
                if (percent == lastPercent)
                {
                    return;
                }

                lastPercent = percent;
                Publish(job.JobId, BacktestJobStatus.Running, percent, processed, totalBars, $"Running {symbol}");
            }

            results.Add(await RunSymbolAsync(engine, job, symbol, candles, OnProgress, cancellationToken));
            // Advances by the symbol's full candle count, not by the last ProcessedBars the engine
            // reported.
            doneBars += candles.Count;
        }

        var result = results.Count == 1 ? results[0] : Merge(job, results);
        // Attached after any merge, so one summary covers every loaded symbol.
        result.DataUsageSummary = BacktestDataUsageSummaryBuilder.Build(
            job.MarketType, job.Interval, job.Start, job.End, candlesBySymbol, job.CoveragePreparation);
        // Both counts are set to the total before Complete, so the final state shows every bar
        // processed even though the last progress event stopped at 99% at most.
        var state = _store.GetOrCreate(job.JobId);
        state.ProcessedBars = totalBars;
        state.TotalBars = totalBars;
        _store.Complete(job.JobId, result);
        _logger.LogInformation(
            "Backtest job {JobId} completed: {Symbols} {Interval}, {Bars} bars, {Trades} trades.",
            job.JobId, string.Join(",", symbols), job.Interval, totalBars, result.Trades.Count);
    }

    private static Task<BacktestResult> RunSymbolAsync(
        IBacktestEngine engine,
        BacktestJob job,
        string symbol,
        IReadOnlyList<Candle> candles,
        Action<BacktestExecutionProgress> onProgress,
        CancellationToken cancellationToken)
    {
        // Settings are rebuilt for each symbol, so each symbol starts from the full initial
        // capital; Merge relies on this when it subtracts that capital once per result.
        var settings = BuildSettings(job);
        // Missing options become the None or Default objects, so the engine always receives
        // non-null risk, protection and filter settings.
        var riskProfile = job.RiskProfile ?? RiskProfile.None;
        var protection = job.PositionProtection ?? PositionProtectionSettings.None;
        var tradeFilter = job.TradeFilter ?? TradeFilterOptions.Default;
        // Null when the ATR stop is off; the null-forgiving operator only quiets the compiler, and
        // null is what the engine receives.
        var atrValues = BuildAtrValues(candles, protection);

        // The controller stores the merged pipeline on the job; a job without one runs its template.
        return job.StrategyDefinition is not null
            ? engine.RunAsync(symbol, candles, job.StrategyDefinition, settings, atrValues!, riskProfile, protection, tradeFilter,
                onProgress, cancellationToken, job.TradeStartTime, job.ActiveIntervals)
            : engine.RunAsync(symbol, candles, job.StrategyCode ?? string.Empty,
                job.StrategyConfig ?? new Dictionary<string, object?>(), settings, atrValues!, riskProfile, protection, tradeFilter,
                onProgress, cancellationToken, job.TradeStartTime, job.ActiveIntervals);
    }

    /// <summary>
    /// Money management, when the job has it, decides sizing; otherwise the job's capital toggle
    /// (a fixed amount or a fraction of equity) does.
    /// </summary>
    private static BacktestStrategySettings BuildSettings(BacktestJob job)
    {
        // A capital of zero or less becomes 10,000. With no positive FixedAmount, the fixed amount
        // is 10% of capital rounded to cents, and at least 1: 10,000 gives 1,000.
        var initialCapital = job.InitialCapital > 0m ? job.InitialCapital : 10000m;
        // Percentage mode needs both a case-insensitive match of the type name and a positive
        // Percentage; otherwise fixed-amount sizing is used.
        var usePercentage = string.Equals(job.CapitalManagementType, nameof(TradeAmountManagerType.Percentage), StringComparison.OrdinalIgnoreCase)
            && job.Percentage is > 0m;
        // A percentage of exactly 1 stays 1, the whole of equity, while 25 becomes 0.25. Leverage
        // is at least 1, and missing fee and slippage rates count as zero.
        return new BacktestStrategySettings
        {
            MoneyManagement = job.MoneyManagement,
            CapitalManagementType = usePercentage ? TradeAmountManagerType.Percentage : TradeAmountManagerType.FixedAmount,
            FixedAmount = job.FixedAmount is > 0m ? job.FixedAmount.Value : Math.Max(1m, Math.Round(initialCapital * 0.1m, 2)),
            // A percentage above 1 is taken as given in percent, e.g. 25 means 0.25.
            Percentage = job.Percentage is > 1m ? job.Percentage.Value / 100m : job.Percentage ?? 0m,
            InitialCapital = initialCapital,
            Leverage = Math.Max(1, job.FinalExecution?.Leverage ?? 1),
            FeeRate = job.FeeRate ?? 0m,
            SlippageRate = job.SlippageRate ?? 0m,
            MaxTradeCount = int.MaxValue
        };
    }

    /// <summary>
    /// ATR values for the ATR stop, one slot per candle; null when the stop is off, as the engine
    /// expects.
    /// </summary>
    private static IReadOnlyList<decimal?>? BuildAtrValues(IReadOnlyList<Candle> candles, PositionProtectionSettings protection)
    {
        // The stop is off when it is disabled or its period is zero or negative.
        if (!protection.EnableAtrStopLoss || protection.AtrStopLossPeriod <= 0)
        {
            return null;
        }

        var period = protection.AtrStopLossPeriod;
        // Slots before index period stay null, because each true range needs the previous close.
        // With period 14, values[14] averages bars 1 to 14. With period + 1 candles or fewer,
        // every slot is null.
        var values = new decimal?[candles.Count];
        for (var index = period; index < candles.Count; index++)
        {
            var sum = 0m;
            for (var current = index - period + 1; current <= index; current++)
            {
                var candle = candles[current];
                var previousClose = candles[current - 1].Close;
                // The true range is the largest of high minus low and the distances of the high
                // and the low from the previous close.
                sum += Math.Max(candle.High - candle.Low, Math.Max(Math.Abs(candle.High - previousClose), Math.Abs(candle.Low - previousClose)));
            }

            // A simple average, with each window summed in full again rather than smoothed from
            // the previous value.
            values[index] = sum / period;
        }

        return values;
    }

    /// <summary>
    /// A multi-symbol job runs each symbol on the full settings and reports them together: trades
    /// in time order, counters summed, and equity as the starting capital plus every symbol's
    /// profit.
    /// </summary>
    private static BacktestResult Merge(BacktestJob job, IReadOnlyList<BacktestResult> results)
    {
        // Uses the same default as BuildSettings, so each symbol's profit is measured against the
        // capital that symbol's run started with.
        var initialCapital = job.InitialCapital > 0m ? job.InitialCapital : 10000m;
        // OrderBy is stable, so trades with equal end dates keep their symbol order.
        var trades = results.SelectMany(r => r.Trades).OrderBy(t => t.EndDate).ToList();
        // FinalEquity adds each symbol's profit to one capital: 10,000 with symbols ending at
        // 10,500 and 9,800 gives 10,300. Concurrent positions are summed, a missing count counting
        // as zero; the risk reason and time are the first non-null ones in symbol order.
        var merged = new BacktestResult
        {
            Symbol = string.Join(",", results.Select(r => r.Symbol)),
            Trades = trades,
            TradeEvents = results.SelectMany(r => r.TradeEvents).ToList(),
            DecisionTraces = results.SelectMany(r => r.DecisionTraces).ToList(),
            TradeTimelines = results.SelectMany(r => r.TradeTimelines).ToList(),
            DataWarnings = results.SelectMany(r => r.DataWarnings).ToList(),
            CompatibilityWarnings = results.SelectMany(r => r.CompatibilityWarnings).ToList(),
            SellSignalCount = results.Sum(r => r.SellSignalCount),
            StopLossCount = results.Sum(r => r.StopLossCount),
            TakeProfitCount = results.Sum(r => r.TakeProfitCount),
            TrailingStopCount = results.Sum(r => r.TrailingStopCount),
            TimeStopCount = results.Sum(r => r.TimeStopCount),
            CompletionTime = DateTimeOffset.UtcNow,
            FinalEquity = initialCapital + results.Sum(r => r.FinalEquity - initialCapital),
            MoneyManagement = results[0].MoneyManagement,
            RiskProfile = results[0].RiskProfile,
            PositionProtection = results[0].PositionProtection,
            TradeFilter = results[0].TradeFilter,
            BlockedSignalCount = results.Sum(r => r.BlockedSignalCount),
            RiskTriggeredCount = results.Sum(r => r.RiskTriggeredCount),
            FilterBlockedSignalCount = results.Sum(r => r.FilterBlockedSignalCount),
            InsufficientCashCount = results.Sum(r => r.InsufficientCashCount),
            MaxDrawdownProtectionTriggered = results.Any(r => r.MaxDrawdownProtectionTriggered),
            DailyLossProtectionTriggered = results.Any(r => r.DailyLossProtectionTriggered),
            MaxConcurrentPositions = results.Sum(r => r.MaxConcurrentPositions ?? 0),
            RiskTriggerReason = results.Select(r => r.RiskTriggerReason).FirstOrDefault(r => r is not null),
            RiskTriggerTime = results.Select(r => r.RiskTriggerTime).FirstOrDefault(t => t is not null)
        };

        // The combined curve steps at each closed trade by that trade's profit.
        var money = initialCapital;
        merged.CapitalCurve.Add(new BacktestCapitalPoint { Time = job.Start, Money = money });
        foreach (var trade in trades)
        {
            // With capital 10,000 and trades of +300 and -100, the curve reads 10,000, 10,300 and
            // 10,200.
            money += trade.Profit;
            merged.CapitalCurve.Add(new BacktestCapitalPoint { Time = trade.EndDate, Money = money });
        }

        return merged;
    }

    /// <summary>
    /// Each event is stamped with the current UTC time.
    /// </summary>
    private void Publish(string jobId, BacktestJobStatus status, int percent, long processed, long total, string message) =>
        _store.Publish(new BacktestProgressEvent(jobId, status, percent, processed, total, message, DateTimeOffset.UtcNow));
}
