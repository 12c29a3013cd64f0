/*
 * Supplies OKX swap instrument specs, looked up by base URL and instrument id, and converts
 * quantities between base asset units and contracts using a spec. Converting base to contracts
 * uses a reference price, and the reverse takes a price.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Dalnono.LiveTrading.Execution;

internal interface IOkxInstrumentProvider
{
    Task<OkxSwapInstrumentSpec> GetSwapSpecAsync(
        string baseUrl,
        string instrumentId,
        string symbol,
        decimal referencePrice,
        CancellationToken cancellationToken = default);

    decimal ConvertBaseToContracts(
        decimal baseQuantity,
        OkxSwapInstrumentSpec spec,
        string symbol,
        decimal referencePrice);

    decimal ConvertContractsToBase(
        decimal contractQuantity,
        OkxSwapInstrumentSpec spec,
        string symbol,
        decimal price);
}
