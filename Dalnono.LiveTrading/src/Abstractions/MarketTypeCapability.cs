/*
 * Describes what a credential can do in one market type.
 */
using Dalnono.Domain.Common;

namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// Unlike the false flags, CanTrade defaults to null.
/// </summary>
public sealed record MarketTypeCapability(
    bool CanRead = false,
    bool? CanTrade = null,
    bool AccountReachable = false,
    string? LastError = null);
