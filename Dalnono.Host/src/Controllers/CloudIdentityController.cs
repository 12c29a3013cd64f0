/*
 * Defines three immutable positional records with value equality, holding a cloud user's profile,
 * a membership's plan limits and feature flags, and the result of one feature gate check.
 */
namespace Dalnono.Host.Controllers;

public sealed record CloudUserStatusResponse(
    Guid Id,
    string Email,
    string DisplayName,
    string AvatarUrl,
    string Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? LastLoginAtUtc);

public sealed record CloudMembershipStatusResponse(
    bool IsMember,
    string Tier,
    string PlanCode,
    string PlanName,
    DateTimeOffset? ExpiresAtUtc,
    int MaxDevices,
    bool AllowMultiBots,
    bool AllowAdvancedStatistics,
    bool AllowAdvancedStrategies,
    bool AllowStrategyCloudSync,
    int MaxBotSymbolsPerBot);

/// <summary>
/// Allowed carries the gate's decision, while Code and Message are free-form strings that this
/// record does not validate.
/// </summary>
public sealed record FeatureGateStatusResponse(
    string Gate,
    bool Allowed,
    string Code,
    string Message);
