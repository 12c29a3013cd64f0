/*
 * Bundles one exchange subscription's socket, cancellation source and running task with a
 * generation number that defaults to 1.
 */
using System.Net.WebSockets;

namespace Dalnono.LiveTrading.Internal;

internal sealed record ExchangeSubscriptionState
{
    public required ClientWebSocket Socket { get; init; }
    public required CancellationTokenSource Cancellation { get; init; }
    public required Task RunTask { get; init; }
    public long Generation { get; init; } = 1;
}
