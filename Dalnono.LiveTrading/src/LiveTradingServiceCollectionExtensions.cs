using System;
using Dalnono.LiveTrading;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Connectivity;
using Dalnono.LiveTrading.Execution;
using Dalnono.LiveTrading.Internal;
using Dalnono.LiveTrading.Streams;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnono.LiveTrading;

/// <summary>
/// Registers the Live Trading services with the host's service collection.
/// </summary>
public static class LiveTradingServiceCollectionExtensions
{
    public static IServiceCollection AddDalnonoLiveTrading(this IServiceCollection services)
    {
        // Exchange stream implementations
        services.AddSingleton<ILiveExchangeKlineStream, BinanceLiveKlineStream>();
        services.AddSingleton<ILiveExchangeKlineStream, OkxLiveKlineStream>();
        services.AddSingleton<ILiveCandleFeed, LiveCandleFeed>();

        // Order executors (one per exchange); resolver dispatches by key (paper | binance | okx).
        services.AddSingleton<Dalnono.LiveTrading.Abstractions.ILiveOrderExecutor, PaperLiveOrderExecutor>();
        services.AddSingleton<Dalnono.LiveTrading.Abstractions.ILiveOrderExecutor, BinanceLiveOrderExecutor>();
        services.AddSingleton<Dalnono.LiveTrading.Abstractions.ILiveOrderExecutor, OkxLiveOrderExecutor>();
        services.AddSingleton<ILiveOrderExecutorResolver, LiveOrderExecutorResolver>();

        // Runtime: registered twice. (a) as a singleton (so operator endpoints can talk to it directly),
        // (b) as IHostedService (so the host manager starts/stops it).
        services.AddSingleton<LiveTradingRuntime>();
        services.AddSingleton<Dalnono.LiveTrading.Abstractions.ILiveTradingRuntime>(sp =>
            sp.GetRequiredService<LiveTradingRuntime>());
        services.AddHostedService<LiveTradingRuntime>(sp => sp.GetRequiredService<LiveTradingRuntime>());
        services.AddHostedService<ReconciliationBackgroundService>();

        // EventLogWriter: audit log persistence.
        services.AddSingleton<EventLogWriter>();

        // Market data health: MarketHealthTracker + RestMarketKlineSnapshotProbe + recovery service.
        services.AddSingleton<Dalnono.LiveTrading.Internal.MarketHealthTracker>();
        services.AddSingleton<Dalnono.LiveTrading.Internal.IMarketKlineSnapshotProbe, Dalnono.LiveTrading.Internal.RestMarketKlineSnapshotProbe>();
        services.AddSingleton<Dalnono.LiveTrading.Abstractions.IMarketRecoveryService, Dalnono.LiveTrading.Internal.MarketRecoveryService>();

        // User-data stream factory + REST connectivity checker
        services.AddSingleton<ILiveUserDataStreamFactory, LiveUserDataStreamFactory>();
        services.AddSingleton<IExchangeConnectivityChecker, ExchangeConnectivityChecker>();

        // Time provider: default = system UTC; the skewed provider is resolved from the same instance.
        services.AddSingleton<ITimeProvider>(_ => SystemTimeProvider.Instance);
        services.AddSingleton<ISkewedTimeProvider>(sp => (ISkewedTimeProvider)sp.GetRequiredService<ITimeProvider>());

        // Rate limiter + symbol mappers
        services.AddSingleton<IExchangeRateLimiter, TokenBucketExchangeRateLimiter>();
        services.AddSingleton<ISymbolMapper, OkxSymbolMapper>();
        services.AddSingleton<ISymbolMapper, BinanceSymbolMapper>();

        // Shared REST client for the executors
        services.AddSingleton<Dalnono.LiveTrading.Execution.ExchangeRestClient>();

        // OKX instrument provider
        services.AddSingleton<Dalnono.LiveTrading.Execution.IOkxInstrumentProvider,
                              Dalnono.LiveTrading.Execution.OkxInstrumentProvider>();

        return services;
    }

    /// <summary>
    /// Creates a user-data stream by exchange key. Throws NotSupportedException for unknown
    /// exchanges (host must check first).
    /// </summary>
    private sealed class LiveUserDataStreamFactory : ILiveUserDataStreamFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public LiveUserDataStreamFactory(IServiceProvider serviceProvider) =>
            _serviceProvider = serviceProvider;

        public ILiveUserDataStream Create(string exchange) => exchange.ToLowerInvariant() switch
        {
            "binance" => ActivatorUtilities.CreateInstance<BinanceUserDataStream>(_serviceProvider),
            "okx" => ActivatorUtilities.CreateInstance<OkxUserDataStream>(_serviceProvider),
            _ => throw new NotSupportedException($"No user data stream for exchange '{exchange}'.")
        };
    }
}
