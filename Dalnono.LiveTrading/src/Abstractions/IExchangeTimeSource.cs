/*
 * Supplies an exchange's server time, or null when an implementation returns none.
 */
namespace Dalnono.LiveTrading.Abstractions;

using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public interface IExchangeTimeSource
{
    Task<DateTimeOffset?> GetServerTimeAsync(CancellationToken ct = default);
}
