/*
 * An order executor contract, labelled by its ExecutionMode string. It places, cancels and queries
 * orders and reconciles execution state, all asynchronously with cancellation.
 * SupportsExchangeBracketOrders tells callers whether this executor can place bracket orders on
 * the exchange.
 */
namespace Dalnono.LiveTrading.Abstractions;

public interface ILiveOrderExecutor
{
    string ExecutionMode { get; }

    bool SupportsExchangeBracketOrders { get; }

    System.Threading.Tasks.ValueTask<LiveOrderExecution> ExecuteAsync(LiveOrderRequest request, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.ValueTask<LiveOrderCancelResult> CancelAsync(LiveOrderCancelRequest request, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.ValueTask<LiveOrderStatusResult> QueryOrderAsync(LiveOrderStatusRequest request, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.ValueTask<LiveExecutionReconciliation> ReconcileAsync(LiveExecutionReconciliationRequest request, System.Threading.CancellationToken cancellationToken = default);
}
