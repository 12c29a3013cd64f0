/*
 * Immutable records that describe connectivity checks against exchange endpoints and the outcomes
 * of batch bot launches. A check key identifies one target and flattens itself into a cache key,
 * while each per-bot launch result can carry the checks that failed.
 */
using System;
using System.Collections.Generic;

namespace Dalnono.LiveTrading.Abstractions;

public sealed record ConnectivityCheckKey(
    string Exchange,
    string Environment,
    string MarketType,
    string Protocol,
    ConnectivityChannelType ChannelType,
    string EndpointGroup,
    string? CredentialId,
    string? ConnectivityProfile)
{
    /// <summary>
    /// A null credential becomes "public" and a null profile becomes "default", and the whole key
    /// is lowercased, so keys that differ only in letter case map to the same entry.
    /// </summary>
    public string ToCacheKey() =>
        $"{Exchange}:{Environment}:{MarketType}:{Protocol}:{ChannelType}:{EndpointGroup}:{CredentialId ?? "public"}:{ConnectivityProfile ?? "default"}".ToLowerInvariant();
}

public sealed record ConnectivityCheckResult(
    ConnectivityCheckKey Key,
    ConnectivityCheckStatus Status,
    ConnectivityFailedStage? FailedStage,
    string Message,
    string LocalizedMessageZh,
    long LatencyMs,
    DateTimeOffset CheckedAt,
    ConnectivityCheckDetails? Details)
{
    /// <summary>
    /// A warning still counts as passed; every other status fails.
    /// </summary>
    public bool IsPassed => Status == ConnectivityCheckStatus.passed || Status == ConnectivityCheckStatus.warning;
}

public sealed record ConnectivityCheckDetails(
    string? Endpoint,
    int? HttpStatus,
    string? ExchangeErrorCode,
    string? ExceptionType,
    long? ElapsedMs);

public sealed record BatchBotLaunchRequest(
    IReadOnlyList<string> BotIds,
    string ConfirmationText,
    string LanguageCode);

public sealed record BatchBotLaunchItemResult(
    string BotId,
    bool Launched,
    string Code,
    string Message,
    IReadOnlyList<ConnectivityCheckResult> ConnectivityFailures);
