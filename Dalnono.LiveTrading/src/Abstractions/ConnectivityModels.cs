/*
 * Enumerations that label connectivity checks by channel, by outcome and by the stage at which a
 * check failed.
 */
using System.Text.Json.Serialization;

namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// With no naming policy given, the converter writes each member's name as spelled, in lower camel
/// case.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConnectivityChannelType
{
    publicRest,
    publicMarketWs,
    privateUserWs,
    tradingRest
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConnectivityCheckStatus
{
    passed,
    failed,
    skipped,
    warning
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConnectivityFailedStage
{
    dns,
    tcp,
    tls,
    http,
    wsHandshake,
    wsSubscribe,
    auth,
    receiveFirstMessage,
    timeout,
    unknown,
    permission
}
