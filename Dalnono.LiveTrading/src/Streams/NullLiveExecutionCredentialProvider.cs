/*
 * Provides a singleton credential provider that never returns a credential, together with a holder
 * type for a listenKey JSON response.
 */
using System.Text.Json.Serialization;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dalnono.LiveTrading.Streams;

internal sealed class NullLiveExecutionCredentialProvider : ILiveExecutionCredentialProvider
{
    public static readonly NullLiveExecutionCredentialProvider Instance = new NullLiveExecutionCredentialProvider();
    private NullLiveExecutionCredentialProvider() { }
    public LiveExecutionCredential? GetCredential(string? credentialId, string executionMode) => null;
}

/// <summary>
/// ListenKey stays null when the listenKey field is absent from the response.
/// </summary>
internal sealed class BinanceListenKeyResponse
{
    [JsonPropertyName("listenKey")]
    public string? ListenKey { get; set; }
}
