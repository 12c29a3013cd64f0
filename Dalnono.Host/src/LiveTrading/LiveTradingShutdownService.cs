/*
 * Runs a bot-shutdown callback when the host stops, by default the manager's ShutdownAsync, and
 * does nothing at start. StopAsync bounds the callback by the host's stop token and its own
 * timeout, then logs success, timeout or failure instead of rethrowing, so host shutdown goes on.
 */
namespace Dalnono.Host.LiveTrading;

/// <summary>
/// Shuts down the live trading bots gracefully while the host stops.
/// </summary>
public sealed class LiveTradingShutdownService : IHostedService
{
    /// <summary>
    /// Default bound of 30 seconds, used when no timeout is passed.
    /// </summary>
    private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(30);

    private readonly Func<CancellationToken, Task> _shutdownCallback;
    private readonly ILogger<LiveTradingShutdownService> _logger;
    private readonly TimeSpan _shutdownTimeout;

    public LiveTradingShutdownService(
        LiveStrategyBotManager manager,
        ILogger<LiveTradingShutdownService> logger,
        TimeSpan? shutdownTimeout = null)
    {
        _shutdownCallback = manager.ShutdownAsync;
        _logger = logger;
        _shutdownTimeout = shutdownTimeout ?? ShutdownTimeout;
    }

    /// <summary>
    /// Accepts any callback in place of the manager, with the same timeout default.
    /// </summary>
    internal LiveTradingShutdownService(
        Func<CancellationToken, Task> shutdownCallback,
        ILogger<LiveTradingShutdownService> logger,
        TimeSpan? shutdownTimeout = null)
    {
        _shutdownCallback = shutdownCallback;
        _logger = logger;
        _shutdownTimeout = shutdownTimeout ?? ShutdownTimeout;
    }

    public Task StartAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        using var timeoutCts = new CancellationTokenSource(_shutdownTimeout);
        // Cancels when either the host's token or the timeout fires, whichever comes first.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        try
        {
            await _shutdownCallback(linkedCts.Token);
            _logger.LogInformation("Live trading bots shut down gracefully.");
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
        {
            // Reached only once the timeout has fired; cancellation by the host token alone falls
            // to the general catch below.
            _logger.LogError(
                "Graceful shutdown of live trading bots timed out after {Timeout}s; continuing host shutdown.",
                _shutdownTimeout.TotalSeconds);
        }
        catch (Exception ex)
        {
            // Any other exception is logged here rather than rethrown.
            _logger.LogError(ex, "Graceful shutdown of live trading bots failed.");
        }
    }
}
